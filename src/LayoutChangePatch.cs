using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace ValheimLocalCoop
{
    // Drop the cached lookups whenever the game changes its pad layout (an empty cache
    // repopulates on its own).
    [HarmonyPatch]
    internal static class LayoutChangePatch
    {
        /// <summary>
        /// Methods are matched by name, so whichever of the two names this game build declares gets
        /// patched. Overloads are included.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (MethodInfo m in AccessTools.GetDeclaredMethods(typeof(ZInput)))
                if (m.Name == "UpdateGamepadInputLayout" || m.Name == "ChangeInputLayout")
                    yield return m;
        }

        /// <summary>
        /// Only the lookups are cleared, so held button state survives a layout switch.
        /// </summary>
        private static void Postfix() { GameBindings.Invalidate(); }
    }
}
