/*
 * Harmony hooks on game character, equipment and network methods, so that the state held by
 * ShieldSledController can stand in for the game's own jumping, blocking, equipping, motion,
 * ground contact, water and under-world handling. Apply registers all patches through three lookup
 * helpers that log a missing target instead of throwing. Most prefixes first check for the local
 * player and return true to let the original run for anyone else; returning false skips the
 * original. The damage hooks apply to every character, and the visual and destroy hooks also serve
 * remote players through MultiplayerSync.
 */
using HarmonyLib;
using System;
using System.Linq;
using UnityEngine;

namespace ShieldSledding
{
    internal static class SledPatches
    {
        /// <summary>
        /// Raised only inside PatchMethod, and only after the Character.UpdateMotion(float) lookup
        /// succeeded; it stays false if that lookup returned null.
        /// </summary>
        internal static bool UpdateMotionPatched;

        /// <summary>
        /// Patch methods are named with nameof so they resolve to the private static methods below.
        /// UpdateMotion and UnderWorldCheck are looked up with a float parameter to pick that
        /// overload. Damage uses a declared-only lookup with HitData, so only Character's own
        /// declaration is hooked. RPC_Damage is given as a string and every declared overload with
        /// that name is hooked.
        /// </summary>
        internal static void Apply(Harmony harmony)
        {
            PatchMethod(harmony, typeof(Character), nameof(Character.Jump), nameof(CharacterJumpPrefix), nameof(CharacterJumpPostfix));
            PatchMethod(harmony, typeof(Player), nameof(Player.SetControls), nameof(PlayerSetControlsPrefix));
            PatchMethod(harmony, typeof(Humanoid), nameof(Humanoid.UpdateBlock), nameof(HumanoidUpdateBlockPrefix));
            PatchMethod(harmony, typeof(Humanoid), nameof(Humanoid.EquipItem), nameof(HumanoidEquipItemPrefix));
            PatchMethod(harmony, typeof(Humanoid), nameof(Humanoid.UnequipItem), nameof(HumanoidUnequipItemPrefix));
            PatchMethod(harmony, typeof(Character), nameof(Character.UpdateMotion), nameof(CharacterUpdateMotionPrefix), null, new[] { typeof(float) });
            PatchDeclaredMethod(harmony, typeof(Character), nameof(Character.Damage), nameof(CharacterDamagePrefix), null, new[] { typeof(HitData) });
            PatchAllDeclaredMethods(harmony, typeof(Character), "RPC_Damage", nameof(CharacterRpcDamagePrefix));
            PatchMethod(harmony, typeof(Character), nameof(Character.UpdateGroundContact), nameof(CharacterUpdateGroundContactPrefix), nameof(CharacterUpdateGroundContactPostfix));
            PatchMethod(harmony, typeof(Character), nameof(Character.UpdateWater), nameof(CharacterUpdateWaterPrefix));
            PatchMethod(harmony, typeof(Character), nameof(Character.UnderWorldCheck), nameof(CharacterUnderWorldCheckPrefix), null, new[] { typeof(float) });
            PatchMethod(harmony, typeof(VisEquipment), nameof(VisEquipment.UpdateEquipmentVisuals), nameof(VisEquipmentUpdateEquipmentVisualsPrefix), nameof(VisEquipmentUpdateEquipmentVisualsPostfix));
            PatchMethod(harmony, typeof(ZNetView), nameof(ZNetView.OnDestroy), nameof(ZNetViewOnDestroyPrefix));
        }

        /// <summary>
        /// AccessTools.Method also searches base types, and with argTypes null it matches by name
        /// alone. A failed lookup logs an error and returns, so the remaining patches in Apply are
        /// still applied.
        /// </summary>
        private static void PatchMethod(Harmony harmony, Type type, string methodName, string prefix = null, string postfix = null, Type[] argTypes = null)
        {
            var method = argTypes == null
                ? AccessTools.Method(type, methodName)
                : AccessTools.Method(type, methodName, argTypes);
            if (method == null)
            {
                Plugin.Log.LogError($"Shield Sledding: could not patch {type.Name}.{methodName}");
                return;
            }

            if (type == typeof(Character) && methodName == nameof(Character.UpdateMotion))
            {
                UpdateMotionPatched = true;
            }

            harmony.Patch(
                method,
                prefix: prefix != null ? new HarmonyMethod(typeof(SledPatches), prefix) : null,
                postfix: postfix != null ? new HarmonyMethod(typeof(SledPatches), postfix) : null);
            if (Plugin.DebugLogEnabled)
            {
                Plugin.Log.LogInfo($"Shield Sledding: patched {type.Name}.{methodName}");
            }
        }

