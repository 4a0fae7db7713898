/*
 * The two members that the loader's build of Harmony has and the Lib.Harmony package lacks,
 * handed on to the package's own methods.
 */
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        /// <summary>Moves to the next match; with useEnd the matcher stands on its last instruction.</summary>
        public static CodeMatcher MatchForward(this CodeMatcher matcher, bool useEnd, params CodeMatch[] matches)
            => useEnd ? matcher.MatchEndForward(matches) : matcher.MatchStartForward(matches);

        /// <summary>Removes every patch this Harmony instance applied.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
