/*
 * Keeps a static time-trial start time and active flag next to session begin and end methods with
 * empty bodies.
 */
using HarmonyLib;
using UnityEngine;
using BepInEx.Configuration;
using ShieldSledding;

namespace ShieldSledding
{
    internal static class TimeTrialManager
    {
        private static float _startTime;
        private static bool _active;

        internal static void BeginSession() { }

        internal static void EndSession() { }
    }
}