        /// <summary>
        /// Same as PatchMethod except that DeclaredMethod ignores inherited members, and it never
        /// sets UpdateMotionPatched.
        /// </summary>
        private static void PatchDeclaredMethod(Harmony harmony, Type type, string methodName, string prefix = null, string postfix = null, Type[] argTypes = null)
        {
            var method = argTypes == null
                ? AccessTools.DeclaredMethod(type, methodName)
                : AccessTools.DeclaredMethod(type, methodName, argTypes);
            if (method == null)
            {
                Plugin.Log.LogError($"Shield Sledding: could not patch declared {type.Name}.{methodName}");
                return;
            }

            harmony.Patch(
                method,
                prefix: prefix != null ? new HarmonyMethod(typeof(SledPatches), prefix) : null,
                postfix: postfix != null ? new HarmonyMethod(typeof(SledPatches), postfix) : null);
            if (Plugin.DebugLogEnabled)
            {
                Plugin.Log.LogInfo($"Shield Sledding: patched declared {type.Name}.{methodName}");
            }
        }

        /// <summary>
        /// Hooks every method with this name declared on the type itself, all with the same prefix
        /// and no postfix. Two matching overloads give patched == 2. Zero matches is treated as
        /// optional and only produces a debug message, not an error.
        /// </summary>
        private static void PatchAllDeclaredMethods(Harmony harmony, Type type, string methodName, string prefix = null)
        {
            int patched = 0;
            foreach (var method in AccessTools.GetDeclaredMethods(type))
            {
                if (method.Name != methodName)
                {
                    continue;
                }

                harmony.Patch(method, prefix: prefix != null ? new HarmonyMethod(typeof(SledPatches), prefix) : null);
                if (Plugin.DebugLogEnabled)
                {
                    var args = method.GetParameters();
                    // Builds a readable signature for the log; a method taking (long, HitData)
                    // logs as "Int64, HitData", and a method with no parameters logs "()".
                    string sig = args.Length == 0
                        ? string.Empty
                        : string.Join(", ", Array.ConvertAll(args, p => p.ParameterType.Name));
                    Plugin.Log.LogInfo($"Shield Sledding: patched declared {type.Name}.{methodName}({sig})");
                }

                patched++;
            }

            if (patched == 0)
            {
                if (Plugin.DebugLogEnabled)
                {
                    Plugin.Log.LogInfo($"Shield Sledding: skipped optional patch {type.Name}.{methodName} (no matching methods).");
                }
            }
        }

        /// <summary>
        /// Skips Jump only for the local player while sledding; the property pattern is false when
        /// Instance is null, so the jump proceeds if no controller exists.
        /// </summary>
        private static bool CharacterJumpPrefix(Character __instance)
        {
            if (__instance is not Player player || !Utility.IsLocalPlayer(player))
            {
                return true;
            }

            return ShieldSledController.Instance is not { IsSledding: true };
        }

        /// <summary>
        /// Harmony runs postfixes even when the prefix skipped the original, so NotifyJump is also
        /// reached for a jump that was suppressed while sledding.
        /// </summary>
        private static void CharacterJumpPostfix(Character __instance)
        {
            if (__instance is Player player && Utility.IsLocalPlayer(player))
            {
                ShieldSledController.Instance?.NotifyJump();
            }
        }

