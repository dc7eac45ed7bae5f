/*
 * Shared static helpers for the shield sled. They read the activation, jump and dismount input,
 * sort colliders into trees, vegetation, walls, roofs, ships, built ramps, ice and terrain by
 * component and name, and find the ground under the player's feet. A ground lookup returns a
 * GroundSample taken from the character's last recorded contact, from downward raycasts ranked by
 * a cost, or from ZoneSystem solid and terrain heights. While the sled is riding,
 * WaterSledHelper's water samples also take part. Grounding, airborne and vertical-speed queries
 * use the sled's simulated velocity and its ground probe whenever ShieldSledController.Instance
 * reports IsSledding. The only static state kept here is the two lazily resolved layer masks, a
 * growable raycast hit buffer, and a steering flip flag that ResetSledSteerFrame clears.
 */
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;

namespace ShieldSledding;

/// <summary>
/// All members are static, so every caller shares the cached masks, the hit buffer and the steering
/// flag.
/// </summary>
internal static class Utility
{
    /// <summary>
    /// Fallback bit mask, used only when none of the named layers in GetGroundLayerMask resolve. It
    /// is nonzero, so the cache is filled after the first call either way.
    /// </summary>
    internal const int GroundLayerMask = (1 << 0) | (1 << 11) | (1 << 15) | (1 << 16) | (1 << 21) | (1 << 22) | (1 << 24) | (1 << 26) | (1 << 27);
    /// <summary>
    /// Zero means not resolved yet; any nonzero value is returned as is on later calls.
    /// </summary>
    private static int _resolvedGroundMask;
    /// <summary>
    /// Same zero-means-unresolved convention as the ground mask cache.
    /// </summary>
    private static int _resolvedObstacleMask;
    /// <summary>
    /// Largest gap between feet and ground, measured along the ground normal, that still counts as
    /// sled contact. It is the default contact threshold of TryGetSledGround and the upper bound in
    /// IsPlantedOnHeightmap.
    /// </summary>
    internal const float SledGroundContactMax = 0.38f;
    internal const float SledJumpFeetMax = 0.34f;
    /// <summary>
    /// Used in two ways: as a speed along the ground normal above which the rider counts as leaving
    /// the surface, and as a height, the most that solid ground may sit above the feet and still be
    /// accepted.
    /// </summary>
    internal const float SledAirborneSeparation = 0.45f;
    /// <summary>
    /// Root-to-feet distance assumed when the player has no capsule collider. GetRootToFeetOffset
    /// also returns it for a null player.
    /// </summary>
    internal const float FeetBelowRoot = 0.92f;

    /// <summary>
    /// Resolves the named layers once. If none of the names exist, GetMask yields 0 and the
    /// fallback constant is cached in its place.
    /// </summary>
    internal static int GetGroundLayerMask()
    {
        if (_resolvedGroundMask != 0)
        {
            return _resolvedGroundMask;
        }

        _resolvedGroundMask = LayerMask.GetMask(
            "Default",
            "static_solid",
            "Default_small",
            "piece",
            "terrain",
            "blocker");

        // Without this fallback the cache would stay 0 and GetMask would run again on every call.
        if (_resolvedGroundMask == 0)
        {
            _resolvedGroundMask = GroundLayerMask;
        }

        return _resolvedGroundMask;
    }

    /// <summary>
    /// Ground mask, plus the vehicle layer when that layer exists. The cached value is never 0
    /// because the ground mask never is, so this resolves only once.
    /// </summary>
    internal static int GetObstacleLayerMask()
    {
        if (_resolvedObstacleMask != 0)
        {
            return _resolvedObstacleMask;
        }

        int groundMask = GetGroundLayerMask();
        int vehicle = LayerMask.GetMask("vehicle");
        _resolvedObstacleMask = vehicle != 0 ? groundMask | vehicle : groundMask;
        return _resolvedObstacleMask;
    }

    /// <summary>
    /// True when velocity moves away from the surface faster than threshold. With a usable normal
    /// it measures the velocity component along the normal. With a near-zero normal, as in a
    /// default sample, it uses plain vertical speed. Example: normal up and velocity (3, 0.6, 0)
    /// give 0.6 &gt; 0.45, so the rider is separating.
    /// </summary>
    internal static bool IsSeparatingFromGround(Vector3 velocity, in GroundSample ground, float threshold = SledAirborneSeparation)
    {
        return ground.Normal.sqrMagnitude < 0.01f ? velocity.y > threshold : Vector3.Dot(velocity, ground.Normal) > threshold;
    }

    /// <summary>
    /// While sledding, grounding comes only from the sled ground probe. Otherwise the character
    /// must report ground, must not rise faster than 0.5, and a ground sample must be found.
    /// </summary>
    internal static bool IsSledGrounded(Player? player)
    {
        if (player == null)
        {
            return false;
        }

        ShieldSledController? sled = ShieldSledController.Instance;
        if (sled is { IsSledding: true })
        {
            return TryGetSledGround(player, out _, SledGroundContactMax);
        }

        if (!player.IsOnGround())
        {
            return false;
        }

        // Rising faster than 0.5 counts as leaving the ground even while IsOnGround still reports
        // contact.
        if (GetVerticalSpeed(player) > 0.5f)
        {
            return false;
        }

        return TrySampleGround(player, out _);
    }

    /// <summary>
    /// Takes the vertical speed from the sled's simulated velocity while sledding, then from the
    /// rigidbody, then from Character.GetVelocity. A null player gives 0.
    /// </summary>
    internal static float GetVerticalSpeed(Player? player)
    {
        if (player == null)
        {
            return 0f;
        }

        ShieldSledController? sled = ShieldSledController.Instance;
        if (sled is { IsSledding: true })
        {
            // While riding, the sled's simulated velocity is the source of truth, not the
            // rigidbody.
            return sled.SimulatedVelocity.y;
        }

        Rigidbody? body = GetBody(player);
        return body != null ? body.linearVelocity.y : player.GetVelocity().y;
    }

    internal static bool IsDedicatedServer()
    {
        return ZNet.instance != null && ZNet.instance.IsDedicated();
    }

    /// <summary>
    /// Reference comparison; the null check makes sure a missing local player never matches.
    /// </summary>
    internal static bool IsLocalPlayer(Player? player)
    {
        return player != null && ReferenceEquals(player, Player.m_localPlayer);
    }

    internal static Rigidbody? GetBody(Player? player)
    {
        return player != null ? player.m_body : null;
    }

    internal static Rigidbody? GetBody(Character? character)
    {
        return character != null ? character.m_body : null;
    }

    /// <summary>
    /// Refuses a missing or kinematic body and returns false, so the caller can tell whether the
    /// velocity was written.
    /// </summary>
    internal static bool TrySetLinearVelocity(Rigidbody? body, Vector3 velocity)
    {
        if (body == null || body.isKinematic)
        {
            return false;
        }

        body.linearVelocity = velocity;
        return true;
    }

    internal static ZDO? GetPlayerZdo(Player? player)
    {
        if (player == null)
        {
            return null;
        }

        // A ZDO is returned only when the network view exists and is valid; every other case gives
        // null.
        ZNetView? netView = player.GetComponent<ZNetView>();
        if (netView != null && netView.IsValid())
        {
            return netView.GetZDO();
        }

        return null;
    }

    /// <summary>
    /// Prefers the prefab name that ZNetScene finds through the ZDO's prefab hash. When the view,
    /// ZDO, scene or prefab is missing, it falls back to the GameObject name. A null character
    /// gives an empty string.
    /// </summary>
    internal static string GetCharacterPrefabToken(Character? character)
    {
        if (character == null)
        {
            return string.Empty;
        }

        ZNetView? netView = character.GetComponent<ZNetView>();
        if (netView != null && netView.IsValid())
        {
            ZDO? zdo = netView.GetZDO();
            if (zdo != null && ZNetScene.instance != null)
            {
                GameObject? prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
                if (prefab != null)
                {
                    return prefab.name;
                }
            }
        }

        // Removes the clone suffix and trims, so "Troll(Clone)" becomes "Troll".
        return character.gameObject.name.Replace("(Clone)", string.Empty).Trim();
    }

    /// <summary>
    /// SledItems.SelectInHands picks the shield from the left and right hand slots; a null player
    /// gives null.
    /// </summary>
    internal static ItemDrop.ItemData? GetHandShield(Player? player)
    {
        if (player == null)
        {
            return null;
        }

        return SledItems.SelectInHands(player.m_leftItem, player.m_rightItem);
    }

    /// <summary>
    /// Gives the same result as GetHandShield.
    /// </summary>
    internal static ItemDrop.ItemData? GetEquippedShield(Player? player)
    {
        return GetHandShield(player);
    }

    internal static bool HasUsableShield(Player? player)
    {
        ItemDrop.ItemData? shield = GetHandShield(player);
        // A shield at zero durability counts as unusable.
        return shield != null && shield.m_durability > 0f;
    }

    internal static string GetShieldPrefabName(ItemDrop.ItemData? shield)
    {
        return ShieldSpeedRegistry.ResolveShieldPrefab(shield);
    }

    /// <summary>
    /// Not being on ground always means airborne. While sledding, standing on ground still counts
    /// as airborne if the sled probe finds no contact. Otherwise only a rigidbody rising faster
    /// than 0.75 counts.
    /// </summary>
    internal static bool IsAirborne(Player? player)
    {
        if (player == null)
        {
            return false;
        }

        if (!player.IsOnGround())
        {
            return true;
        }

        ShieldSledController? sled = ShieldSledController.Instance;
        if (sled is { IsSledding: true })
        {
            return !TryGetSledGround(player, out _, SledGroundContactMax);
        }

        Rigidbody? body = GetBody(player);
        // A missing rigidbody reads as not airborne once the character reports ground.
        return body != null && body.linearVelocity.y > 0.75f;
    }

