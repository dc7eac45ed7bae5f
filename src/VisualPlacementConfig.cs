/*
 * Defines four BepInEx config entries for the placement of the surfing rider and the dual-weapon
 * skis, plus helpers that read them. Init binds every entry in the Placement section, each limited
 * to -0.5 to 0.5 m. The helpers read the live values and return the matching Default constant
 * while an entry is still null, so callers get usable numbers even before Init runs.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace ShieldSledding
{
    internal static class VisualPlacementConfig
    {
        /// <summary>
        /// These constants serve both as the defaults passed to Bind and as the accessors' null
        /// fallbacks, so changing one changes both.
        /// </summary>
        internal const float DefaultSharedHeightOffset = 0.05f;
        internal const float DefaultSkiOutwardOffset = 0.15f;
        internal const float DefaultSkiBackwardOffset = 0.2f;
        internal const float DefaultSkiHeightOffset = -0.125f;

        // Visual only: physics and collisions stay unchanged.
        // Values are meters, in the player/ski body frame.
        internal static ConfigEntry<float> SharedHeightOffset;
        internal static ConfigEntry<float> SkiOutwardOffset;
        internal static ConfigEntry<float> SkiBackwardOffset;
        internal static ConfigEntry<float> SkiHeightOffset;

        /// <summary>
        /// Must be called with a ConfigFile before user values take effect; binding the same
        /// section and key again returns the existing entry.
        /// </summary>
        internal static void Init(ConfigFile config)
        {
            SharedHeightOffset = config.Bind(
                "Placement",
                "SharedHeightOffset",
                DefaultSharedHeightOffset,
                new ConfigDescription(
                    "Additional height in meters for the surfing player and gear together. 0.05 raises both by 5 cm. Applies while armed or surfing; dual-weapon skis inherit the lift from the feet. Adds to the main config's RiderHeightOffset. Visual only; physics and collisions stay unchanged.",
                    new AcceptableValueRange<float>(-0.5f, 0.5f)));
            SkiOutwardOffset = config.Bind(
                "Placement",
                "SkiOutwardOffset",
                DefaultSkiOutwardOffset,
                new ConfigDescription(
                    "Moves each dual-weapon ski outward from its foot in meters. 0.15 = 15 cm; left moves left and right moves right. Compensates for the weapon's off-center hand grip.",
                    new AcceptableValueRange<float>(-0.5f, 0.5f)));
            SkiBackwardOffset = config.Bind(
                "Placement",
                "SkiBackwardOffset",
                DefaultSkiBackwardOffset,
                new ConfigDescription(
                    "Moves both dual-weapon skis backward along their own foot heading in meters. 0.2 = 20 cm, centering the weapon beneath the boot rather than anchoring its hand grip there.",
                    new AcceptableValueRange<float>(-0.5f, 0.5f)));
            SkiHeightOffset = config.Bind(
                "Placement",
                "SkiHeightOffset",
                DefaultSkiHeightOffset,
                new ConfigDescription(
                    "Additional vertical offset for dual-weapon skis in meters. -0.125 lowers the axes by 12.5 cm; positive raises them. Does not change the player or shared lift.",
                    new AcceptableValueRange<float>(-0.5f, 0.5f)));
        }

        internal static float HeightOffset => SharedHeightOffset?.Value ?? DefaultSharedHeightOffset;

        internal static float RiderHeight(float relativeHeight)
        {
            // Adds the shared lift to a height the caller supplies: 1.0 with the default gives
            // 1.05.
            return relativeHeight + HeightOffset;
        }

        /// <summary>
        /// Read separately from HeightOffset; this helper does not combine the two values.
        /// </summary>
        internal static float SkiHeight => SkiHeightOffset?.Value ?? DefaultSkiHeightOffset;

        internal static Vector2 SkiOffset(bool left)
        {
            // With defaults, left gives (-0.15, -0.2) and right gives (0.15, -0.2): mirrored
            // sideways, with the same backward shift.
            var outward = SkiOutwardOffset?.Value ?? DefaultSkiOutwardOffset;
            // Local frame: x = lateral (+ = right), y = forward. Backward is -y.
            return new Vector2((left ? -outward : outward), -(SkiBackwardOffset?.Value ?? DefaultSkiBackwardOffset));
        }
    }
}