        /// <summary>
        /// The ref parameters let the prefix rewrite the inputs before SetControls reads them, and
        /// ___m_moveDir is Harmony's injection of the private m_moveDir field. This prefix never
        /// returns false, so the original always runs with the altered values.
        /// </summary>
        private static void PlayerSetControlsPrefix(
            Player __instance,
            ref Vector3 movedir,
            ref bool attack,
            ref bool attackHold,
            ref bool secondaryAttack,
            ref bool secondaryAttackHold,
            ref bool block,
            ref bool blockHold,
            ref bool jump,
            ref bool crouch,
            ref bool run,
            ref bool autoRun,
            ref bool dodge,
            ref Vector3 ___m_moveDir)
        {
            if (!Utility.IsLocalPlayer(__instance))
            {
                return;
            }

            var controller = ShieldSledController.Instance;
            // The jump press is reported before TryOverrideControls runs, so the controller sees
            // the jump value as the player gave it.
            if (controller is not null && jump && !controller.IsSledding)
            {
                controller.NotifyJumpIntentFromInput();
            }

            // TryOverrideControls may change movedir, block, jump and run through ref; when it
            // returns false, every other input reaches the original unchanged.
            if (controller is null || !controller.TryOverrideControls(__instance, ref movedir, ref block, ref jump, ref run))
            {
                return;
            }

            // When overriding, both move vectors are zeroed and attacks, dodge, crouch, auto-run
            // and blockHold are cleared; block, jump and run keep whatever TryOverrideControls
            // set. Because movedir is zeroed afterwards, any value the controller wrote to it does
            // not reach the original.
            ___m_moveDir = Vector3.zero;
            movedir = Vector3.zero;
            attack = false;
            attackHold = false;
            secondaryAttack = false;
            secondaryAttackHold = false;
            blockHold = false;
            dodge = false;
            autoRun = false;
            crouch = false;
        }

        /// <summary>
        /// Suppresses the game's block update only for the local player while sledding.
        /// </summary>
        private static bool HumanoidUpdateBlockPrefix(Humanoid __instance)
        {
            if (__instance is not Player player || !Utility.IsLocalPlayer(player))
            {
                return true;
            }

            return ShieldSledController.Instance is not { IsSledding: true };
        }