    /// <summary>World position of the capsule bottom sphere (feet), not Valheim's root.</summary>
    internal static Vector3 GetFeetPosition(Player? player)
    {
        if (player == null)
        {
            return Vector3.zero;
        }

        CapsuleCollider? capsule = player.m_collider;
        if (capsule != null)
        {
            Transform t = capsule.transform;
            // The capsule centre is moved to world space and then stepped back along the capsule's
            // axis by half its scaled height. Because height includes both end caps, this is the
            // lowest point of an upright capsule. Example: centre at world y 1.0, height 1.8 and
            // scale 1 give feet at y 0.1.
            Vector3 center = t.TransformPoint(capsule.center);
            // Capsule direction 0, 1 and 2 stand for the local X, Y and Z axes.
            Vector3 axis = capsule.direction switch
            {
                0 => t.right,
                2 => t.forward,
                _ => t.up
            };
            // Only one lossy scale component is used: Y for a Y-axis capsule, and X for the other
            // two axes.
            float lossy = Mathf.Abs(capsule.direction == 1 ? t.lossyScale.y : t.lossyScale.x);
            float halfHeight = capsule.height * lossy * 0.5f;
            return center - axis * halfHeight;
        }

        // Without a capsule, the feet are placed FeetBelowRoot below the root.
        return player.transform.position - Vector3.up * FeetBelowRoot;
    }

    /// <summary>Distance from ZNetView root to capsule feet — stable while feet are grounded.</summary>
    internal static float GetRootToFeetOffset(Player? player)
    {
        if (player == null)
        {
            return FeetBelowRoot;
        }

        // Clamped to at least 0.35, so a capsule bottom at or above the root still yields a
        // positive offset.
        return Mathf.Max(0.35f, player.transform.position.y - GetFeetPosition(player).y);
    }

    /// <summary>Root Y so feet bottom rests on ground when the root transform drives the position.</summary>
    internal static Vector3 GetRootPositionForFeetOnGround(Player? player, GroundSample ground, float feetClearance)
    {
        // Keeps the current root-to-feet vector and moves the whole body so the feet sit
        // feetClearance out along the normal from the ground point. Example: root y 10, feet y
        // 9.1, ground y 8, normal up and clearance 0.05 give a root y of 8.95.
        Vector3 rootPosition = player != null ? player.transform.position : ground.Point;
        Vector3 currentOffset = GetFeetPosition(player) - rootPosition;
        return ground.Point + ground.Normal * feetClearance - currentOffset;
    }

    internal static float GetFeetHeightAboveGround(Player? player, GroundSample ground)
    {
        // Water samples are measured vertically against the stored surface height; Point and
        // Normal are ignored.
        if (ground.IsWaterSurface)
        {
            return GetFeetPosition(player).y - ground.WaterSurfaceY;
        }

        // Land distance is measured along the normal, so on a slope it is the perpendicular gap,
        // not the vertical one.
        return Vector3.Dot(GetFeetPosition(player) - ground.Point, ground.Normal);
    }

    /// <summary>
    /// Gives the same result as IsSledGrounded.
    /// </summary>
    internal static bool IsPhysicallyGrounded(Player? player)
    {
        return IsSledGrounded(player);
    }

    /// <summary>
    /// Uses the native binding when SledBindings has one. Otherwise the configured shortcut fires
    /// only on the frame its main key goes down while all of its modifiers are held.
    /// </summary>
    internal static bool WasActivationPressed()
    {
        if (SledBindings.HasNativeBinding)
        {
            return SledBindings.WasPressed();
        }

        KeyboardShortcut shortcut = ConfigManager.ActivationKey.Value;
        KeyCode main = shortcut.MainKey;
        if (main == KeyCode.None)
        {
            return false;
        }

        if (!WasKeyPressedThisFrame(main))
        {
            return false;
        }

        // Modifiers are checked as held, not as newly pressed, so they can be pressed in any order
        // before the main key.
        return AreShortcutModifiersHeld(shortcut);
    }

    /// <summary>
    /// Builds a label such as "Ctrl+Shift+1" for modifiers LeftControl and LeftShift with main key
    /// Alpha1. None entries among the modifiers are skipped, and an unset main key gives "None".
    /// </summary>
    internal static string GetActivationKeyLabel()
    {
        if (SledBindings.HasNativeBinding)
        {
            return SledBindings.GetLabel();
        }

        KeyboardShortcut shortcut = ConfigManager.ActivationKey.Value;
        KeyCode main = shortcut.MainKey;
        if (main == KeyCode.None)
        {
            return "None";
        }

        string prefix = string.Empty;
        // Each real modifier is joined with "+", and one more "+" separates the last modifier from
        // the main key.
        foreach (KeyCode modifier in shortcut.Modifiers)
        {
            if (modifier == KeyCode.None)
            {
                continue;
            }

            if (prefix.Length > 0)
            {
                prefix += "+";
            }

            prefix += FormatKeyCode(modifier);
        }

        if (prefix.Length > 0)
        {
            prefix += "+";
        }

        return prefix + FormatKeyCode(main);
    }

    private static bool WasKeyPressedThisFrame(KeyCode key)
    {
        return ReadKeyEdge(key);
    }

    private static bool IsKeyHeld(KeyCode key)
    {
        return ReadKeyHeld(key);
    }

    /// <summary>
    /// Swaps Mouse3 and Mouse4 before the code is passed to ZInput; all other keys pass through
    /// unchanged.
    /// </summary>
    private static KeyCode ToValheimZInputKey(KeyCode unityKey)
    {
        return unityKey switch
        {
            KeyCode.Mouse3 => KeyCode.Mouse4,
            KeyCode.Mouse4 => KeyCode.Mouse3,
            _ => unityKey
        };
    }

    /// <summary>
    /// Mouse buttons Mouse0 to Mouse6 are read first from Unity's Input by index, with Mouse0 as 0
    /// and Mouse6 as 6. If that misses, Mouse5 and Mouse6 stop there, while Mouse0 to Mouse4 get a
    /// second chance through ZInput with the swapped code. All other keys go straight to ZInput.
    /// </summary>
    private static bool ReadKeyEdge(KeyCode unityKey)
    {
        if (unityKey == KeyCode.None)
        {
            return false;
        }

        if (unityKey is >= KeyCode.Mouse0 and <= KeyCode.Mouse6)
        {
            // Subtracting Mouse0 turns the key code into the button index that GetMouseButtonDown
            // expects.
            if (Input.GetMouseButtonDown(unityKey - KeyCode.Mouse0))
            {
                return true;
            }

            if (unityKey >= KeyCode.Mouse5)
            {
                return false;
            }

            return ZInput.GetKeyDown(ToValheimZInputKey(unityKey), false);
        }
        return ZInput.GetKeyDown(unityKey, false);
    }

    /// <summary>
    /// Held-state counterpart of ReadKeyEdge, with the same order of mouse and ZInput checks.
    /// </summary>
    private static bool ReadKeyHeld(KeyCode unityKey)
    {
        if (unityKey == KeyCode.None)
        {
            return false;
        }

        if (unityKey is >= KeyCode.Mouse0 and <= KeyCode.Mouse6)
        {
            if (Input.GetMouseButton(unityKey - KeyCode.Mouse0))
            {
                return true;
            }

            if (unityKey >= KeyCode.Mouse5)
            {
                return false;
            }

            return ZInput.GetKey(ToValheimZInputKey(unityKey), false);
        }
        return ZInput.GetKey(unityKey, false);
    }

