/*
 * After ObjectDB.Awake, rebuilds the shield speed registry, then registers any shields it doesn't
 * know.
 */
using HarmonyLib;
using UnityEngine;

namespace ShieldSledding;

[HarmonyPatch(typeof(ObjectDB), "Awake")]
internal static class ObjectDbShieldRegistryPatch
{
    private static void Postfix()
    {
        ShieldSpeedRegistry.Rebuild();
        ShieldSpeedRegistry.RegisterUnknownShields();
    }
}
