/*
 * Harmony postfixes on the factory's build and remove methods and on station slot changes all pass
 * through Mark, which stores a short text naming the change on the factory's freeze record. Only
 * the latest text survives, since each call overwrites the previous one.
 */
namespace PlanetFreeze;

using HarmonyLib;

[HarmonyPatch]
public static class FreezeLayoutPatch
{
    private static void Mark(PlanetFactory? f, string what)
    {
        // Null factories, and a global mode of Off, write nothing.
        if (f == null || FreezeManager.Mode == FreezeMode.Off) return;
        // Factories in any other mode, or with no record, are left untouched.
        if (MainManager.TryGet(f.index, out var fm) &&
            (fm.Mode is FactoryMode.Frozen or FactoryMode.Shadow or FactoryMode.Measuring))
            fm.LayoutChanged = what;
    }

    [HarmonyPostfix, HarmonyPatch(typeof(PlanetFactory), "RemoveEntityWithComponents")]
    private static void AfterRemoveEntity(PlanetFactory __instance, int id) =>
        Mark(__instance, $"entity {id} removed");

    [HarmonyPostfix, HarmonyPatch(typeof(PlanetFactory), "AddPrebuildDataWithComponents")]
    private static void AfterAddPrebuild(PlanetFactory __instance) =>
        Mark(__instance, "prebuild added");

    [HarmonyPostfix, HarmonyPatch(typeof(PlanetFactory), "RemovePrebuildWithComponents")]
    private static void AfterRemovePrebuild(PlanetFactory __instance, int id) =>
        Mark(__instance, $"prebuild {id} removed");

    [HarmonyPostfix, HarmonyPatch(typeof(PlanetFactory), "AddEntityDataWithComponents")]
    private static void AfterAddEntity(PlanetFactory __instance) => Mark(__instance, "entity built");

    /// <summary>
    /// The factory is reached through the transport's own factory field, and Mark drops it if that
    /// is null.
    /// </summary>
    [HarmonyPostfix, HarmonyPatch(typeof(PlanetTransport), "SetStationStorage")]
    private static void AfterSetStorage(PlanetTransport __instance, int stationId, int storageIdx) =>
        Mark(__instance.factory, $"station {stationId} slot {storageIdx} set");
}
