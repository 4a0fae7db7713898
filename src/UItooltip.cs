/*
 * Shows one of the game's button tips beside this object's parent while the pointer hovers over
 * it. The tip is destroyed when the pointer leaves or the component is disabled, so no tip is left
 * behind on a hidden panel.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace PlanetFreeze
{
    public class UItooltip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public string Title;
        public string Text;

        /// <summary>
        /// Holds the tip made on enter and is null when none is shown, so exit and disable can both
        /// run in any order without destroying a tip twice.
        /// </summary>
        private UIButtonTip tip;

        public void OnPointerEnter(PointerEventData eventData)
        {
            tip = UIButtonTip.Create(true, Title, Text , 3, new Vector2(160, 0), 180, gameObject.transform.parent, "", "");
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            if (tip != null) Destroy(tip.gameObject);
            tip = null;
        }


        public void OnDisable()
        {
            if (tip != null) Destroy(tip.gameObject);
            tip = null;
        }
        public void OnDestory()
        {
            if (tip != null) Destroy(tip.gameObject);
            tip = null;
        }
    }
}