    /// <summary>
    /// None entries are skipped, so a shortcut with no real modifiers always passes.
    /// </summary>
    internal static bool AreShortcutModifiersHeld(KeyboardShortcut shortcut)
    {
        foreach (KeyCode modifier in shortcut.Modifiers)
        {
            if (modifier == KeyCode.None)
            {
                continue;
            }

            if (!IsKeyHeld(modifier))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Left and right Ctrl, Shift and Alt share one label, number row keys show their digit, and
    /// any other key uses its enum name.
    /// </summary>
    internal static string FormatKeyCode(KeyCode key)
    {
        return key switch
        {
            KeyCode.Mouse0 => "LMB",
            KeyCode.Mouse1 => "RMB",
            KeyCode.Mouse2 => "MMB",
            KeyCode.Mouse3 => "Mouse3",
            KeyCode.Mouse4 => "Mouse4",
            KeyCode.Mouse5 => "Mouse5",
            KeyCode.Mouse6 => "Mouse6",
            KeyCode.LeftControl or KeyCode.RightControl => "Ctrl",
            KeyCode.LeftShift or KeyCode.RightShift => "Shift",
            KeyCode.LeftAlt or KeyCode.RightAlt => "Alt",
            KeyCode.Alpha0 => "0",
            KeyCode.Alpha1 => "1",
            KeyCode.Alpha2 => "2",
            KeyCode.Alpha3 => "3",
            KeyCode.Alpha4 => "4",
            KeyCode.Alpha5 => "5",
            KeyCode.Alpha6 => "6",
            KeyCode.Alpha7 => "7",
            KeyCode.Alpha8 => "8",
            KeyCode.Alpha9 => "9",
            _ => key.ToString()
        };
    }

    /// <summary>
    /// Escape is checked through ZInput first and then through Unity's Input; either source is
    /// enough.
    /// </summary>
    internal static bool WasDismountPressed()
    {
        if (ZInput.GetKeyDown(KeyCode.Escape, true))
        {
            return true;
        }

        return Input.GetKeyDown(KeyCode.Escape);
    }

    /// <summary>
    /// Accepts the "Jump" button, a raw Space press from Unity's Input, or Space through ZInput;
    /// the first source that reports a press wins.
    /// </summary>
    internal static bool WasJumpPressed()
    {
        if (ZInput.GetButtonDown("Jump"))
        {
            return true;
        }

        if (Input.GetKeyDown(KeyCode.Space))
        {
            return true;
        }

        return ZInput.GetKeyDown(KeyCode.Space, true);
    }

    /// <summary>
    /// Needs both being in water and swimming, so wading without swimming does not count.
    /// </summary>
    internal static bool IsInDeepWater(Player? player)
    {
        if (player == null)
        {
            return false;
        }

        return player.InWater() && player.IsSwimming();
    }

    internal static bool IsInInterior(Player? player)
    {
        return player != null && player.InInterior();
    }

    /// <summary>
    /// Checks the console, a focused chat, text input, map text input, the menu and the inventory
    /// in that order. The first open one returns true.
    /// </summary>
    internal static bool IsUiBlockingInput()
    {
        if (Console.instance != null && Console.IsVisible())
        {
            return true;
        }

        if (Chat.instance != null && Chat.instance.HasFocus())
        {
            return true;
        }

        if (TextInput.IsVisible())
        {
            return true;
        }

        if (Minimap.InTextInput())
        {
            return true;
        }

        if (Menu.IsVisible())
        {
            return true;
        }

        if (InventoryGui.IsVisible())
        {
            return true;
        }

        return false;
    }

    internal static float GetActivationMinimumSlope()
    {
        // A negative configured minimum counts as 0.
        return Mathf.Max(0f, ConfigManager.MinimumSlope.Value);
    }

    /// <summary>
    /// Prefers the angle of the character's last ground normal while it reports ground or contact
    /// and that normal has real length. Otherwise it uses the SlopeAngle of the given sample.
    /// </summary>
    internal static float GetActivationSlopeAngle(Player? player, in GroundSample ground)
    {
        if (player != null && (player.IsOnGround() || player.m_groundContact))
        {
            if (player.m_lastGroundNormal.sqrMagnitude > 0.01f)
            {
                return Vector3.Angle(player.m_lastGroundNormal, Vector3.up);
            }
        }

        return ground.SlopeAngle;
    }

    internal static bool CanArmInAir(Player? player)
    {
        if (player == null)
        {
            return false;
        }

        // Hands both ground flags to SledActivation.IsAirborne; a null player can never arm.
        return SledActivation.IsAirborne(player.IsOnGround(), player.m_groundContact);
    }

    /// <summary>
    /// Tries three sources in order: the character's recorded ground when on ground or in contact
    /// with a usable normal, then a probe reaching 2.5 below, then TrySampleGround. The out sample
    /// starts as default, so a call that returns false leaves it empty.
    /// </summary>
    internal static bool TryGetActivationGround(Player? player, out GroundSample ground)
    {
        ground = default;
        if (player == null)
        {
            return false;
        }

        if ((player.IsOnGround() || player.m_groundContact) && player.m_lastGroundNormal.sqrMagnitude > 0.01f)
        {
            ground.Point = player.m_lastGroundPoint;
            ground.Normal = player.m_lastGroundNormal;
            ground.Collider = player.m_lastGroundCollider;
            // Slope fields are derived from the recorded normal as stored. Only
            // PopulateGroundSample normalizes the normal first.
            PopulateSlopeFields(ref ground);
            ground.Biome = ResolveBiome(ground.Point);
            return true;
        }

        // The probe can fill in ground while the character's own contact flags are off, for
        // example just after leaving an edge.
        if (TryProbeGroundBelow(player, 2.5f, out ground))
        {
            return true;
        }

        return TrySampleGround(player, out ground);
    }

    /// <summary>
    /// Derives slope data from Normal. Example: normal (0, 0.866, 0.5) gives SlopeAngle 30,
    /// SlopeDown (0, -0.5, 0.866) and Downhill (0, 0, 1).
    /// </summary>
    private static void PopulateSlopeFields(ref GroundSample sample)
    {
        sample.SlopeAngle = Vector3.Angle(sample.Normal, Vector3.up);
        sample.SlopeDown = Vector3.ProjectOnPlane(Vector3.down, sample.Normal);
        // On flat ground SlopeDown and Downhill are zero and stay unnormalized, which callers
        // detect through their squared length.
        if (sample.SlopeDown.sqrMagnitude > 0.0001f)
        {
            sample.SlopeDown.Normalize();
        }

        sample.Downhill = Flatten(sample.SlopeDown);
        if (sample.Downhill.sqrMagnitude > 0.0001f)
        {
            sample.Downhill.Normalize();
        }
    }

    /// <summary>
    /// Flat ground has 0 degrees slope. Only very shallow terrain (below the configured minimum)
    /// counts as flat. We do not require a strictly downhill direction because the player controls
    /// which way to travel once the board activates.
    /// </summary>
    internal static bool IsSlopeValidForSledding(GroundSample ground, Vector3 velocity)
    {
        // Example with a minimum of 10 degrees: a 12 degree slope passes, a 6 degree slope passes
        // only at a horizontal speed of 2 or more, and a 4 degree slope never passes. A minimum of
        // 0 accepts any ground.
        float minSlope = GetActivationMinimumSlope();
        if (ground.SlopeAngle >= minSlope)
        {
            return true;
        }

        // Half the minimum is enough when the rider already has a horizontal speed of at least 2.
        if (ground.SlopeAngle >= minSlope * 0.5f && HorizontalSpeed(velocity) >= 2f)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Length of the XZ part only; vertical speed is ignored.
    /// </summary>
    internal static float HorizontalSpeed(Vector3 velocity)
    {
        return new Vector3(velocity.x, 0f, velocity.z).magnitude;
    }

    /// <summary>
    /// Only Y is cleared; the result is not renormalized here.
    /// </summary>
    internal static Vector3 Flatten(Vector3 v)
    {
        v.y = 0f;
        return v;
    }

    /// <summary>Camera and/or player facing on the ground plane — ignores board velocity so steer does not swap at high speed.</summary>
    internal static Vector3 GetSledLookOnPlane(Player? player, Vector3 up)
    {
        // Uses the camera's forward first and the player's look direction second, then projects it
        // onto the plane of up. A near-zero up is replaced by world up.
        Vector3 look = Vector3.zero;
        if (GameCamera.instance != null)
        {
            Transform? cam = GameCamera.instance.transform;
            if (cam != null)
            {
                look = cam.forward;
            }
        }

        if (look.sqrMagnitude < 0.01f && player != null)
        {
            look = player.GetLookDir();
        }

        if (look.sqrMagnitude < 0.01f)
        {
            return Vector3.zero;
        }

        Vector3 planar = Vector3.ProjectOnPlane(look, up.sqrMagnitude > 0.01f ? up : Vector3.up);
        // A look along up leaves almost nothing on the plane, and the result is then zero rather
        // than an unstable direction.
        return planar.sqrMagnitude > 0.01f ? planar.normalized : Vector3.zero;
    }

    /// <summary>
    /// Hysteresis state for reversing steering. It persists across frames until ResetSledSteerFrame
    /// runs or a steer call is made without camera-relative travel.
    /// </summary>
    private static bool _steerAntiTravelFlipped;

    /// <summary>
    /// The flip turns on when the facing dot drops below -0.42, a look more than about 115 degrees
    /// from travel. It turns off only once the dot rises above -0.12, about 97 degrees, so wobble
    /// near either limit does not toggle it every frame.
    /// </summary>
    private static bool UpdateSteerAntiTravelFlip(float facingDot)
    {
        if (_steerAntiTravelFlipped)
        {
            if (facingDot > -0.12f)
            {
                _steerAntiTravelFlipped = false;
            }
        }
        else if (facingDot < -0.42f)
        {
            _steerAntiTravelFlipped = true;
        }

        return _steerAntiTravelFlipped;
    }

    /// <summary>
    /// Clears the flip so that a new ride starts with unreversed steering.
    /// </summary>
    internal static void ResetSledSteerFrame()
    {
        _steerAntiTravelFlipped = false;
    }

    /// <summary>
    /// Builds forward and right steering axes on the ground plane. Right starts as Cross(up,
    /// forward), which in Unity's left-handed axes gives (1,0,0) for up (0,1,0) and forward
    /// (0,0,1). It may then be replaced by the camera's right and flipped. Returning false means no
    /// usable axes could be built.
    /// </summary>
    internal static bool TryGetSledSteerAxes(Player? player, Vector3 velocity, out Vector3 forward, out Vector3 right)
    {
        forward = Vector3.zero;
        right = Vector3.zero;
        if (player == null)
        {
            return false;
        }

        Vector3 up = Vector3.up;
        GroundSample ground = default;
        ShieldSledController? sled = ShieldSledController.Instance;
        bool hasGround;
        // While riding, the controller's last ground is reused instead of probing again.
        if (sled is { IsSledding: true, LastHasGround: true })
        {
            ground = sled.LastGround;
            hasGround = true;
        }
        else
        {
            hasGround = TryGetSledGround(player, out ground, SledGroundContactMax);
        }

        // Ground with a usable normal tilts the steering plane; otherwise it stays horizontal.
        if (hasGround && ground.Normal.sqrMagnitude > 0.01f)
        {
            up = ground.Normal;
        }

        Vector3 vOnPlane = Vector3.ProjectOnPlane(velocity, up);
        // Planar speed must be above about 0.35 (0.12 squared) before velocity defines forward.
        bool hasTravel = vOnPlane.sqrMagnitude > 0.12f;
        if (hasTravel)
        {
            vOnPlane.Normalize();
        }

        // Without travel, forward comes from the player's facing, then from the slope's downhill,
        // then from the flattened facing.
        Vector3 playerFwd = Vector3.ProjectOnPlane(player.transform.forward, up);
        if (hasTravel)
        {
            forward = vOnPlane;
        }
        else if (playerFwd.sqrMagnitude > 0.01f)
        {
            forward = playerFwd.normalized;
        }
        else if (hasGround && ground.SlopeDown.sqrMagnitude > 0.0001f)
        {
            forward = ground.SlopeDown;
        }
        else
        {
            forward = Flatten(player.transform.forward);
            if (forward.sqrMagnitude < 0.01f)
            {
                return false;
            }

            forward.Normalize();
        }

        // right0 is kept as a fallback in case the camera-based right collapses after projection.
        Vector3 right0 = Vector3.Cross(up, forward);
        if (right0.sqrMagnitude < 0.01f)
        {
            return false;
        }

        right0.Normalize();
        right = right0;

        // A missing config entry leaves camera-relative steering switched on.
        bool useCameraRelative = ConfigManager.CameraRelativeSteering == null
            || ConfigManager.CameraRelativeSteering.Value;
        Vector3 look = GetSledLookOnPlane(player, up);

        // Camera-relative: board right follows the camera's right (A/D match view). Flip only when look and travel diverge hard (dampened).
        if (useCameraRelative && GameCamera.instance != null)
        {
            Transform? cam = GameCamera.instance.transform;
            if (cam != null)
            {
                Vector3 lookRight = Vector3.ProjectOnPlane(cam.right, up);
                // Removing the forward component keeps the camera's right perpendicular to travel.
                // A remainder of length 0.2 or less (0.04 squared) is ignored.
                lookRight = Vector3.ProjectOnPlane(lookRight, forward);
                if (lookRight.sqrMagnitude > 0.04f)
                {
                    right = lookRight.normalized;
                }
            }
        }

        // The flip is evaluated only with camera steering, real travel and a usable look; in every
        // other case it is reset so it cannot linger.
        if (useCameraRelative && hasTravel && look.sqrMagnitude > 0.01f)
        {
            float facingDot = Vector3.Dot(look, forward);
            if (UpdateSteerAntiTravelFlip(facingDot))
            {
                right = -right;
            }
        }
        else
        {
            _steerAntiTravelFlipped = false;
        }

        // Projecting onto both planes again makes right perpendicular to forward and up after the
        // camera swap and the flip.
        right = Vector3.ProjectOnPlane(right, forward);
        right = Vector3.ProjectOnPlane(right, up);
        if (right.sqrMagnitude < 0.01f)
        {
            right = right0;
        }

        if (right.sqrMagnitude < 0.01f)
        {
            return false;
        }

        right.Normalize();
        return true;
    }

    /// <summary>
    /// Finds ground under the feet. Raycasts pick a hit, the zone solid height may replace a hit on
    /// clutter, and hits too far above the feet are kept as built floors, replaced by terrain
    /// height, or rejected. ZoneSystem heights take over when no raycast hit is accepted.
    /// </summary>
    internal static bool TryProbeGroundBelow(Player? player, float maxDistance, out GroundSample sample)
    {
        sample = default;

        if (player == null)
        {
            return false;
        }

        Vector3 root = player.transform.position;
        Vector3 feetNow = GetFeetPosition(player);
        // Measured from the current capsule rather than from FeetBelowRoot, with the same 0.35
        // floor as GetRootToFeetOffset.
        float rootToFeet = Mathf.Max(0.35f, root.y - feetNow.y);
        // Must exceed idle/jump feet offset or the cast starts below the hull and never sees the board.
        float castUp = Mathf.Clamp(rootToFeet + 0.35f, 0.85f, 1.35f);
        Vector3 castOrigin = root + Vector3.up * castUp;
        // Example with a root-to-feet offset of 0.92 and maxDistance 1.5: castUp is 1.27, and the
        // ray runs 4.54 from 1.27 above the root, ending 3.27 below it.
        float castDist = castUp + rootToFeet + Mathf.Max(0.25f, maxDistance) + 0.85f;

        int groundMask = GetGroundLayerMask();
        if (!TryPickGroundHit(castOrigin, castDist, groundMask, feetNow.y, out RaycastHit hit))
        {
            // The second try starts higher, 2.2 above the root, and reaches rootToFeet +
            // maxDistance + 3 before falling back to zone heights.
            if (!TryPickGroundHit(root + Vector3.up * 2.2f, rootToFeet + maxDistance + 3f, groundMask, feetNow.y, out hit))
            {
                // When both raycasts fail, the zone sample decides the result and is returned
                // directly.
                return TrySampleZoneGroundNearFeet(feetNow, out sample);
            }
        }

        Vector3 point = hit.point;
        Vector3 normal = hit.normal;
        Collider? collider = hit.collider;

        bool builtSurface = IsBuiltSledSurface(collider);
        bool iceSurface = IsIceRideSurface(collider);

        // Applies only to hits that are neither built nor ice. If the zone solid height is near
        // both the feet and the hit, the hit may be swapped for that height at the feet position.
        if (!builtSurface && !iceSurface && TryGetSolidHeight(feetNow, out float solidY, out Vector3 solidNormal)
            && IsSolidHeightUsableAsGround(solidY, feetNow.y, point.y))
        {
            float hitAboveSolid = point.y - solidY;
            // Feet sunk between 0.02 and 1.15 below the solid height.
            bool solidBelowFeet = feetNow.y < solidY - 0.02f && solidY - feetNow.y <= 1.15f;
            bool solidNearFeet = Mathf.Abs(feetNow.y - solidY) <= 0.68f;
            // A non-terrain hit 0.02 to 1.2 above the solid height, with that height within 0.68
            // of the feet, is treated as clutter lying on the real ground.
            bool outsideClutterCollider = solidNearFeet && hitAboveSolid > 0.02f && hitAboveSolid < 1.2f && !IsTerrainCollider(collider);
            // Same height band, but with a steep face: normal Y below 0.75, a slope of about 41
            // degrees or more.
            bool liftOverStump = solidNearFeet && hitAboveSolid > 0.02f && hitAboveSolid < 1.2f && normal.y < 0.75f;
            if (solidBelowFeet || outsideClutterCollider || liftOverStump)
            {
                point = new Vector3(feetNow.x, solidY, feetNow.z);
                normal = solidNormal.sqrMagnitude > 0.01f ? solidNormal : Vector3.up;
                // The collider is cleared because the point no longer lies on the hit collider.
                collider = null;
            }
        }

        // A non-ice hit more than 0.4 above the feet is kept only on a built, non-roof surface at
        // most 1.25 above the feet.
        if (point.y > feetNow.y + 0.4f && !iceSurface)
        {
            bool allowElevated = builtSurface && !IsRoofLikeObstacle(collider) && point.y <= feetNow.y + 1.25f;
            if (!allowElevated)
            {
                // Feet more than 0.05 below the terrain height snap to the terrain with an up
                // normal. Otherwise the zone ground near the feet decides, and failing that the
                // probe fails.
                if (TryGetTerrainHeightPublic(feetNow, out float terrain) && feetNow.y < terrain - 0.05f)
                {
                    point = new Vector3(feetNow.x, terrain, feetNow.z);
                    normal = Vector3.up;
                    collider = null;
                }
                else if (TrySampleZoneGroundNearFeet(feetNow, out sample))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        PopulateGroundSample(ref sample, point, normal, collider);
        return true;
    }

    /// <summary>
    /// Accepts a solid height from 2.75 below to 0.45 above the feet that also lies within 1.35 of
    /// either the hit or the feet. Example: feet 10, hit 11 and solid 9.5 pass on the feet test,
    /// since the gap to the feet is 0.5.
    /// </summary>
    private static bool IsSolidHeightUsableAsGround(float solidY, float feetY, float hitY)
    {
        if (solidY > feetY + SledAirborneSeparation)
        {
            return false;
        }

        if (solidY < feetY - 2.75f)
        {
            return false;
        }

        return Mathf.Abs(solidY - hitY) <= 1.35f || Mathf.Abs(solidY - feetY) <= 1.35f;
    }

    /// <summary>
    /// Gives the same result as TrySampleZoneGroundNearFeet.
    /// </summary>
    private static bool TrySampleZoneGround(Vector3 nearFeet, out GroundSample sample)
    {
        return TrySampleZoneGroundNearFeet(nearFeet, out sample);
    }

    /// <summary>
    /// Uses the solid height when it lies from 2.75 below to 0.45 above the given point. Otherwise
    /// it tries the terrain height with the same window and an up normal. The resulting sample has
    /// no collider.
    /// </summary>
    private static bool TrySampleZoneGroundNearFeet(Vector3 nearFeet, out GroundSample sample)
    {
        sample = default;
        if (!TryGetSolidHeight(nearFeet, out float ground, out Vector3 normal))
        {
            return false;
        }

        if (ground > nearFeet.y + SledAirborneSeparation || ground < nearFeet.y - 2.75f)
        {
            ZoneSystem zones = ZoneSystem.instance;
            if (zones == null || !zones.GetGroundHeight(nearFeet, out ground))
            {
                return false;
            }

            if (ground > nearFeet.y + SledAirborneSeparation || ground < nearFeet.y - 2.75f)
            {
                return false;
            }

            normal = Vector3.up;
        }

        Vector3 point = new(nearFeet.x, ground, nearFeet.z);
        Vector3 groundNormal = normal.sqrMagnitude > 0.01f ? normal : Vector3.up;
        PopulateGroundSample(ref sample, point, groundNormal, null);
        return true;
    }

    /// <summary>
    /// Prefers the ZoneSystem solid height with its normal, then the terrain height with an up
    /// normal. Without a ZoneSystem it returns false with height 0 and an up normal.
    /// </summary>
    private static bool TryGetSolidHeight(Vector3 worldPos, out float height, out Vector3 normal)
    {
        height = 0f;
        normal = Vector3.up;
        ZoneSystem zones = ZoneSystem.instance;
        if (zones == null)
        {
            return false;
        }

        if (zones.GetSolidHeight(worldPos, out height, out normal, out _))
        {
            return true;
        }

        if (zones.GetGroundHeight(worldPos, out height))
        {
            normal = Vector3.up;
            return true;
        }

        return false;
    }

    internal static bool TryGetSolidHeightPublic(Vector3 worldPos, out float height, out Vector3 normal)
    {
        return TryGetSolidHeight(worldPos, out height, out normal);
    }

    /// <summary>
    /// Terrain height only. It gives false and 0 when the ZoneSystem is missing or has no height at
    /// that position.
    /// </summary>
    internal static bool TryGetTerrainHeightPublic(Vector3 worldPos, out float height)
    {
        height = 0f;
        ZoneSystem zones = ZoneSystem.instance;
        return zones != null && zones.GetGroundHeight(worldPos, out height);
    }

    /// <summary>
    /// Breakable vegetation is never a tree obstacle. A TreeBase or TreeLog component in the
    /// parents marks a tree. Otherwise the root object's name decides, and bush-like names are
    /// excluded before tree-like names are tested.
    /// </summary>
    internal static bool IsTreeLikeObstacle(Collider? collider)
    {
        if (collider == null)
        {
            return false;
        }

        if (IsBreakableSledVegetation(collider))
        {
            return false;
        }

        if (collider.GetComponentInParent<TreeBase>() != null)
        {
            return true;
        }

        if (collider.GetComponentInParent<TreeLog>() != null)
        {
            return true;
        }

        Transform root = collider.transform.root;
        string rootName = root != null ? root.name : collider.gameObject.name;
        // Falls back to the collider's own name when the root name is empty.
        string nameSource = string.IsNullOrEmpty(rootName) ? collider.gameObject.name : rootName;
        if (NameLooksLikeBush(nameSource))
        {
            return false;
        }

        return NameLooksLikeTree(nameSource);
    }

    /// <summary>Plants / berry shrubs and saplings — hit and clear instead of full stop.</summary>
    internal static bool IsBreakableSledVegetation(Collider? collider)
    {
        if (collider == null)
        {
            return false;
        }

        // The name is read from the root object. A bush-like name, or a tree-like name that also
        // contains "small", counts as breakable.
        Transform root = collider.transform.root;
        string nameSource = root != null ? root.name : collider.gameObject.name;
        if (string.IsNullOrEmpty(nameSource))
        {
            nameSource = collider.gameObject.name;
        }

        if (NameLooksLikeBush(nameSource))
        {
            return true;
        }

        return NameLooksLikeSmallSapling(nameSource);
    }

    private static bool NameLooksLikeSmallSapling(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return false;
        }

        if (name.IndexOf("small", System.StringComparison.OrdinalIgnoreCase) < 0)
        {
            return false;
        }

        return NameLooksLikeTree(name);
    }

    /// <summary>
    /// Counts as a built obstacle on any one of these: a Piece or WearNTear in the parents, the
    /// "piece" layer, a wall-like name, or a beeswax seal.
    /// </summary>
    internal static bool IsBuiltStructureObstacle(Collider? collider)
    {
        if (collider == null)
        {
            return false;
        }

        if (collider.GetComponentInParent<Piece>() != null)
        {
            return true;
        }

        if (collider.GetComponentInParent<WearNTear>() != null)
        {
            return true;
        }

        // NameToLayer returns -1 for an unknown layer name, and the check then skips the layer
        // test.
        int pieceLayer = LayerMask.NameToLayer("piece");
        if (pieceLayer >= 0 && collider.gameObject.layer == pieceLayer)
        {
            return true;
        }

        if (IsWallLikeObstacle(collider))
        {
            return true;
        }

        return IsBeeswaxSealedObstacle(collider);
    }

    /// <summary>
    /// True for a Ship component in the parents, or for a root name (the collider's name if the
    /// root name is empty) that contains one of the boat words, ignoring case.
    /// </summary>
    internal static bool IsShipObstacle(Collider? collider)
    {
        if (collider == null)
        {
            return false;
        }

        if (collider.GetComponentInParent<Ship>() != null)
        {
            return true;
        }

        Transform root = collider.transform.root;
        string name = root != null ? root.name : collider.gameObject.name;
        if (string.IsNullOrEmpty(name))
        {
            name = collider.gameObject.name;
        }

        return name.IndexOf("Ship", System.StringComparison.OrdinalIgnoreCase) >= 0
            || name.IndexOf("Karve", System.StringComparison.OrdinalIgnoreCase) >= 0
            || name.IndexOf("Raft", System.StringComparison.OrdinalIgnoreCase) >= 0
            || name.IndexOf("VikingShip", System.StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Checks the Piece's display name and its GameObject name, then the root name, then the
    /// collider's own name, each against wall-like words.
    /// </summary>
    internal static bool IsWallLikeObstacle(Collider? collider)
    {
        if (collider == null)
        {
            return false;
        }

        Piece? piece = collider.GetComponentInParent<Piece>();
        if (piece != null)
        {
            string pieceName = piece.m_name ?? string.Empty;
            string pieceGoName = piece.gameObject != null ? piece.gameObject.name : string.Empty;
            if (NameLooksLikeWall(pieceName) || NameLooksLikeWall(pieceGoName))
            {
                return true;
            }
        }

        Transform root = collider.transform.root;
        string rootName = root != null ? root.name : string.Empty;
        if (NameLooksLikeWall(rootName))
        {
            return true;
        }

        return NameLooksLikeWall(collider.gameObject.name);
    }

    /// <summary>
    /// Same lookup order as IsWallLikeObstacle, but matched against roof-like words.
    /// </summary>
    internal static bool IsRoofLikeObstacle(Collider? collider)
    {
        if (collider == null)
        {
            return false;
        }

        Piece? piece = collider.GetComponentInParent<Piece>();
        if (piece != null)
        {
            string pieceName = piece.m_name ?? string.Empty;
            string pieceGoName = piece.gameObject != null ? piece.gameObject.name : string.Empty;
            if (NameLooksLikeRoof(pieceName) || NameLooksLikeRoof(pieceGoName))
            {
                return true;
            }
        }

        Transform root = collider.transform.root;
        string rootName = root != null ? root.name : string.Empty;
        if (NameLooksLikeRoof(rootName))
        {
            return true;
        }

        return NameLooksLikeRoof(collider.gameObject.name);
    }

    private static bool NameLooksLikeRoof(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return false;
        }

        return name.IndexOf("roof", System.StringComparison.OrdinalIgnoreCase) >= 0
            || name.IndexOf("ceiling", System.StringComparison.OrdinalIgnoreCase) >= 0
            || name.IndexOf("thatch", System.StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Reads an integer field from the ZDO of the WearNTear's network view. Only the value 1 counts
    /// as sealed, and a missing field reads as 0.
    /// </summary>
    internal static bool IsBeeswaxSealedObstacle(Collider? collider)
    {
        if (collider == null)
        {
            return false;
        }

        WearNTear? wnt = collider.GetComponentInParent<WearNTear>();
        if (wnt == null)
        {
            return false;
        }

        // Beeswax seal flag on the piece network.
        ZNetView? netView = wnt.GetComponent<ZNetView>();
        if (netView == null || !netView.IsValid())
        {
            return false;
        }

        return netView.GetZDO().GetInt("beeswax_sealed", 0) == 1;
    }

    /// <summary>
    /// Case-insensitive substring match anywhere in the name; a null or empty name never matches.
    /// </summary>
    private static bool NameLooksLikeWall(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return false;
        }

        return name.IndexOf("wall", System.StringComparison.OrdinalIgnoreCase) >= 0
               || name.IndexOf("fence", System.StringComparison.OrdinalIgnoreCase) >= 0
               || name.IndexOf("gate", System.StringComparison.OrdinalIgnoreCase) >= 0
               || name.IndexOf("door", System.StringComparison.OrdinalIgnoreCase) >= 0
               || name.IndexOf("stakewall", System.StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Case-insensitive substring match against plant words.
    /// </summary>
    private static bool NameLooksLikeBush(string name)
    {
        return name.IndexOf("bush", System.StringComparison.OrdinalIgnoreCase) >= 0
               || name.IndexOf("shrub", System.StringComparison.OrdinalIgnoreCase) >= 0
               || name.IndexOf("berry", System.StringComparison.OrdinalIgnoreCase) >= 0
               || name.IndexOf("thistle", System.StringComparison.OrdinalIgnoreCase) >= 0
               || name.IndexOf("cloudberry", System.StringComparison.OrdinalIgnoreCase) >= 0
               || name.IndexOf("raspberry", System.StringComparison.OrdinalIgnoreCase) >= 0
               || name.IndexOf("blueberry", System.StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Besides the substrings, names that start with "Fir" or end with "Log" or "Log(Clone)" also
    /// match.
    /// </summary>
    private static bool NameLooksLikeTree(string name)
    {
        return name.IndexOf("tree", System.StringComparison.OrdinalIgnoreCase) >= 0
               || name.IndexOf("beech", System.StringComparison.OrdinalIgnoreCase) >= 0
               || name.IndexOf("oak", System.StringComparison.OrdinalIgnoreCase) >= 0
               || name.IndexOf("birch", System.StringComparison.OrdinalIgnoreCase) >= 0
               || name.IndexOf("pine", System.StringComparison.OrdinalIgnoreCase) >= 0
               || name.IndexOf("spruce", System.StringComparison.OrdinalIgnoreCase) >= 0
               || name.IndexOf("yggdrasil", System.StringComparison.OrdinalIgnoreCase) >= 0
               || name.IndexOf("stubbe", System.StringComparison.OrdinalIgnoreCase) >= 0
               || name.IndexOf("trunk", System.StringComparison.OrdinalIgnoreCase) >= 0
               || name.IndexOf("FirTree", System.StringComparison.OrdinalIgnoreCase) >= 0
               || name.IndexOf("TreeLog", System.StringComparison.OrdinalIgnoreCase) >= 0
               || name.StartsWith("Fir", System.StringComparison.OrdinalIgnoreCase)
               || name.EndsWith("Log", System.StringComparison.OrdinalIgnoreCase)
               || name.EndsWith("Log(Clone)", System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>First physics queries can hitch; run once per board session.</summary>
    internal static void PrewarmPhysicsQueries(Player? player)
    {
        int groundMask = GetGroundLayerMask();
        // With no player the raycast starts 50 above the world origin. The results are discarded,
        // because the calls only serve to run each query once.
        Vector3 origin = player != null ? player.transform.position + Vector3.up * 1.2f : Vector3.up * 50f;
        Physics.Raycast(origin, Vector3.down, out _, 8f, groundMask, QueryTriggerInteraction.Ignore);
        if (player?.m_collider != null)
        {
            CapsuleCollider cap = player.m_collider;
            // The capsule cast's end points sit a quarter of the capsule height above and below
            // its bounds centre. It uses half the radius, at least 0.05, and sweeps 0.35 forward.
            Vector3 p1 = cap.bounds.center + Vector3.up * (cap.height * 0.25f);
            Vector3 p2 = cap.bounds.center - Vector3.up * (cap.height * 0.25f);
            Physics.CapsuleCast(p1, p2, Mathf.Max(0.05f, cap.radius * 0.5f), player.transform.forward, out _, 0.35f,
                groundMask, QueryTriggerInteraction.Ignore);
        }
    }

    /// <summary>
    /// Normalizes the normal first, or uses world up when the normal is near zero, and then fills
    /// the slope fields and the biome.
    /// </summary>
    private static void PopulateGroundSample(ref GroundSample sample, Vector3 point, Vector3 normal, Collider? collider)
    {
        sample.Point = point;
        sample.Normal = normal.sqrMagnitude > 0.01f ? normal.normalized : Vector3.up;
        sample.Collider = collider;

        sample.SlopeAngle = Vector3.Angle(sample.Normal, Vector3.up);
        sample.SlopeDown = Vector3.ProjectOnPlane(Vector3.down, sample.Normal);
        if (sample.SlopeDown.sqrMagnitude > 0.0001f)
        {
            sample.SlopeDown.Normalize();
        }

        sample.Downhill = Flatten(sample.SlopeDown);
        if (sample.Downhill.sqrMagnitude > 0.0001f)
        {
            sample.Downhill.Normalize();
        }

        sample.Biome = ResolveBiome(point);
    }

    /// <summary>
    /// Shared buffer reused on every call to avoid allocations; it grows in place and never
    /// shrinks.
    /// </summary>
    private static RaycastHit[] _groundHitBuffer = new RaycastHit[32];
    private static bool TryPickGroundHit(Vector3 origin, float distance, int mask, float feetY, out RaycastHit best)
    {
        best = default;
        int count = Physics.RaycastNonAlloc(
            origin,
            Vector3.down,
            _groundHitBuffer,
            distance,
            mask,
            QueryTriggerInteraction.Ignore);
        // A full buffer may have dropped hits, so it doubles and the cast runs again. Each call
        // doubles at most once, and growth stops at 128 entries (32, 64, 128); past that, extra
        // hits are lost.
        if (count == _groundHitBuffer.Length && _groundHitBuffer.Length < 128)
        {
            System.Array.Resize(ref _groundHitBuffer, _groundHitBuffer.Length * 2);
            count = Physics.RaycastNonAlloc(
                origin,
                Vector3.down,
                _groundHitBuffer,
                distance,
                mask,
                QueryTriggerInteraction.Ignore);
        }

        if (count <= 0)
        {
            // With no ray hits, a sphere cast of radius 0.18 gets one try, still subject to
            // IsAcceptableGroundHit.
            if (Physics.SphereCast(origin, 0.18f, Vector3.down, out RaycastHit sphereHit, distance, mask, QueryTriggerInteraction.Ignore)
                && IsAcceptableGroundHit(sphereHit, feetY))
            {
                best = sphereHit;
                return true;
            }

            return false;
        }

        float bestCost = float.MaxValue;
        bool found = false;
        for (int i = 0; i < count; i++)
        {
            RaycastHit hit = _groundHitBuffer[i];
            if (!IsAcceptableGroundHit(hit, feetY))
            {
                continue;
            }

            // Built surfaces (ramps, bridges, stone platforms) carry sled above.
            float depthBelowFeet = feetY - hit.point.y;
            // The cost favours hits that are close to the feet and flat: the distance plus 2.5
            // times (1 − normal Y). Example: flat terrain 0.1 below the feet costs 0.1, and a flat
            // rock 0.1 below costs 0.65. A flat built floor 0.4 below costs 0.4 − 1.1 = −0.7 and
            // wins.
            float cost = Mathf.Abs(depthBelowFeet) + (1f - Mathf.Clamp01(hit.normal.y)) * 2.5f;
            if (IsBuiltSledSurface(hit.collider))
            {
                cost -= 1.1f;
            }
            else if (!IsTerrainCollider(hit.collider))
            {
                cost += 0.55f;
            }

            // Ice gets a further 2.2 off on top of any other adjustment, so flat non-built ice 0.1
            // below the feet costs 0.1 + 0.55 − 2.2 = −1.55.
            if (IsIceRideSurface(hit.collider))
            {
                cost -= 2.2f;
            }

            // depthBelowFeet is negative when the hit is above the feet. For non-ice hits that is
            // penalised by 2.5 plus the rise, so a surface 0.2 above the feet costs at least 2.7
            // more; ice above the feet instead gets a further bonus.
            if (depthBelowFeet < -0.02f)
            {
                if (!IsIceRideSurface(hit.collider))
                {
                    cost += 2.5f + (-depthBelowFeet);
                }
                else
                {
                    cost -= 1.5f;
                }
            }

            // The lowest cost wins, and on equal cost the hit found earlier in the buffer stays.
            if (!found || cost < bestCost)
            {
                bestCost = cost;
                best = hit;
                found = true;
            }
        }

        return found;
    }

    /// <summary>
    /// Filters hits. The normal Y must be at least 0.4 (about 66 degrees of slope), relaxed to 0.15
    /// (about 81 degrees) for terrain within 0.5 of the feet. Wall-like colliders need at least
    /// 0.72. Ice may lie up to 2.75 above the feet. Other hits more than 0.28 above the feet pass
    /// only when the feet are sunk into the terrain the hit lies on.
    /// </summary>
    private static bool IsAcceptableGroundHit(in RaycastHit hit, float feetY)
    {
        if (hit.collider == null)
        {
            return false;
        }

        float minNormal = 0.4f;
        if (IsTerrainCollider(hit.collider) && hit.point.y >= feetY - 0.5f && hit.point.y <= feetY + 0.5f)
        {
            minNormal = 0.15f;
        }

        if (hit.normal.y < minNormal)
        {
            return false;
        }

        if (IsWallLikeObstacle(hit.collider) && hit.normal.y < 0.72f)
        {
            return false;
        }

        if (IsIceRideSurface(hit.collider))
        {
            return hit.point.y <= feetY + 2.75f;
        }

        if (hit.point.y > feetY + 0.28f)
        {
            // A terrain hit above the feet is allowed only if the feet are more than 0.05 below
            // the terrain height there and the hit is within 0.75 of that height.
            if (IsTerrainCollider(hit.collider) && TryGetTerrainHeightPublic(hit.point, out float terrainAtPoint)
                && feetY < terrainAtPoint - 0.05f && Mathf.Abs(hit.point.y - terrainAtPoint) <= 0.75f)
            {
                return true;
            }

            return false;
        }

        return true;
    }


    internal static bool IsIceRideSurface(Collider? collider)
    {
        if (collider == null)
        {
            return false;
        }

        Transform t = collider.transform;
        // Checks the collider's own transform and at most five parents; the loop stops early at
        // the scene root.
        for (int depth = 0; depth < 6 && t != null; depth++, t = t.parent)
        {
            string name = t.name;
            if (string.IsNullOrEmpty(name))
            {
                continue;
            }

            // Lowered once with the invariant culture, so the ordinal checks below behave the same
            // in every locale.
            string lowerName = name.ToLowerInvariant();
            // At each level, effect-like names end the search with false before any ice name is
            // tested, so the nearest matching level decides.
            if (lowerName.Contains("projectile", System.StringComparison.Ordinal)
                || lowerName.Contains("vfx_", System.StringComparison.Ordinal)
                || lowerName.Contains("fx_", System.StringComparison.Ordinal))
            {
                return false;
            }

            // A name equal to "ice", starting with "ice(", or containing one of these tokens
            // matches at once.
            if (lowerName.Contains("ice1", System.StringComparison.Ordinal)
                || lowerName.Contains("ice2", System.StringComparison.Ordinal)
                || lowerName.Contains("iceblocker", System.StringComparison.Ordinal)
                || lowerName.Contains("ice_rock", System.StringComparison.Ordinal)
                || lowerName == "ice"
                || lowerName.StartsWith("ice(", System.StringComparison.Ordinal))
            {
                return true;
            }

            // Any other name containing "ice" matches unless it also contains one of the weapon
            // words.
            if (lowerName.Contains("ice", System.StringComparison.Ordinal)
                && !lowerName.Contains("staff", System.StringComparison.Ordinal)
                && !lowerName.Contains("arrow", System.StringComparison.Ordinal)
                && !lowerName.Contains("bolt", System.StringComparison.Ordinal)
                && !lowerName.Contains("claw", System.StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Tests the terrain layer first, skipping that test if the layer name is unknown, then tests
    /// the name for "Terrain" or "Heightmap", ignoring case.
    /// </summary>
    internal static bool IsTerrainCollider(Collider? collider)
    {
        if (collider == null)
        {
            return false;
        }

        int terrainLayer = LayerMask.NameToLayer("terrain");
        if (terrainLayer >= 0 && collider.gameObject.layer == terrainLayer)
        {
            return true;
        }

        string name = collider.gameObject.name;
        return !string.IsNullOrEmpty(name)
            && (name.IndexOf("Terrain", System.StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Heightmap", System.StringComparison.OrdinalIgnoreCase) >= 0);
    }

    /// <summary>
    /// A null player gives false and a default sample; every call computes the ground again.
    /// </summary>
    internal static bool TryGetSledGround(Player? player, out GroundSample ground, float contactThreshold = SledGroundContactMax)
    {
        ground = default;
        if (player == null)
        {
            return false;
        }

        return TryGetSledGroundUncached(player, out ground, contactThreshold);
    }

    /// <summary>
    /// Decides in this order: keep riding on water if the water helper already has water ground,
    /// start skimming if the speed allows and the feet are near the water, otherwise probe land. A
    /// water result gives way to land when terrain under the feet rises above the emergent land
    /// level, or to solid shore within contact. A land result may still be swapped for water near
    /// liquid, and it finally needs the feet within contactThreshold and no separating velocity.
    /// </summary>
    private static bool TryGetSledGroundUncached(Player player, out GroundSample ground, float contactThreshold)
    {
        ground = default;
        Rigidbody? body = GetBody(player);
        ShieldSledController? sled = ShieldSledController.Instance;
        Vector3 moveVelocity = Vector3.zero;
        float speed = 0f;
        // Uses the sled's speed and simulated velocity while riding; otherwise the rigidbody
        // velocity and its horizontal speed.
        if (sled is { IsSledding: true })
        {
            moveVelocity = sled.SimulatedVelocity;
            speed = sled.CurrentSpeed;
        }
        else if (body != null)
        {
            moveVelocity = body.linearVelocity;
            speed = HorizontalSpeed(moveVelocity);
        }

        // Only an active ride can keep existing water ground.
        if (sled is { IsSledding: true } && WaterSledHelper.TryGetWaterSledGround(player, speed, out ground))
        {
            float emergentLand = WaterSledHelper.GetEmergentLandYFromRidePlane(player, ground.WaterSurfaceY);
            // Terrain above the emergent level, with the feet no more than 0.35 below it, means
            // the rider has reached land. Skim is cleared, and control falls through to the land
            // checks below.
            if (TryGetTerrainHeightPublic(GetFeetPosition(player), out float terrainH) && terrainH > emergentLand
                && GetFeetPosition(player).y >= terrainH - 0.35f)
            {
                WaterSledHelper.ClearSkimForLandTransition();
            }
            else
            {
                // Otherwise water remains the ground unless solid shore within contact replaces
                // it; both cases return true.
                if (TryTakeShoreSolidInsteadOfWater(player, ground.WaterSurfaceY, contactThreshold, out GroundSample shoreLand))
                {
                    ground = shoreLand;
                }

                return true;
            }
        }

        bool allowStartupWater = sled is { IsSledding: true };
        // Starting on water needs an active ride, no land handoff in progress, and enough speed
        // for CanWaterSled.
        if (allowStartupWater && !WaterSledHelper.IsInLandHandoff
            && WaterSledHelper.CanWaterSled(Mathf.Max(speed, HorizontalSpeed(moveVelocity)))
            && WaterSledHelper.TryBuildWaterGround(player, out ground))
        {
            float waterDelta = GetFeetPosition(player).y - ground.WaterSurfaceY;
            // The feet must lie from 2.35 below to 1.35 above the water surface for the water
            // sample to be used.
            if (waterDelta <= 1.35f && waterDelta >= -2.35f)
            {
                float emergentLand = WaterSledHelper.GetEmergentLandYFromRidePlane(player, ground.WaterSurfaceY);
                if (TryGetTerrainHeightPublic(GetFeetPosition(player), out float terrainH) && terrainH > emergentLand
                    && GetFeetPosition(player).y >= terrainH - 0.35f)
                {
                    WaterSledHelper.ClearSkimForLandTransition();
                }
                else
                {
                    if (TryTakeShoreSolidInsteadOfWater(player, ground.WaterSurfaceY, contactThreshold, out GroundSample shoreLand))
                    {
                        ground = shoreLand;
                    }

                    return true;
                }
            }
        }

        // The land probe reaches 1.5 past the feet.
        if (TryProbeGroundBelow(player, 1.5f, out ground))
        {
            if (ShieldSledController.Instance is { IsSledding: true }
                && !WaterSledHelper.IsInLandHandoff
                && WaterSledHelper.IsLiquidNearPlayer(player)
                && (WaterSledHelper.CanWaterSled(Mathf.Max(speed, HorizontalSpeed(moveVelocity)))
                    || WaterSledHelper.IsSkimCommitted)
                && WaterSledHelper.TryBuildWaterGround(player, out GroundSample shoreWaterContact))
            {
                float feetAboveLand = GetFeetHeightAboveGround(player, ground);
                float emergentLand = WaterSledHelper.GetEmergentLandYFromRidePlane(
                    player, shoreWaterContact.WaterSurfaceY);
                // A submerged shore is non-ice land at or below the emergent level. A lift to
                // solid floor is land above that level, or ice.
                bool submergedShore = !ground.IsWaterSurface
                    && ground.Point.y <= emergentLand
                    && !IsIceRideSurface(ground.Collider);
                bool liftedToSolidFloor = !ground.IsWaterSurface
                    && (ground.Point.y > emergentLand || IsIceRideSurface(ground.Collider));
                // Water contact replaces land when the feet are more than 0.2 above it or the land
                // is a submerged shore. It never does so on a lift to solid floor, or when the
                // feet are planted on terrain above the emergent level.
                if ((feetAboveLand > 0.2f || submergedShore) && !liftedToSolidFloor)
                {
                    bool plantedOnLand = IsPlantedOnHeightmap(player)
                        && TryGetTerrainHeightPublic(GetFeetPosition(player), out float plantedTerrainY)
                        && plantedTerrainY > emergentLand;
                    // Land grounded on the heightmap stays land; water is only for skimming,
                    // not for transitions back to dry shore.
                    if (!plantedOnLand)
                    {
                        ground = shoreWaterContact;
                        return true;
                    }
                }
            }

            // Contact means the feet are within contactThreshold of the surface. Outside a ride,
            // and during startup grace, no velocity check follows.
            if (GetFeetHeightAboveGround(player, ground) <= contactThreshold)
            {
                // Do not treat this frame as grounded if probe seed velocity is still separating from that surface.
                if (sled is not { IsSledding: true } || sled.IsInStartupGrace
                    || !IsSeparatingFromGround(moveVelocity, in ground, SledAirborneSeparation))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Tries the character's recorded ground while on ground, then a 0.28 sphere cast from 0.35
    /// above the feet reaching 2.5, then one from 0.5 above the root reaching 3.5.
    /// </summary>
    internal static bool TrySampleGround(Player? player, out GroundSample sample)
    {
        sample = default;
        if (player == null)
        {
            return false;
        }

        if (player.IsOnGround() && player.m_lastGroundNormal.sqrMagnitude > 0.01f)
        {
            sample.Point = player.m_lastGroundPoint;
            sample.Normal = player.m_lastGroundNormal;
            sample.Collider = player.m_lastGroundCollider;
            sample.SlopeAngle = Vector3.Angle(sample.Normal, Vector3.up);
            sample.SlopeDown = Vector3.ProjectOnPlane(Vector3.down, sample.Normal);
            if (sample.SlopeDown.sqrMagnitude > 0.0001f)
            {
                sample.SlopeDown.Normalize();
            }

            sample.Downhill = Flatten(sample.SlopeDown);
            if (sample.Downhill.sqrMagnitude > 0.0001f)
            {
                sample.Downhill.Normalize();
            }

            sample.Biome = ResolveBiome(sample.Point);
            return true;
        }

        Vector3 feet = GetFeetPosition(player);
        Vector3 nearFeet = feet + Vector3.up * 0.35f;
        int mask = GetGroundLayerMask();
        // No trigger option is passed here, so Unity's global query setting decides whether
        // trigger colliders are hit.
        if (Physics.SphereCast(nearFeet, 0.28f, Vector3.down, out RaycastHit hit, 2.5f, mask))
        {
            sample.Point = hit.point;
            sample.Normal = hit.normal;
            sample.Collider = hit.collider;
            sample.SlopeAngle = Vector3.Angle(hit.normal, Vector3.up);
            sample.SlopeDown = Vector3.ProjectOnPlane(Vector3.down, hit.normal);
            if (sample.SlopeDown.sqrMagnitude > 0.0001f)
            {
                sample.SlopeDown.Normalize();
            }

            sample.Downhill = Flatten(sample.SlopeDown);
            if (sample.Downhill.sqrMagnitude > 0.0001f)
            {
                sample.Downhill.Normalize();
            }

            sample.Biome = ResolveBiome(hit.point);
            return true;
        }

        Vector3 fallbackNear = player.transform.position + Vector3.up * 0.5f;
        if (Physics.SphereCast(fallbackNear, 0.28f, Vector3.down, out hit, 3.5f, mask))
        {
            sample.Point = hit.point;
            sample.Normal = hit.normal;
            sample.Collider = hit.collider;
            sample.SlopeAngle = Vector3.Angle(hit.normal, Vector3.up);
            sample.SlopeDown = Vector3.ProjectOnPlane(Vector3.down, hit.normal);
            if (sample.SlopeDown.sqrMagnitude > 0.0001f)
            {
                sample.SlopeDown.Normalize();
            }

            sample.Downhill = Flatten(sample.SlopeDown);
            if (sample.Downhill.sqrMagnitude > 0.0001f)
            {
                sample.Downhill.Normalize();
            }

            sample.Biome = ResolveBiome(hit.point);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Works like TrySampleGround without the recorded-ground shortcut, and with longer casts of 3
    /// and 4.
    /// </summary>
    internal static bool TryRaycastGround(Player? player, out GroundSample sample)
    {
        sample = default;
        if (player == null)
        {
            return false;
        }

        Vector3 feet = GetFeetPosition(player);
        Vector3 nearFeet = feet + Vector3.up * 0.35f;
        int mask = GetGroundLayerMask();
        if (Physics.SphereCast(nearFeet, 0.28f, Vector3.down, out RaycastHit hit, 3f, mask))
        {
            sample.Point = hit.point;
            sample.Normal = hit.normal;
            sample.Collider = hit.collider;
            sample.SlopeAngle = Vector3.Angle(hit.normal, Vector3.up);
            sample.SlopeDown = Vector3.ProjectOnPlane(Vector3.down, hit.normal);
            if (sample.SlopeDown.sqrMagnitude > 0.0001f)
            {
                sample.SlopeDown.Normalize();
            }

            sample.Downhill = Flatten(sample.SlopeDown);
            if (sample.Downhill.sqrMagnitude > 0.0001f)
            {
                sample.Downhill.Normalize();
            }

            sample.Biome = ResolveBiome(hit.point);
            return true;
        }

        Vector3 fallbackNear = player.transform.position + Vector3.up * 0.5f;
        if (Physics.SphereCast(fallbackNear, 0.28f, Vector3.down, out hit, 4f, mask))
        {
            sample.Point = hit.point;
            sample.Normal = hit.normal;
            sample.Collider = hit.collider;
            sample.SlopeAngle = Vector3.Angle(hit.normal, Vector3.up);
            sample.SlopeDown = Vector3.ProjectOnPlane(Vector3.down, hit.normal);
            if (sample.SlopeDown.sqrMagnitude > 0.0001f)
            {
                sample.SlopeDown.Normalize();
            }

            sample.Downhill = Flatten(sample.SlopeDown);
            if (sample.Downhill.sqrMagnitude > 0.0001f)
            {
                sample.Downhill.Normalize();
            }

            sample.Biome = ResolveBiome(hit.point);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns Meadows when no WorldGenerator exists; otherwise the biome is read from the XZ
    /// position only.
    /// </summary>
    internal static Heightmap.Biome ResolveBiome(Vector3 worldPos)
    {
        if (WorldGenerator.instance == null)
        {
            return Heightmap.Biome.Meadows;
        }

        return WorldGenerator.instance.GetBiome(worldPos.x, worldPos.z, 0.02f, false);
    }

    /// <summary>
    /// Mountain and DeepNorth average their own value with SnowFriction, and Plains and any
    /// unlisted biome use GrassFriction. Example: MountainFriction 0.2 and SnowFriction 0.1 give
    /// 0.15.
    /// </summary>
    internal static float GetBiomeFriction(Heightmap.Biome biome)
    {
        return biome switch
        {
            Heightmap.Biome.Meadows => ConfigManager.MeadowsFriction.Value,
            Heightmap.Biome.BlackForest => ConfigManager.BlackForestFriction.Value,
            Heightmap.Biome.Swamp => ConfigManager.SwampFriction.Value,
            Heightmap.Biome.Mountain => BlendSnowFriction(ConfigManager.MountainFriction.Value),
            Heightmap.Biome.Plains => ConfigManager.GrassFriction.Value,
            Heightmap.Biome.AshLands => ConfigManager.AshlandsFriction.Value,
            Heightmap.Biome.DeepNorth => BlendSnowFriction(ConfigManager.DeepNorthFriction.Value),
            Heightmap.Biome.Mistlands => ConfigManager.MistlandsFriction.Value,
            Heightmap.Biome.Ocean => ConfigManager.OceanFriction.Value,
            _ => ConfigManager.GrassFriction.Value
        };
    }

    /// <summary>
    /// Ice replaces biome friction on land only; water samples always use biome friction. A missing
    /// IceFriction entry gives 0.38.
    /// </summary>
    internal static float GetRideFriction(in GroundSample ground)
    {
        if (!ground.IsWaterSurface && IsIceRideSurface(ground.Collider))
        {
            return ConfigManager.IceFriction?.Value ?? 0.38f;
        }

        return GetBiomeFriction(ground.Biome);
    }

    /// <summary>
    /// Off ice the scale is 1, leaving steering unchanged; on ice a missing config entry gives
    /// 0.58.
    /// </summary>
    internal static float GetIceSteeringScale(Collider? collider)
    {
        if (IsIceRideSurface(collider))
        {
            return ConfigManager.IceSteeringScale?.Value ?? 0.58f;
        }

        return 1f;
    }

    /// <summary>
    /// Plain average: (biome + snow) / 2.
    /// </summary>
    private static float BlendSnowFriction(float biomeFriction)
    {
        return (biomeFriction + ConfigManager.SnowFriction.Value) * 0.5f;
    }

    internal static bool IsSnowBiome(Heightmap.Biome biome)
    {
        return biome == Heightmap.Biome.Mountain || biome == Heightmap.Biome.DeepNorth;
    }

    /// <summary>Runtime-applied ramp/track friction — only non-wall surfaces qualify.</summary>
    internal static bool TryGetShieldSurfFriction(Collider? collider, out float friction)
    {
        // friction is set to the configured value even when the method returns false, so callers
        // must check the return value before using it.
        friction = ConfigManager.ShieldSurfFriction.Value;
        if (!ConfigManager.EnableShieldSurf.Value || collider == null)
        {
            return false;
        }

        if (IsBuiltSledSurface(collider))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Walls never qualify. After that, any one of these is enough: the "piece" layer, a WearNTear
    /// whose material type name contains "wood", a Piece whose names look like wooden ramps, or a
    /// collider name that does.
    /// </summary>
    internal static bool IsBuiltSledSurface(Collider? collider)
    {
        if (collider == null)
        {
            return false;
        }

        if (IsWallLikeObstacle(collider))
        {
            return false;
        }

        int pieceLayer = LayerMask.NameToLayer("piece");
        if (pieceLayer >= 0 && collider.gameObject.layer == pieceLayer)
        {
            return true;
        }

        WearNTear? wnt = collider.GetComponentInParent<WearNTear>();
        if (wnt != null && wnt.m_materialType.ToString().IndexOf("wood", System.StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return true;
        }

        Piece? piece = collider.GetComponentInParent<Piece>();
        if (piece != null)
        {
            string pieceName = piece.m_name ?? string.Empty;
            string pieceGoName = piece.gameObject != null ? piece.gameObject.name : string.Empty;
            if (NameLooksLikeWoodRamp(pieceName) || NameLooksLikeWoodRamp(pieceGoName))
            {
                return true;
            }
        }

        return NameLooksLikeWoodRamp(collider.gameObject.name);
    }

    private static bool NameLooksLikeWoodRamp(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return false;
        }

        // Wall words veto first, so a name containing both "wood" and "wall" is not a ramp.
        if (NameLooksLikeWall(name))
        {
            return false;
        }

        return name.IndexOf("wood", System.StringComparison.OrdinalIgnoreCase) >= 0
               || name.IndexOf("ramp", System.StringComparison.OrdinalIgnoreCase) >= 0
               || name.IndexOf("floor", System.StringComparison.OrdinalIgnoreCase) >= 0
               || name.IndexOf("stair", System.StringComparison.OrdinalIgnoreCase) >= 0
               || name.IndexOf("bridge", System.StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>Raise onto built floors found just above the feet.</summary>
    internal static bool TryFindBuiltFloorAboveFeet(Player? player, float maxLift, out GroundSample floor)
    {
        floor = default;
        if (player == null || maxLift < 0.05f)
        {
            return false;
        }

        Vector3 feetNow = GetFeetPosition(player);
        int mask = GetGroundLayerMask();
        // Casts a sphere of radius 0.12 upward from just above the feet, at most maxLift, to find
        // an overhead built surface.
        if (!Physics.SphereCast(
                feetNow + Vector3.up * 0.02f,
                0.12f,
                Vector3.up,
                out RaycastHit upHit,
                maxLift,
                mask,
                QueryTriggerInteraction.Ignore))
        {
            return false;
        }

        if (upHit.collider == null
            || !IsBuiltSledSurface(upHit.collider)
            || IsRoofLikeObstacle(upHit.collider)
            || IsWallLikeObstacle(upHit.collider))
        {
            return false;
        }

        // The top is the higher of the hit point and the collider's bounds top, so a cast that
        // strikes the underside still measures to the upper face. Example: feet at 10, hit at 10.3
        // and bounds top at 10.5 give a ray starting at 10.85 that runs 1.35, down to 9.5.
        float ceilY = Mathf.Max(upHit.point.y, upHit.collider.bounds.max.y);
        Vector3 downFromCeil = new(feetNow.x, ceilY + 0.35f, feetNow.z);
        if (!Physics.Raycast(
                downFromCeil,
                Vector3.down,
                out RaycastHit floorHit,
                ceilY + 0.35f - feetNow.y + 0.5f,
                mask,
                QueryTriggerInteraction.Ignore))
        {
            // If the downward ray hits nothing, the bounds top becomes the floor when it lies
            // above the feet and within maxLift.
            if (ceilY - feetNow.y <= maxLift && ceilY > feetNow.y + 0.02f)
            {
                PopulateGroundSample(ref floor, new Vector3(feetNow.x, ceilY, feetNow.z), Vector3.up, upHit.collider);
                return true;
            }

            return false;
        }

        // The floor must be a built surface or the same collider that the upward cast found.
        if (floorHit.collider == null || (!IsBuiltSledSurface(floorHit.collider) && floorHit.collider != upHit.collider))
        {
            return false;
        }

        if (IsRoofLikeObstacle(floorHit.collider))
        {
            return false;
        }

        // Steep side faces are walls, not floors to ride.
        Vector3 floorNormal = floorHit.normal.y >= 0.35f ? floorHit.normal : Vector3.up;
        // The floor must lie above the feet by more than 0.02 and by at most maxLift.
        if (floorHit.point.y - feetNow.y > maxLift || floorHit.point.y <= feetNow.y + 0.02f)
        {
            return false;
        }

        // Rejects floors more than 0.35 above an assumed head height of root + 1.6.
        float playerHeadY = player.transform.position.y + 1.6f;
        if (floorHit.point.y > playerHeadY + 0.35f)
        {
            return false;
        }

        PopulateGroundSample(ref floor, floorHit.point, floorNormal, floorHit.collider);
        return true;
    }



    internal static bool TryProbeSolidLandNearFeet(Player? player, float waterSurfaceY, out GroundSample land)
    {
        land = default;
        if (player == null)
        {
            return false;
        }

        // Probes up to 3 below, and water samples never count as land.
        if (!TryProbeGroundBelow(player, 3f, out GroundSample solid) || solid.IsWaterSurface)
        {
            return false;
        }

        bool iceLand = IsIceRideSurface(solid.Collider);
        // Non-ice land deeper than WadeDepth below the water surface is rejected; ice is exempt.
        if (!iceLand && solid.Point.y < waterSurfaceY - WaterSledHelper.WadeDepth)
        {
            return false;
        }

        // Reject land that sits well above the feet.
        float feetY = GetFeetPosition(player).y;
        // The land may sit at most 0.45 above the feet, or 2.75 for ice.
        if (solid.Point.y > feetY + (iceLand ? 2.75f : SledAirborneSeparation))
        {
            return false;
        }

        land = solid;
        return true;
    }

    /// <summary>
    /// Uses the decision water surface when the water helper has one; otherwise the emergent land
    /// level plus 0.25.
    /// </summary>
    private static float ResolveShoreDecisionLiquid(Player? player, float ridePlaneY)
    {
        if (WaterSledHelper.TryGetDecisionWaterSurface(player, out float liquidY))
        {
            return liquidY;
        }

        float emergent = WaterSledHelper.GetEmergentLandYFromRidePlane(player, ridePlaneY);
        return emergent + 0.25f;
    }

    /// <summary>
    /// Shore land replaces water only when it is found, lies within contactThreshold of the feet,
    /// and is not a barely emergent non-ice shore while the player is in water. Taking non-ice land
    /// also clears skim state.
    /// </summary>
    private static bool TryTakeShoreSolidInsteadOfWater(Player player, float ridePlaneY, float contactThreshold, out GroundSample land)
    {
        land = default;
        float liquidY = ResolveShoreDecisionLiquid(player, ridePlaneY);
        if (!TryProbeSolidLandNearFeet(player, liquidY, out land))
        {
            return false;
        }

        if (GetFeetHeightAboveGround(player, land) > contactThreshold)
        {
            land = default;
            return false;
        }

        // Emergent shore every frame while in liquid blocks land handoff and loops land <-> water.
        if (player.InWater() && !IsIceRideSurface(land.Collider) && land.Point.y <= liquidY + 0.05f)
        {
            land = default;
            return false;
        }

        if (!IsIceRideSurface(land.Collider))
        {
            WaterSledHelper.ClearSkimForLandTransition();
        }

        return true;
    }

    internal static bool IsPlantedOnHeightmap(Player? player)
    {
        if (player == null)
        {
            return false;
        }

        Vector3 feet = GetFeetPosition(player);
        if (!TryGetTerrainHeightPublic(feet, out float terrain))
        {
            return false;
        }

        float feetAboveTerrain = feet.y - terrain;
        // True when the feet are from 0.08 below to SledGroundContactMax above the terrain height.
        return feetAboveTerrain >= -0.08f && feetAboveTerrain <= SledGroundContactMax;
    }

    /// <summary>
    /// Only AshLands changes wear; all other biomes give 1.
    /// </summary>
    internal static float GetDurabilityWearBiomeMultiplier(Heightmap.Biome biome)
    {
        if (biome == Heightmap.Biome.AshLands)
        {
            return ConfigManager.AshlandsDurabilityWearMultiplier.Value;
        }

        return 1f;
    }

    internal static void ParseCustomShieldSpeeds(string raw, Dictionary<string, float> target)
    {
        // Blank input leaves target untouched, and existing entries are never removed.
        if (string.IsNullOrWhiteSpace(raw))
        {
            return;
        }

        // The format is comma-separated "name:speed" pairs. Malformed pairs and unparsable numbers
        // are skipped, and later duplicates overwrite earlier ones. Decimals are read with a point
        // in every culture, as a comma separates the pairs.
        foreach (string segment in raw.Split([','], System.StringSplitOptions.RemoveEmptyEntries))
        {
            string[] parts = segment.Split(':');
            if (parts.Length != 2)
            {
                continue;
            }

            // Keys are trimmed but keep their case, so matching depends on the comparer target was
            // created with. Example: " a : 1.5 , b:x " sets a to 1.5 and skips b.
            string key = parts[0].Trim();
            if (float.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float speed))
            {
                target[key] = speed;
            }
        }
    }
}