        /// <summary>
        /// Equipping is refused only when the local player is sledding, a shield is locked and
        /// SledItems reports a conflict with the new item; a null controller, locked shield or item
        /// lets the equip through.
        /// </summary>
        private static bool HumanoidEquipItemPrefix(Humanoid __instance, ItemDrop.ItemData item)
        {
            if (__instance is not Player player || !Utility.IsLocalPlayer(player))
            {
                return true;
            }

            var controller = ShieldSledController.Instance;
            if (controller is null || !controller.IsSledding)
            {
                return true;
            }

            var locked = controller.LockedShield;
            if (locked is null || item is null)
            {
                return true;
            }

            if (SledItems.ConflictsWithLockedItem(locked, item))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Only unequipping the item equal to LockedShield is refused while sledding; other items
        /// can still be removed.
        /// </summary>
        private static bool HumanoidUnequipItemPrefix(Humanoid __instance, ItemDrop.ItemData item)
        {
            if (__instance is not Player player || !Utility.IsLocalPlayer(player))
            {
                return true;
            }

            var controller = ShieldSledController.Instance;
            if (controller is not { IsSledding: true })
            {
                return true;
            }

            if (item is not null && item == controller.LockedShield)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// When the controller is armed but not sledding, momentum is tracked every motion update
        /// and landing activation is tried; if activation fails the game's motion runs as usual,
        /// and if it succeeds the sledding check below runs in this same call.
        /// </summary>
        private static bool CharacterUpdateMotionPrefix(Character __instance, float dt)
        {
            if (__instance is not Player player || !Utility.IsLocalPlayer(player))
            {
                return true;
            }

            var controller = ShieldSledController.Instance;
            if (controller is null)
            {
                return true;
            }

            if (controller.IsArmed && !controller.IsSledding)
            {
                controller.TrackArmedMomentum(player);
                if (!controller.TryActivateOnLanding(player))
                {
                    return true;
                }
            }

            if (controller.IsSledding)
            {
                // ApplySledPhysics replaces the game's motion for this frame with the controller's
                // own simulation.
                controller.ApplySledPhysics(player, dt);
                var hasGround = Utility.TryGetSledGround(player, out var sledGround, Utility.SledGroundContactMax);
                if (hasGround && player.m_lastGroundNormal.sqrMagnitude > 0.01f)
                {
                    sledGround.Normal = player.m_lastGroundNormal;
                    sledGround.Point = player.m_lastGroundPoint;
                    sledGround.Collider = player.m_lastGroundCollider;
                    sledGround.SlopeAngle = Vector3.Angle(sledGround.Normal, Vector3.up);
                    sledGround.SlopeDown = Vector3.ProjectOnPlane(Vector3.down, sledGround.Normal);
                    if (sledGround.SlopeDown.sqrMagnitude > 0.0001f)
                    {
                        sledGround.SlopeDown.Normalize();
                    }
                }

                // The character's motion state is synced from SimulatedVelocity, and returning
                // false keeps the original UpdateMotion from moving the player a second time.
                SledGroundSolver.SyncCharacterMotionState(__instance, controller.SimulatedVelocity, hasGround);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Skips the game's equipment visual refresh only for the local player with an active
        /// shield sled and a shield locked at the feet; in every other case the original runs.
        /// </summary>
        private static bool VisEquipmentUpdateEquipmentVisualsPrefix(VisEquipment __instance)
        {
            var player = __instance.GetComponent<Player>();
            if (!Utility.IsLocalPlayer(player))
            {
                return true;
            }

            var controller = ShieldSledController.Instance;
            if (controller is not { IsShieldSledActive: true })
            {
                return true;
            }

            if (!ShieldSledVisual.HasLockedFeetShield(player))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// As a postfix it runs even when the prefix skipped the refresh. The local player's sled
        /// visual is updated from the controller's state, while a remote player's visual is updated
        /// only when MultiplayerSync reports that player's sled as active.
        /// </summary>
        private static void VisEquipmentUpdateEquipmentVisualsPostfix(VisEquipment __instance)
        {
            var player = __instance.GetComponent<Player>();
            if (player == null)
            {
                return;
            }

            if (Utility.IsLocalPlayer(player))
            {
                var controller = ShieldSledController.Instance;
                if (controller is { IsShieldSledActive: true })
                {
                    ShieldSledVisual.LateUpdate(player);
                }
                return;
            }

            if (MultiplayerSync.Instance is not null
                && MultiplayerSync.Instance.TryReadRemoteState(player, out var remoteActive, out _, out _)
                && remoteActive)
            {
                ShieldSledVisual.LateUpdate(player);
            }
        }

        /// <summary>
        /// While the shield sled is active with AbsorbDamageToShield on, the highest air altitude
        /// is reset to the current height on every call, so no height difference builds up, both
        /// when sledding and when merely active.
        /// </summary>
        private static bool CharacterUpdateGroundContactPrefix(Character __instance, ref float ___m_maxAirAltitude)
        {
            if (__instance is not Player player || !Utility.IsLocalPlayer(player))
            {
                return true;
            }

            var controller = ShieldSledController.Instance;
            if (controller is not { IsSledding: true })
            {
                if (controller is not null && controller.IsShieldSledActive
                    && ConfigManager.AbsorbDamageToShield.Value)
                {
                    ___m_maxAirAltitude = __instance.transform.position.y;
                }
                return true;
            }

            if (ConfigManager.AbsorbDamageToShield.Value)
            {
                ___m_maxAirAltitude = __instance.transform.position.y;
            }

            // With no sled ground found the original is still skipped, leaving the previous
            // contact fields as they were.
            if (!Utility.TryGetSledGround(player, out var sledGround, Utility.SledGroundContactMax))
            {
                return false;
            }

            // Water counts as flat ground: contact is set, the normal points straight up and no
            // collider is recorded.
            if (sledGround.IsWaterSurface)
            {
                __instance.m_groundContact = true;
                __instance.m_lastGroundPoint = sledGround.Point;
                __instance.m_lastGroundNormal = Vector3.up;
                __instance.m_lastGroundCollider = null;
                return false;
            }

            // Contact is dropped when SimulatedVelocity moves away from the ground by more than
            // SledAirborneSeparation, yet the point, normal and collider are still updated.
            bool separating = Utility.IsSeparatingFromGround(controller.SimulatedVelocity, in sledGround, Utility.SledAirborneSeparation);
            __instance.m_groundContact = !separating;
            __instance.m_lastGroundPoint = sledGround.Point;
            var previousNormal = __instance.m_lastGroundNormal;
            // Small changes in the normal are smoothed by moving 35% of the way toward the new
            // one: a 20 degree change moves the stored normal 7 degrees. Changes of 28 degrees or
            // more, or an unset previous normal, snap straight to the new normal.
            if (previousNormal.sqrMagnitude > 0.01f && Vector3.Angle(previousNormal, sledGround.Normal) < 28f)
            {
                __instance.m_lastGroundNormal = Vector3.Slerp(previousNormal, sledGround.Normal, 0.35f).normalized;
            }
            else
            {
                __instance.m_lastGroundNormal = sledGround.Normal;
            }

            __instance.m_lastGroundCollider = sledGround.Collider;
            return false;
        }

        /// <summary>
        /// Runs after ground contact has been decided, so an armed player who is not yet sledding
        /// can start sledding on the same update they touch ground.
        /// </summary>
        private static void CharacterUpdateGroundContactPostfix(Character __instance)
        {
            if (__instance is not Player player || !Utility.IsLocalPlayer(player))
            {
                return;
            }

            var controller = ShieldSledController.Instance;
            if (controller is { IsSledding: false, IsArmed: true } && __instance.m_groundContact)
            {
                controller.TrackArmedMomentum(player);
                controller.TryActivateOnLanding(player);
            }
        }

        private static bool CharacterUpdateWaterPrefix(Character __instance)
        {
            if (__instance is not Player player || !Utility.IsLocalPlayer(player))
            {
                return true;
            }

            var controller = ShieldSledController.Instance;
            if (controller is not { IsSledding: true })
            {
                return true;
            }

            // While the sled is on water at the current speed, the swim timer is set to 1 and the
            // game's water update is skipped.
            if (WaterSledHelper.IsWaterSledding(player, controller.CurrentSpeed))
            {
                player.m_swimTimer = 1f;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Skips the game's under-world check only for the local player while sledding.
        /// </summary>
        private static bool CharacterUnderWorldCheckPrefix(Character __instance)
        {
            if (__instance is not Player player || !Utility.IsLocalPlayer(player))
            {
                return true;
            }

            if (ShieldSledController.Instance is { IsSledding: true })
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Applies to every character, not only the local player; when TryAbsorb reports the hit
        /// absorbed, the original Damage never runs.
        /// </summary>
        private static bool CharacterDamagePrefix(Character __instance, HitData hit)
        {
            if (DamageAbsorption.TryAbsorb(__instance, hit))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// __args exposes the arguments of whichever RPC_Damage overload was called, so one prefix
        /// serves all of them; if no HitData is present the original runs untouched.
        /// </summary>
        private static bool CharacterRpcDamagePrefix(Character __instance, object[] __args)
        {
            var hit = FindHitData(__args);
            if (hit is null)
            {
                return true;
            }

            if (DamageAbsorption.TryAbsorb(__instance, hit))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the first argument that is a HitData, or null when args is null or none of its
        /// arguments is a HitData.
        /// </summary>
        private static HitData FindHitData(object[] args)
        {
            if (args is null)
            {
                return null;
            }

            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] is HitData hitData)
                {
                    return hitData;
                }
            }

            return null;
        }

        /// <summary>
        /// Reacts only to network views that carry a Player. Sync state, visuals and effects are
        /// cleared for every such player before the ownership check, so remote players are cleaned
        /// up too. Only the owning client ends sledding, with the Manual reason.
        /// </summary>
        private static void ZNetViewOnDestroyPrefix(ZNetView __instance)
        {
            var player = __instance.GetComponent<Player>();
            if (player == null)
            {
                return;
            }

            MultiplayerSync.Instance?.ClearRemoteState(__instance);
            ShieldSledVisual.OnPlayerDestroyed(player);
            EffectController.Instance?.CleanupForPlayer(player);

            if (!__instance.IsOwner())
            {
                return;
            }

            ShieldSledController.Instance?.EndSledding(player, SledEndReason.Manual);
        }
    }
}
