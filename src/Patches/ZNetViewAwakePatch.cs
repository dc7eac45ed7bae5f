/*
 * Harmony postfix on ZNetView.Awake that registers multiplayer sync only for network views on
 * objects that also carry a Player.
 */
using HarmonyLib;
using UnityEngine;

namespace ShieldSledding.Patches
{
    [HarmonyPatch(typeof(ZNetView), "Awake")]
    internal static class ZNetViewAwakePatch
    {
        private static void Postfix(ZNetView __instance)
        {
            if (__instance.GetComponent<Player>() == null)
            {
                return;
            }

            MultiplayerSync.EnsureRegistered(__instance);
        }
    }
}
