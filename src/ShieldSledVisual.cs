/*
 * Moves a player's equipped shield, or a two-handed weapon, from the hand to an attach point at
 * the feet so it reads as a sled board, and puts everything back afterwards. Per-player state is
 * kept in a dictionary keyed by the player's instance ID. Show or ShowRemote builds that state: it
 * creates the feet attach, backs up the shield's parent, child poses, layers and physics, then
 * reparents and poses the shield. Update, LateUpdate and UpdateRemotePlayers keep it in place each
 * frame through RunVisualUpdate. Hide, OnPlayerDestroyed and the orphan sweeps undo or drop it.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace ShieldSledding
{
    internal static class ShieldSledVisual
    {
        /// <summary>
        /// Name given to every feet attach object; DestroySceneOrphans also searches the scene for
        /// this name so attach points left after a reload can be destroyed.
        /// </summary>
        private const string FeetAttachName = "ShieldSledding_FeetAttach";
        /// <summary>
        /// Keyed by Player.GetInstanceID() through KeyOf. An entry exists from BeginShow until
        /// Hide, OnPlayerDestroyed or DestroyTrackedOrphans removes it.
        /// </summary>
        private static readonly Dictionary<int, VisualState> States = new Dictionary<int, VisualState>();
        /// <summary>
        /// Reusable key list shared by DestroyTrackedOrphans, Hide(null) and UpdateRemotePlayers.
        /// Each of them clears it before use, so none of them may call another of these while its
        /// own list is still needed.
        /// </summary>
        private static readonly List<int> ScratchIds = new List<int>();
        /// <summary>
        /// Last logged pose signature; LogFeetPoseOnce compares against it so an unchanged pose is
        /// only logged once in a row.
        /// </summary>
        private static string _lastLoggedFeetPoseKey;

        /// <summary>
        /// Everything needed to undo one player's sled visual. OwnerPlayer set to null marks a
        /// state that has been torn down.
        /// </summary>
        private sealed class VisualState
        {
            /// <summary>
            /// Empty child of the player transform; the shield is parented under it while sledding,
            /// and RefreshFeetShieldTransform places it at the feet.
            /// </summary>
            internal Transform FeetAttach;
            /// <summary>
            /// The object actually moved to the feet: the hand instance from VisEquipment, or the
            /// detached weapon's transform in the two-handed case.
            /// </summary>
            internal Transform ShieldTransform;
            /// <summary>
            /// Non-null only for two-handed weapons when SledWeaponVisual.TryCreate succeeds; its
            /// Dispose runs on every teardown path.
            /// </summary>
            internal SledWeaponVisual DetachedWeapon;
            /// <summary>
            /// Prefab name used to choose pose rules and to find the remote mesh;
            /// ApplyFeetShieldPose overwrites it with the resolved name each time it runs.
            /// </summary>
            internal string ActiveShieldPrefab;
            /// <summary>
            /// Parent and local position, rotation and scale of ShieldTransform before it was
            /// moved; restored only while BackupValid is true.
            /// </summary>
            internal ShieldTransformBackup ShieldBackup;
            internal Player OwnerPlayer;
            /// <summary>
            /// True between capturing ShieldBackup and restoring or dropping it;
            /// ApplyFeetShieldPose also uses it to choose the backed-up scale over the current one.
            /// </summary>
            internal bool BackupValid;
            /// <summary>
            /// Re-entry guard for RunVisualUpdate, so a nested call for the same player during an
            /// update returns at once.
            /// </summary>
            internal bool VisualUpdateInProgress;
            /// <summary>
            /// Filled by DisableShieldPhysics and emptied by RestoreShieldPhysics, together with
            /// RigidbodyBackups and PhysicsStrippedFor.
            /// </summary>
            internal readonly List<ColliderBackup> ColliderBackups = new List<ColliderBackup>();
            internal readonly List<RigidbodyBackup> RigidbodyBackups = new List<RigidbodyBackup>();
            /// <summary>
            /// Local poses of every descendant of the shield root, not the root itself, so
            /// ResetAttachChildOffsets can zero children and teardown can put them back.
            /// </summary>
            internal readonly List<TransformBackup> HierarchyBackups = new List<TransformBackup>();
            /// <summary>
            /// Layers of the root and all its descendants at capture time, written back by
            /// RestoreLayers.
            /// </summary>
            internal readonly List<LayerBackup> LayerBackups = new List<LayerBackup>();
            /// <summary>The shield root whose runtime physics is currently stripped.</summary>
            internal Transform PhysicsStrippedFor;
            /// <summary>Once applied for the current shield, don't keep overriding its local transform.</summary>
            internal bool PoseApplied;
        }

        private struct ColliderBackup
        {
            internal Collider Collider;
            internal bool Enabled;
        }

        private struct LayerBackup
        {
            internal GameObject Object;
            internal int Layer;
        }

        private struct RigidbodyBackup
        {
            internal Rigidbody Body;
            internal bool DetectCollisions;
        }

        /// <summary>
        /// Holds the root's parent as well as its pose, so RestoreShieldTransform can move the
        /// shield back under its hand bone. TransformBackup below stores descendants, which keep
        /// their parents.
        /// </summary>
        private struct ShieldTransformBackup
        {
            internal Transform Parent;
            internal Vector3 LocalPosition;
            internal Quaternion LocalRotation;
            internal Vector3 LocalScale;
        }

        private struct TransformBackup
        {
            internal Transform Transform;
            internal Vector3 LocalPosition;
            internal Quaternion LocalRotation;
            internal Vector3 LocalScale;
        }

        /// <summary>
        /// Uses 0 for a null player. Callers check for null first, so key 0 is never stored for a
        /// real player.
        /// </summary>
        private static int KeyOf(Player player)
        {
            return player != null ? player.GetInstanceID() : 0;
        }

        /// <summary>
        /// Treats a null player, a missing key and a null stored value all as "no state".
        /// </summary>
        private static bool TryGetState(Player player, out VisualState state)
        {
            state = null;
            return player != null && States.TryGetValue(KeyOf(player), out state) && state != null;
        }

        /// <summary>
        /// Returns the existing state unchanged, so BeginShow overwrites its fields rather than
        /// starting from a fresh object.
        /// </summary>
        private static VisualState GetOrCreateState(Player player)
        {
            int key = KeyOf(player);
            if (States.TryGetValue(key, out VisualState state) && state != null)
            {
                return state;
            }

            state = new VisualState();
            States[key] = state;
            return state;
        }

        /// <summary>
        /// Only removes the dictionary entry. Any teardown of scene objects must already have run
        /// through TearDownState.
        /// </summary>
        private static void RemoveState(Player player)
        {
            if (player != null)
            {
                States.Remove(KeyOf(player));
            }
        }

        /// <summary>
        /// Clears tracked states first and then sweeps the scene by name, so anything the
        /// dictionary no longer references is still caught.
        /// </summary>
        internal static void DestroyAllOrphans()
        {
            DestroyTrackedOrphans();
            DestroySceneOrphans();
        }

        internal static void DestroyTrackedOrphans()
        {
            // Stops every sled pose before the states go, because TearDownState here is told not
            // to refresh equipment.
            SledPose.StopAll();
            // Keys are copied to a snapshot first, so teardown never runs while the dictionary is
            // being enumerated.
            ScratchIds.Clear();
            foreach (KeyValuePair<int, VisualState> pair in States)
            {
                ScratchIds.Add(pair.Key);
            }

            for (int i = 0; i < ScratchIds.Count; i++)
            {
                if (States.TryGetValue(ScratchIds[i], out VisualState state) && state != null)
                {
                    // Pose action may already be gone during shutdown/scene reload.
                    TearDownState(state, refreshEquipment: false);
                }
            }

            // Entries are cleared in bulk after the loop rather than removed one by one inside it.
            States.Clear();
        }

        /// <summary>
        /// Destroys leftover sled objects found by name in the scene, apart from the manager and
        /// objects still owned by the audio or effect controllers.
        /// </summary>
        internal static void DestroySceneOrphans()
        {
            // The sort-mode-only overload of FindObjectsByType returns active objects only, so
            // inactive leftovers are not visited here.
            GameObject[] allObjects = UnityEngine.Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None);
            for (int i = 0; i < allObjects.Length; i++)
            {
                GameObject go = allObjects[i];
                if (go == null || go.GetComponent<ShieldSledManager>() != null)
                {
                    continue;
                }

                string name = go.name;
                // Objects still owned by the audio or effect controllers are skipped even when
                // their names carry the sled prefix.
                if (IsLiveWarmupObject(go))
                {
                    continue;
                }

                if (name == FeetAttachName || name == LocalParticlesName)
                {
                    UnityEngine.Object.Destroy(go);
                    continue;
                }

                // Any other object whose name has the "ShieldSledding_" prefix is also destroyed,
                // which covers further sled objects created elsewhere.
                if (name.StartsWith("ShieldSledding_"))
                {
                    UnityEngine.Object.Destroy(go);
                }
            }
        }

        /// <summary>
        /// True when the audio or effect controller singleton reports owning the object; if a
        /// controller has no instance, it claims nothing.
        /// </summary>
        private static bool IsLiveWarmupObject(GameObject go)
        {
            if (go == null)
            {
                return false;
            }

            if (AudioController.Instance != null && AudioController.Instance.OwnsObject(go))
            {
                return true;
            }

            return EffectController.Instance != null && EffectController.Instance.OwnsObject(go);
        }

        private const string LocalParticlesName = "ShieldSledding_LocalParticles";

        /// <summary>
        /// Cheaper entry point than Show. When this player already owns a live attach and shield,
        /// it only re-places the attach and re-applies the pose; otherwise it rebuilds everything
        /// through Show.
        /// </summary>
        internal static void EnsureReadyForSledding(Player player, ItemDrop.ItemData shield)
        {
            if (player == null || shield == null || Utility.IsDedicatedServer())
            {
                return;
            }

            // OwnerPlayer is compared because a state can outlive teardown, in which case
            // OwnerPlayer is null.
            if (TryGetState(player, out VisualState state)
                && state.OwnerPlayer == player
                && state.FeetAttach != null
                && state.ShieldTransform != null)
            {
                RefreshFeetShieldTransform(player, state);
                ApplyFeetShieldPose(player, state);
                return;
            }

            Show(player, shield);
        }

        /// <summary>
        /// Local-player entry that always starts from scratch: Hide removes any previous visual
        /// before the hand instance is looked up.
        /// </summary>
        internal static void Show(Player player, ItemDrop.ItemData shield)
        {
            if (player == null || shield == null || Utility.IsDedicatedServer())
            {
                return;
            }

            // Hiding first means backups are never captured from a shield that is already sitting
            // on the feet.
            Hide(player);
            Transform equipped = GetEquippedShieldTransform(player);
            if (equipped == null)
            {
                Plugin.Log.LogWarning($"Shield Sledding: no equipped shield mesh for {Utility.GetShieldPrefabName(shield)}.");
                return;
            }

            // The shield's prefab name comes from the item here, whereas the remote path has to
            // infer it.
            BeginShow(player, equipped, Utility.GetShieldPrefabName(shield));
        }

        /// <summary>
        /// Remote-player version of Show. It returns early for the local player and dedicated
        /// servers, and it does not rebuild while a visual is already attached.
        /// </summary>
        internal static void ShowRemote(Player player, string shieldPrefabHint)
        {
            if (player == null || Utility.IsDedicatedServer() || Utility.IsLocalPlayer(player))
            {
                return;
            }

            // With a working visual already in place, only the prefab hint is updated, and only
            // when a non-empty hint arrived.
            if (TryGetState(player, out VisualState existing)
                && existing.FeetAttach != null
                && existing.ShieldTransform != null)
            {
                if (!string.IsNullOrEmpty(shieldPrefabHint))
                {
                    existing.ActiveShieldPrefab = shieldPrefabHint;
                }

                return;
            }

            // Only reached when no complete visual exists, so this clears a half-built state
            // before building again.
            Hide(player);
            Transform equipped = GetEquippedShieldTransform(player);
            if (equipped == null)
            {
                // Falls back to whichever hand instance FindRemoteShieldMesh picks when the active
                // item can't be matched to a hand slot.
                equipped = FindRemoteShieldMesh(player, shieldPrefabHint);
            }

            if (equipped == null)
            {
                return;
            }

            // An explicit hint wins; otherwise the name is taken from the transform, which can be
            // empty for generic attach objects.
            string prefab = !string.IsNullOrEmpty(shieldPrefabHint)
                ? shieldPrefabHint
                : ResolvePrefabFromTransform(equipped);
            BeginShow(player, equipped, prefab);
        }

        /// <summary>
        /// Shared build step for the local and remote paths. It records backups of whatever
        /// transform ends up being moved, then parents it under the new feet attach.
        /// </summary>
        private static void BeginShow(Player player, Transform equipped, string prefab)
        {
            VisualState state = GetOrCreateState(player);
            state.OwnerPlayer = player;
            state.ActiveShieldPrefab = prefab ?? string.Empty;
            // The attach is created before any detached weapon because TryCreate receives it as
            // the weapon's parent.
            state.FeetAttach = new GameObject(FeetAttachName).transform;
            state.FeetAttach.SetParent(player.transform, false);

            // For remote players with no hand item, the item is resolved from the prefab name, so
            // the two-handed check still works.
            ItemDrop.ItemData heldItem = GetActiveShieldItem(player) ?? SledItems.ResolvePrefabItem(prefab);
            if (SledItems.IsTwoHandedWeapon(heldItem))
            {
                state.DetachedWeapon = SledWeaponVisual.TryCreate(player, equipped, prefab, state.FeetAttach);
                if (state.DetachedWeapon != null)
                {
                    // When a detached weapon is created, its transform, not the hand instance,
                    // becomes the thing backed up and moved.
                    equipped = state.DetachedWeapon.Transform;
                }
            }

            // Backups are captured before ReparentShieldToFeet changes parent, pose or physics, so
            // they hold the hand-mounted values.
            state.BackupValid = true;
            state.ShieldBackup = CaptureTransform(equipped);
            state.ShieldTransform = equipped;
            CaptureHierarchyBackup(state, equipped);
            CaptureLayers(state, equipped);
            state.PoseApplied = false;
            // The attach is positioned before reparenting. SetParent keeps world pose, and the
            // pose step then needs the attach already at the feet.
            RefreshFeetShieldTransform(player, state);
            ReparentShieldToFeet(player, state);

            if (Plugin.DebugLogEnabled)
            {
                Plugin.Log.LogInfo($"Shield Sledding: moved {equipped.name} visual to feet.");
            }
        }

        /// <summary>
        /// Returns null unless the stored state still belongs to this player, so a torn-down state
        /// never exposes a stale attach.
        /// </summary>
        internal static Transform GetFeetAttach(Player player)
        {
            return TryGetState(player, out VisualState state) && state.OwnerPlayer == player
                ? state.FeetAttach
                : null;
        }

        internal static void Hide(Player player)
        {
            SledPose.Stop(player);
            if (player == null)
            {
                // Player may already be gone during shutdown/disconnect cleanup.
                ScratchIds.Clear();
                // With no player given, this selects states whose owner is gone, every state when
                // there is no local player, and otherwise only the local player's state.
                foreach (KeyValuePair<int, VisualState> pair in States)
                {
                    VisualState orphanState = pair.Value;
                    if (orphanState?.OwnerPlayer == null
                        || Player.m_localPlayer == null
                        || orphanState.OwnerPlayer == Player.m_localPlayer)
                    {
                        ScratchIds.Add(pair.Key);
                    }
                }

                // Each selected key is removed even when its value is missing, so null entries
                // don't linger.
                for (int i = 0; i < ScratchIds.Count; i++)
                {
                    if (!States.TryGetValue(ScratchIds[i], out VisualState orphanState) || orphanState == null)
                    {
                        States.Remove(ScratchIds[i]);
                        continue;
                    }

                    Player owner = orphanState.OwnerPlayer;
                    // Equipment visuals are refreshed only when an owner still exists to refresh.
                    TearDownState(orphanState, refreshEquipment: owner != null);
                    States.Remove(ScratchIds[i]);
                }

                return;
            }

            // For a real player, only that player's state is torn down, and equipment visuals are
            // rebuilt.
            if (TryGetState(player, out VisualState state))
            {
                TearDownState(state, refreshEquipment: true);
                RemoveState(player);
            }
        }

        /// <summary>
        /// Undoes one visual in a fixed order. It restores the shield, disposes the weapon,
        /// optionally rebuilds equipment visuals, and only then destroys the attach; destroying the
        /// attach while the shield is still its child would destroy the shield too.
        /// </summary>
        private static void TearDownState(VisualState state, bool refreshEquipment)
        {
            if (state == null)
            {
                return;
            }

            Player owner = state.OwnerPlayer;
            SledPose.Stop(owner);
            // If the backed-up parent no longer exists, the shield stays under FeetAttach and is
            // destroyed along with it a few lines below.
            RestoreShieldTransform(state);
            state.DetachedWeapon?.Dispose();
            state.DetachedWeapon = null;

            // Lets VisEquipment rebuild hand visuals after the shield has been moved back.
            if (refreshEquipment)
            {
                RefreshEquipmentVisuals(owner);
            }

            if (state.FeetAttach != null)
            {
                UnityEngine.Object.Destroy(state.FeetAttach.gameObject);
                state.FeetAttach = null;
            }

            // The state object is not removed here; each caller removes the dictionary entry
            // itself.
            state.OwnerPlayer = null;
        }

        /// <summary>Called when a character is destroyed.</summary>
        internal static void OnPlayerDestroyed(Player player)
        {
            SledPose.Stop(player);
            if (player == null || !TryGetState(player, out VisualState state))
            {
                return;
            }

            // Player is being torn down (logout, disconnect). Do NOT touch
            // visibility / m_visEquipment here — just drop the references so
            // stale visuals don't survive into the next session.
            state.DetachedWeapon?.Dispose();
            state.DetachedWeapon = null;
            // FeetAttach is a child of the player's transform, so Unity destroys it together with
            // the player; only the reference is dropped.
            state.FeetAttach = null;
            state.ShieldTransform = null;
            state.ActiveShieldPrefab = null;
            state.OwnerPlayer = null;
            state.BackupValid = false;
            // Physics backups are restored even though ShieldTransform is already null, because
            // each backup holds its own component reference.
            RestoreShieldPhysics(state);
            state.HierarchyBackups.Clear();
            RemoveState(player);
        }

        /// <summary>
        /// Per-player logic: shows the sled visual when it is missing, otherwise refreshes it.
        /// </summary>
        internal static void Update(Player player, bool active, bool sledding)
        {
            // The sledding argument is not read; active alone decides whether anything happens.
            if (!active || player == null)
            {
                return;
            }

            // A missing, detached or foreign-owned state is rebuilt through Show. Nothing is shown
            // when the player has no active shield item.
            if (!TryGetState(player, out VisualState state) || state.FeetAttach == null || state.OwnerPlayer != player)
            {
                ItemDrop.ItemData sledShield = GetActiveShieldItem(player);
                if (sledShield != null)
                {
                    Show(player, sledShield);
                }

                return;
            }

            // On the normal path, Update and LateUpdate both run the same update, so the pose is
            // checked twice per frame.
            RunVisualUpdate(player, state);
        }

        /// <summary>
        /// Per-frame visual work, run in LateUpdate so earlier updates can't undo shield
        /// and weapon orientation.
        /// </summary>
        internal static void LateUpdate(Player player)
        {
            // Unlike Update, this never creates a visual; it only maintains one that already
            // exists.
            if (!TryGetState(player, out VisualState state) || state.FeetAttach == null || state.OwnerPlayer != player)
            {
                return;
            }

            RunVisualUpdate(player, state);
        }

        /// <summary>
        /// Each frame, this syncs remote players' visuals with their replicated sled state and
        /// hides visuals for any remote player not refreshed in this pass.
        /// </summary>
        internal static void UpdateRemotePlayers()
        {
            if (Utility.IsDedicatedServer() || MultiplayerSync.Instance == null)
            {
                return;
            }

            // The local player is skipped inside the loop; every other player is checked against
            // MultiplayerSync.
            List<Player> all = Player.GetAllPlayers();
            if (all == null)
            {
                return;
            }

            // From here on, ScratchIds collects the keys of remote players refreshed in this pass,
            // for the stale check below.
            ScratchIds.Clear();
            for (int i = 0; i < all.Count; i++)
            {
                Player remote = all[i];
                if (remote == null || Utility.IsLocalPlayer(remote))
                {
                    continue;
                }

                // An unreadable remote state is handled like an inactive one: the pose is turned
                // off and any tracked visual is hidden.
                if (!MultiplayerSync.Instance.TryReadRemoteState(remote, out bool active, out _, out string shieldHint))
                {
                    SledPose.SetActive(remote, false);
                    if (TryGetState(remote, out _))
                    {
                        Hide(remote);
                    }

                    continue;
                }

                if (!active)
                {
                    // Player has stopped sledding.
                    SledPose.SetActive(remote, false);
                    if (TryGetState(remote, out _))
                    {
                        Hide(remote);
                    }
                    continue;
                }

                ShowRemote(remote, shieldHint);
                // Pose activity is read separately from the player's ZDO, and a missing ZDO counts
                // as false.
                bool sledPoseActive = Utility.GetPlayerZdo(remote)?.GetBool(MultiplayerSync.ZdoSledPose, false) ?? false;
                SledPose.SetActive(remote, sledPoseActive);
                if (TryGetState(remote, out VisualState remoteState) && remoteState.FeetAttach != null)
                {
                    RunVisualUpdate(remote, remoteState);
                    // Recorded only when an attach exists, so a ShowRemote that found no mesh
                    // leaves the player eligible for the stale sweep.
                    ScratchIds.Add(KeyOf(remote));
                }
            }

            // Stale keys go into a separate list because Hide removes dictionary entries, which
            // can't happen while the dictionary is being enumerated.
            List<int> stale = null;
            foreach (KeyValuePair<int, VisualState> pair in States)
            {
                VisualState remoteState = pair.Value;
                if (remoteState?.OwnerPlayer == null || Utility.IsLocalPlayer(remoteState.OwnerPlayer))
                {
                    continue;
                }

                if (ScratchIds.Contains(pair.Key))
                {
                    continue;
                }

                stale ??= new List<int>();
                stale.Add(pair.Key);
            }

            if (stale == null)
            {
                return;
            }

            // Each stale state is hidden through its owner, whose instance ID matches the key, so
            // Hide removes exactly that entry.
            for (int i = 0; i < stale.Count; i++)
            {
                if (States.TryGetValue(stale[i], out VisualState staleState) && staleState?.OwnerPlayer != null)
                {
                    Hide(staleState.OwnerPlayer);
                }
            }
        }

        /// <summary>
        /// Per-frame maintenance: it follows equipment changes, keeps the attach at the feet,
        /// restores parenting, applies the pose once per shield and updates any detached weapon.
        /// </summary>
        private static void RunVisualUpdate(Player player, VisualState state)
        {
            // Drops a nested call for the same state, for example when work inside the update
            // leads back into Update or LateUpdate.
            if (state.VisualUpdateInProgress)
            {
                return;
            }

            // The flag is reset in finally, so an exception can't leave the state permanently
            // locked out of updates.
            state.VisualUpdateInProgress = true;
            try
            {
                // A false result means there is neither a current hand instance nor a tracked
                // shield, so there is nothing to place.
                if (!RefreshShieldReference(player, state))
                {
                    return;
                }

                RefreshFeetShieldTransform(player, state);
                EnsureShieldOnFeet(player, state);
                // The full pose runs only for a new or re-parented shield; on other frames only
                // the attach position and parenting are kept up.
                if (!state.PoseApplied)
                {
                    ApplyFeetShieldPose(player, state);
                    state.PoseApplied = true;
                }

                state.DetachedWeapon?.Update();
            }
            finally
            {
                state.VisualUpdateInProgress = false;
            }
        }

        /// <summary>
        /// Requires the shield to actually be parented under the attach right now, not just
        /// tracked.
        /// </summary>
        internal static bool HasLockedFeetShield(Player player)
        {
            return TryGetState(player, out VisualState state)
                   && state.OwnerPlayer == player
                   && state.FeetAttach != null
                   && state.ShieldTransform != null
                   && state.ShieldTransform.parent == state.FeetAttach;
        }

        /// <summary>
        /// Follows VisEquipment recreating the hand instance. When a different transform turns up,
        /// the old one is restored and the new one is backed up and tracked. The return value says
        /// whether any shield is tracked.
        /// </summary>
        private static bool RefreshShieldReference(Player player, VisualState state)
        {
            Transform equipped = GetEquippedShieldTransform(player);
            // Remote players fall back to the prefab-guided lookup; the local player relies only
            // on the active-item match.
            if (equipped == null && !Utility.IsLocalPlayer(player))
            {
                equipped = FindRemoteShieldMesh(player, state.ActiveShieldPrefab);
            }

            if (equipped == null)
            {
                // No hand instance found: the existing tracked shield, if any, is kept as it is.
                return state.ShieldTransform != null;
            }

            if (equipped != state.ShieldTransform)
            {
                // RestoreShieldTransform clears ActiveShieldPrefab, so the name is saved first and
                // put back afterwards.
                string prefab = state.ActiveShieldPrefab;
                state.DetachedWeapon?.Dispose();
                state.DetachedWeapon = null;
                RestoreShieldTransform(state);
                state.ActiveShieldPrefab = prefab;
                state.ShieldTransform = equipped;
                state.ShieldBackup = CaptureTransform(equipped);
                state.BackupValid = true;
                // The new transform is still on the hand at this point, so these backups hold its
                // hand-mounted values; EnsureShieldOnFeet moves it next.
                CaptureHierarchyBackup(state, equipped);
                CaptureLayers(state, equipped);
                ItemDrop.ItemData heldItem = GetActiveShieldItem(player) ?? SledItems.ResolvePrefabItem(prefab);
                if (SledItems.IsTwoHandedWeapon(heldItem))
                {
                    state.DetachedWeapon = SledWeaponVisual.TryCreate(player, equipped, prefab, state.FeetAttach);
                }

                // Forces RunVisualUpdate to pose the new transform.
                state.PoseApplied = false;
            }

            return state.ShieldTransform != null;
        }

        /// <summary>
        /// The first move onto the feet: reparent, strip physics, show renderers and pose, all in
        /// one step.
        /// </summary>
        private static void ReparentShieldToFeet(Player player, VisualState state)
        {
            if (state.ShieldTransform == null || state.FeetAttach == null)
            {
                return;
            }

            // worldPositionStays is true, so the shield keeps its world pose until
            // ApplyFeetShieldPose overwrites its local transform.
            state.ShieldTransform.SetParent(state.FeetAttach, true);
            // Colliders and rigidbody collisions are switched off while the shield is on the feet,
            // so it doesn't collide with the player or the ground.
            DisableShieldPhysics(state, state.ShieldTransform);
            EnableShieldRenderers(state.ShieldTransform);
            ApplyFeetShieldPose(player, state);
            state.PoseApplied = true;
        }

        private static void EnsureShieldOnFeet(Player player, VisualState state)
        {
            if (state.ShieldTransform == null || state.FeetAttach == null)
            {
                return;
            }

            // Only reparent if something else moved the shield away. The pose is
            // re-applied later only when it was lost, not every frame.
            if (state.ShieldTransform.parent != state.FeetAttach)
            {
                // Same steps as ReparentShieldToFeet, except that the pose is deferred to the
                // PoseApplied check in RunVisualUpdate.
                state.ShieldTransform.SetParent(state.FeetAttach, true);
                DisableShieldPhysics(state, state.ShieldTransform);
                EnableShieldRenderers(state.ShieldTransform);
                state.PoseApplied = false;
            }
        }

        /// <summary>
        /// Chooses one of three pose paths: a detached weapon, a two-handed weapon without one, or
        /// a shield. A shield is then posed as a buckler or by prefab rules. Each path zeroes
        /// position and child offsets and sets rotation, then centres, lifts and drops the board in
        /// that order.
        /// </summary>
        private static void ApplyFeetShieldPose(Player player, VisualState state)
        {
            if (state.ShieldTransform == null || state.FeetAttach == null)
            {
                return;
            }

            ItemDrop.ItemData item = GetActiveShieldItem(player);
            string prefab = ResolveShieldPrefabName(item, state);
            state.ActiveShieldPrefab = prefab;

            // Scale is reset to the backed-up hand scale, so repeated posing can't compound any
            // scale change.
            Vector3 modelScale = state.BackupValid ? state.ShieldBackup.LocalScale : state.ShieldTransform.localScale;
            state.ShieldTransform.localScale = modelScale;

            // A detached weapon places itself; the root only needs a neutral local pose under the
            // attach.
            if (state.DetachedWeapon != null)
            {
                state.ShieldTransform.localPosition = Vector3.zero;
                state.ShieldTransform.localRotation = Quaternion.identity;
                state.DetachedWeapon.Update();
                return;
            }

            // A two-handed weapon without a detached copy lies flat with a fixed 90° X tilt and
            // gets no per-prefab offsets.
            if (SledItems.IsTwoHandedWeapon(item ?? SledItems.ResolvePrefabItem(prefab)))
            {
                state.ShieldTransform.localRotation = Quaternion.Euler(90f, 0f, 0f);
                ResetAttachChildOffsets(state.ShieldTransform);
                state.ShieldTransform.localPosition = Vector3.zero;
                CenterBoardHorizontallyOnFeet(state);
                LiftBoardOntoFeetPlane(state);
                return;
            }

            // Carapace and Nord bucklers skip the plain 180° flip and take the prefab-rule path
            // below instead.
            if (IsBucklerShield(prefab, item) && !IsCarapaceBuckler(prefab) && !IsNordBuckler(prefab, item))
            {
                ApplyBucklerFeetPose(state.ShieldTransform);
                // Exact ordinal names; these two bucklers also get the largest toe-clearance drop
                // later on.
                if (prefab == "ShieldBronzeBuckler" || prefab == "ShieldIronBuckler")
                {
                    state.ShieldTransform.localPosition += new Vector3(0f, 0f, -0.15f);
                }

                // The offsets above are in attach-local space; lift and drop then move in world
                // space along the attach's up vector.
                LiftBoardOntoFeetPlane(state);
                ApplyToeClearanceDrop(state, prefab);
                LogFeetPoseOnce(prefab, state.ShieldTransform.localPosition, new Vector3(180f, 0f, 0f), buckler: true);
                return;
            }

            // Prefab-rule path: rotation comes from the shield family; centring runs before the
            // extra offset, so that offset is not cancelled out.
            Vector3 euler = GetFeetLocalEuler(prefab, item);
            state.ShieldTransform.localRotation = Quaternion.Euler(euler);
            ResetAttachChildOffsets(state.ShieldTransform);
            state.ShieldTransform.localPosition = Vector3.zero;
            CenterBoardHorizontallyOnFeet(state);

            // Tiny offsets below 0.0001 squared magnitude are treated as zero and skipped.
            Vector3 extra = GetFeetLocalPosition(prefab);
            if (extra.sqrMagnitude > 0.0001f)
            {
                state.ShieldTransform.localPosition += extra;
            }

            LiftBoardOntoFeetPlane(state);
            ApplyToeClearanceDrop(state, prefab);

            // Applied after the lift, so this backward shift along the attach's -Z does not change
            // the board's height.
            if (IsNordBuckler(prefab, item) || prefab == "ShieldGoldBuckler")
            {
                state.ShieldTransform.localPosition += new Vector3(0f, 0f, -0.15f);
            }

            // The buckler flag passed to the log here is true only for carapace bucklers.
            bool carapaceBuckler = IsCarapaceBuckler(prefab);
            LogFeetPoseOnce(prefab, state.ShieldTransform.localPosition, euler, carapaceBuckler);
        }

        /// <summary>
        /// Sinks specific boards below the lifted height along the attach's down direction. For
        /// example, ShieldWood lifted so its top sits at 0.03 then drops 0.03, leaving the top on
        /// the feet plane.
        /// </summary>
        private static void ApplyToeClearanceDrop(VisualState state, string prefab)
        {
            if (state?.ShieldTransform == null || state.FeetAttach == null || string.IsNullOrEmpty(prefab))
            {
                return;
            }

            // Any other prefab keeps a drop of 0, so nothing moves.
            float drop = 0f;
            switch (prefab)
            {
                case "ShieldWood":
                    drop = 0.03f;
                    break;
                case "ShieldBronzeBuckler":
                case "ShieldIronBuckler":
                    drop = 0.09f;
                    break;
            }

            if (drop > 0f)
            {
                // World-space move along the attach's up vector, so rotation and the attach's
                // position don't change its direction.
                state.ShieldTransform.position += state.FeetAttach.up * -drop;
            }
        }

        /// <summary>
        /// For the local player, the shield locked by the controller takes priority over whatever
        /// is in hand; remote players only have the hand shield.
        /// </summary>
        private static ItemDrop.ItemData GetActiveShieldItem(Player player)
        {
            return Utility.IsLocalPlayer(player)
                ? ShieldSledController.Instance?.LockedShield ?? Utility.GetHandShield(player)
                : Utility.GetHandShield(player);
        }

        /// <summary>
        /// Tries, in order: the utility's prefab name, the drop prefab name with "(Clone)" removed,
        /// the shared display name, and finally the name stored in state.
        /// </summary>
        private static string ResolveShieldPrefabName(ItemDrop.ItemData shield, VisualState state)
        {
            if (shield != null)
            {
                string fromItem = Utility.GetShieldPrefabName(shield);
                if (!string.IsNullOrEmpty(fromItem))
                {
                    return fromItem;
                }

                // A drop prefab wins even when its name is empty, so this branch can return an
                // empty string.
                if (shield.m_dropPrefab != null)
                {
                    string dropName = shield.m_dropPrefab.name;
                    if (!string.IsNullOrEmpty(dropName) && dropName.EndsWith("(Clone)", StringComparison.Ordinal))
                    {
                        // For example, "ShieldWood(Clone)" becomes "ShieldWood".
                        dropName = dropName.Substring(0, dropName.Length - "(Clone)".Length).TrimEnd();
                    }

                    return dropName;
                }

                if (!string.IsNullOrEmpty(shield.m_shared?.m_name))
                {
                    return shield.m_shared.m_name;
                }
            }

            return state.ActiveShieldPrefab ?? string.Empty;
        }

        /// <summary>
        /// Zeroes position and child offsets, then flips the buckler 180° around X.
        /// </summary>
        private static void ApplyBucklerFeetPose(Transform shield)
        {
            shield.localPosition = Vector3.zero;
            ResetAttachChildOffsets(shield);
            shield.localRotation = Quaternion.Euler(180f, 0f, 0f);
        }

        private static void LogFeetPoseOnce(string prefab, Vector3 localPos, Vector3 euler, bool buckler)
        {
            if (!Plugin.DebugLogEnabled)
            {
                return;
            }

            // The key includes the formatted position and rotation, so any change in pose logs
            // again, and switching back and forth between two poses logs every switch.
            string key = $"{prefab}|{localPos}|{euler}|{buckler}";
            if (_lastLoggedFeetPoseKey == key)
            {
                return;
            }

            _lastLoggedFeetPoseKey = key;
            string mode = buckler ? "buckler" : "attach local";
            Plugin.Log.LogInfo($"Shield Sledding: feet pose ({mode}) for '{prefab}' -> pos ({localPos.x:F2}, {localPos.y:F2}, {localPos.z:F2}) rot ({euler.x:F0}, {euler.y:F0}, {euler.z:F0}).");
        }

        private static bool IsBucklerShield(string prefab, ItemDrop.ItemData shield)
        {
            return ContainsShieldKey(prefab, "buckler")
                   || ContainsShieldKey(shield?.m_shared?.m_name, "buckler")
                   || ContainsShieldKey(shield?.m_dropPrefab?.name, "buckler");
        }

        /// <summary>Case-insensitive key match that ignores underscores and '$'.</summary>
        private static bool ContainsShieldKey(string value, string key)
        {
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }

            // For example, "Shield_Bronze_Buckler" becomes "ShieldBronzeBuckler", which contains
            // "buckler" when case is ignored.
            return value.Replace("_", string.Empty).Replace("$", string.Empty)
                       .IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool IsFlametalShield(string prefab)
        {
            return ContainsShieldKey(prefab, "flametal");
        }

        private static bool IsBandedShield(string prefab)
        {
            return ContainsShieldKey(prefab, "banded");
        }

        private static bool IsTowerShield(string prefab)
        {
            return ContainsShieldKey(prefab, "tower");
        }

        private static bool IsCarapaceBuckler(string prefab)
        {
            return ContainsShieldKey(prefab, "carapacebuckler");
        }

        /// <summary>
        /// Checks the prefab name and the display name for "knight", and the drop prefab name for
        /// "shieldknight".
        /// </summary>
        private static bool IsKnightShield(string prefab, ItemDrop.ItemData shield = null)
        {
            return ContainsShieldKey(prefab, "shieldknight")
                   || ContainsShieldKey(prefab, "knight")
                   || ContainsShieldKey(shield?.m_shared?.m_name, "knight")
                   || ContainsShieldKey(shield?.m_dropPrefab?.name, "shieldknight");
        }

        /// <summary>
        /// Both tests must pass; such bucklers use family rotation and the 0.15 backward shift
        /// instead of the plain buckler flip.
        /// </summary>
        private static bool IsNordBuckler(string prefab, ItemDrop.ItemData shield)
        {
            return IsNordShieldFamily(prefab, shield)
                   && IsBucklerShield(prefab, shield);
        }

        /// <summary>
        /// "shieldgold" counts as part of this family, so gold-named shields rotate like Nord
        /// shields.
        /// </summary>
        private static bool IsNordShieldFamily(string prefab, ItemDrop.ItemData shield = null)
        {
            return ContainsShieldKey(prefab, "nord")
                   || ContainsShieldKey(prefab, "shieldgold")
                   || ContainsShieldKey(shield?.m_shared?.m_name, "nord")
                   || ContainsShieldKey(shield?.m_shared?.m_name, "shieldgold")
                   || ContainsShieldKey(shield?.m_dropPrefab?.name, "nord")
                   || ContainsShieldKey(shield?.m_dropPrefab?.name, "shieldgold");
        }

        /// <summary>
        /// Returns a per-prefab local offset added after centring; only the exact names listed here
        /// get a non-zero value.
        /// </summary>
        private static Vector3 GetFeetLocalPosition(string shieldPrefab)
        {
            if (string.IsNullOrEmpty(shieldPrefab))
            {
                return Vector3.zero;
            }

            // Tower shields get no extra offset; LiftBoardOntoFeetPlane handles their height.
            if (IsTowerShield(shieldPrefab))
            {
                return Vector3.zero;
            }

            // Ordinal switch on exact names, unlike the key matching used for families.
            switch (shieldPrefab)
            {
                case "ShieldSerpentscale":
                    return new Vector3(0f, 0f, -0.15f);
                case "ShieldSilver":
                case "ShieldBlackmetal":
                    return new Vector3(0f, 0f, -0.1f);
                default:
                    return Vector3.zero;
            }
        }

        /// <summary>
        /// Rules are checked in order, so a name that matches knight gets the knight rotation even
        /// if it also matches a later family.
        /// </summary>
        private static Vector3 GetFeetLocalEuler(string shieldPrefab, ItemDrop.ItemData shield = null)
        {
            if (IsKnightShield(shieldPrefab, shield))
            {
                return new Vector3(0f, -90f, -90f);
            }

            if (string.Equals(shieldPrefab, "ShieldWood", StringComparison.Ordinal))
            {
                return new Vector3(-90f, 0f, 0f);
            }

            // Flametal/Banded use the local -X tilt so the flattest face reads as ground.
            if (IsFlametalShield(shieldPrefab) || IsBandedShield(shieldPrefab))
            {
                return new Vector3(-90f, 0f, 0f);
            }

            if (IsNordShieldFamily(shieldPrefab, shield))
            {
                return new Vector3(-90f, 0f, 0f);
            }

            // Default tilt for shields that match none of the rules above.
            return new Vector3(90f, 0f, 0f);
        }

        /// <summary>
        /// Slides the board within the attach's horizontal plane so the centre of its rendered
        /// bounds sits over the attach point, leaving height to the lift step.
        /// </summary>
        private static void CenterBoardHorizontallyOnFeet(VisualState state)
        {
            if (state.ShieldTransform == null || state.FeetAttach == null)
            {
                return;
            }

            if (!TryGetShieldRenderBounds(state.ShieldTransform, out Bounds bounds))
            {
                return;
            }

            // World-space bounds centre, converted to attach-local space because
            // ShieldTransform.localPosition is expressed in that space.
            Vector3 toFeet = state.FeetAttach.position - bounds.center;
            Vector3 localDelta = state.FeetAttach.InverseTransformVector(toFeet);
            // Dropping Y keeps centring from changing height. For example, a local delta of (-0.2,
            // 0.1, 0.05) becomes (-0.2, 0, 0.05).
            localDelta.y = 0f;
            state.ShieldTransform.localPosition += localDelta;
        }

        /// <summary>
        /// Moves the board along the feet plane's normal so its top sits just above the plane,
        /// without letting its underside drop too far below.
        /// </summary>
        private static void LiftBoardOntoFeetPlane(VisualState state)
        {
            if (state.ShieldTransform == null || state.FeetAttach == null)
            {
                return;
            }

            // Without any visible mesh or skinned renderer there are no extents, so the board is
            // left where it is.
            if (!TryGetShieldExtentsAlongAttach(state, out float minAlong, out float maxAlong))
            {
                return;
            }

            Vector3 up = state.FeetAttach.up;

            // Top of the render ends 0.03 above the plane; the underside stays above -0.05.
            float liftAmount = 0.03f - maxAlong;
            // Example: a top at 0.20 and bottom at 0.10 give a lift of -0.17, which would put the
            // bottom at -0.07. That is below -0.05, so the lift becomes -0.15, leaving the bottom
            // at -0.05 and the top at 0.05.
            if (minAlong + liftAmount < -0.05f)
            {
                liftAmount = -0.05f - minAlong;
            }

            // Near-zero lifts are skipped to avoid touching the transform for no change.
            if (Mathf.Abs(liftAmount) > 0.0001f)
            {
                state.ShieldTransform.position += up * liftAmount;
            }
        }

        /// <summary>
        /// Projects the eight corners of each visible mesh renderer's local bounds onto the
        /// attach's up axis, measured from the attach position, giving the lowest and highest
        /// signed heights.
        /// </summary>
        private static bool TryGetShieldExtentsAlongAttach(VisualState state, out float minAlong, out float maxAlong)
        {
            // Sentinel values are overwritten by the first corner; they only survive when false is
            // returned.
            minAlong = float.MaxValue;
            maxAlong = float.MinValue;
            if (state.ShieldTransform == null || state.FeetAttach == null)
            {
                return false;
            }

            Transform attach = state.FeetAttach;
            Vector3 origin = attach.position;
            Vector3 normal = attach.up;

            // GetComponentsInChildren is called with true, so renderers on inactive children count
            // as long as the renderer component itself is enabled.
            Renderer[] renderers = state.ShieldTransform.GetComponentsInChildren<Renderer>(true);
            bool any = false;
            for (int r = 0; r < renderers.Length; r++)
            {
                Renderer renderer = renderers[r];
                if (renderer == null || !renderer.enabled)
                {
                    continue;
                }

                if (renderer is not MeshRenderer && renderer is not SkinnedMeshRenderer)
                {
                    continue;
                }

                Bounds local = renderer.localBounds;
                Vector3 min = local.min;
                Vector3 max = local.max;
                // Bits 0, 1 and 2 of corner choose max over min for x, y and z; corner 5 (binary
                // 101) is (max.x, min.y, max.z).
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 localPt = new Vector3(
                        (corner & 1) == 0 ? min.x : max.x,
                        (corner & 2) == 0 ? min.y : max.y,
                        (corner & 4) == 0 ? min.z : max.z);
                    // Using the renderer's own transform and local bounds follows the board's
                    // rotation, which world-axis-aligned bounds would overestimate.
                    float along = Vector3.Dot(renderer.transform.TransformPoint(localPt) - origin, normal);
                    minAlong = Mathf.Min(minAlong, along);
                    maxAlong = Mathf.Max(maxAlong, along);
                    any = true;
                }
            }

            return any;
        }

        /// <summary>
        /// World axis-aligned union of visible mesh and skinned renderers; bounds stays default
        /// when none qualifies.
        /// </summary>
        private static bool TryGetShieldRenderBounds(Transform root, out Bounds bounds)
        {
            bounds = default;
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
            bool has = false;
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer == null || !renderer.enabled)
                {
                    continue;
                }

                if (renderer is not MeshRenderer && renderer is not SkinnedMeshRenderer)
                {
                    continue;
                }

                // The first qualifying renderer seeds the bounds, so an empty default box at the
                // origin is never merged in.
                if (!has)
                {
                    bounds = renderer.bounds;
                    has = true;
                }
                else
                {
                    bounds.Encapsulate(renderer.bounds);
                }
            }

            return has;
        }

        /// <summary>
        /// Neutralizes equip mount offset on children. Must SKIP SkinnedMesh renderers —
        /// those binds live in that subtree and moving the bones breaks the shield.
        /// Only mesh-filter children are reset.
        /// </summary>
        private static void ResetAttachChildOffsets(Transform root)
        {
            if (root == null)
            {
                return;
            }

            // With skinning present, only direct children that have a plain mesh and no skinned
            // renderer are zeroed, so bones are left alone.
            if (root.GetComponentInChildren<SkinnedMeshRenderer>(true) != null)
            {
                for (int i = 0; i < root.childCount; i++)
                {
                    Transform child = root.GetChild(i);
                    if (child == null || child.GetComponent<SkinnedMeshRenderer>() != null)
                    {
                        continue;
                    }

                    if (child.GetComponent<MeshRenderer>() != null || child.GetComponent<MeshFilter>() != null)
                    {
                        child.localPosition = Vector3.zero;
                        child.localRotation = Quaternion.identity;
                    }
                }

                return;
            }

            // Without skinning, every descendant at any depth has its local position and rotation
            // zeroed; scale is left as it is.
            foreach (Transform child in root.GetComponentsInChildren<Transform>(true))
            {
                if (child == null || child == root)
                {
                    continue;
                }

                child.localPosition = Vector3.zero;
                child.localRotation = Quaternion.identity;
            }
        }

        /// <summary>
        /// Turns on every mesh and skinned renderer under the root, including ones that were
        /// disabled.
        /// </summary>
        private static void EnableShieldRenderers(Transform root)
        {
            if (root == null)
            {
                return;
            }

            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer is MeshRenderer || renderer is SkinnedMeshRenderer)
                {
                    renderer.enabled = true;
                }
            }
        }

        private static void CaptureLayers(VisualState state, Transform root)
        {
            state.LayerBackups.Clear();
            if (root == null)
            {
                return;
            }

            // Includes the root itself, unlike CaptureHierarchyBackup.
            foreach (Transform node in root.GetComponentsInChildren<Transform>(true))
            {
                if (node == null)
                {
                    continue;
                }

                state.LayerBackups.Add(new LayerBackup
                {
                    Object = node.gameObject,
                    Layer = node.gameObject.layer
                });
            }
        }

        /// <summary>
        /// Writes stored layers back, skipping destroyed objects, then empties the list.
        /// </summary>
        private static void RestoreLayers(VisualState state)
        {
            for (int i = 0; i < state.LayerBackups.Count; i++)
            {
                LayerBackup backup = state.LayerBackups[i];
                if (backup.Object != null)
                {
                    backup.Object.layer = backup.Layer;
                }
            }

            state.LayerBackups.Clear();
        }

        /// <summary>
        /// Strips physics once per root. A call for the root already stripped does nothing, and a
        /// new root first gets the previous root's physics restored, so backups never mix roots.
        /// </summary>
        private static void DisableShieldPhysics(VisualState state, Transform root)
        {
            if (root == null || root == state.PhysicsStrippedFor)
            {
                return;
            }

            RestoreShieldPhysics(state);

            foreach (Collider collider in root.GetComponentsInChildren<Collider>(true))
            {
                if (collider == null)
                {
                    continue;
                }

                state.ColliderBackups.Add(new ColliderBackup
                {
                    Collider = collider,
                    Enabled = collider.enabled
                });
                // The old enabled value was recorded above, so restoring puts back colliders that
                // were already off as off.
                collider.enabled = false;
            }

            foreach (Rigidbody body in root.GetComponentsInChildren<Rigidbody>(true))
            {
                if (body == null)
                {
                    continue;
                }

                state.RigidbodyBackups.Add(new RigidbodyBackup
                {
                    Body = body,
                    DetectCollisions = body.detectCollisions
                });
                // Only collision detection is turned off; other rigidbody settings are left alone.
                body.detectCollisions = false;
            }

            // Marks the root so the per-frame EnsureShieldOnFeet path doesn't strip physics again.
            state.PhysicsStrippedFor = root;
        }

        private static void RestoreShieldPhysics(VisualState state)
        {
            for (int i = 0; i < state.ColliderBackups.Count; i++)
            {
                ColliderBackup backup = state.ColliderBackups[i];
                if (backup.Collider != null)
                {
                    backup.Collider.enabled = backup.Enabled;
                }
            }

            for (int i = 0; i < state.RigidbodyBackups.Count; i++)
            {
                RigidbodyBackup backup = state.RigidbodyBackups[i];
                if (backup.Body != null)
                {
                    backup.Body.detectCollisions = backup.DetectCollisions;
                }
            }

            state.ColliderBackups.Clear();
            state.RigidbodyBackups.Clear();
            // Clearing this allows the same root to be stripped again later.
            state.PhysicsStrippedFor = null;
        }

        private static void RestoreShieldTransform(VisualState state)
        {
            // Physics is restored first and unconditionally, even when the shield reference is
            // already gone.
            RestoreShieldPhysics(state);

            if (state.ShieldTransform == null)
            {
                state.HierarchyBackups.Clear();
                state.LayerBackups.Clear();
                return;
            }

            // If the original parent was destroyed, nothing is moved back; the fields are still
            // cleared below.
            if (state.BackupValid && state.ShieldBackup.Parent != null)
            {
                try
                {
                    RestoreHierarchyBackup(state);
                    RestoreLayers(state);
                    // worldPositionStays is false and the local values are written right after, so
                    // the shield goes back exactly to its backed-up hand pose.
                    state.ShieldTransform.SetParent(state.ShieldBackup.Parent, false);
                    state.ShieldTransform.localPosition = state.ShieldBackup.LocalPosition;
                    state.ShieldTransform.localRotation = state.ShieldBackup.LocalRotation;
                    state.ShieldTransform.localScale = state.ShieldBackup.LocalScale;
                }
                catch (Exception ex)
                {
                    // A failed restore is logged and state is still cleared below, so teardown
                    // continues.
                    Plugin.Log.LogWarning($"Shield Sledding: could not restore shield parent after sled — {ex.Message}");
                }
            }

            // Clears the shield, the prefab name and the validity flag, so callers that still need
            // the prefab name have to save it beforehand.
            state.ShieldTransform = null;
            state.ActiveShieldPrefab = null;
            state.BackupValid = false;
            state.HierarchyBackups.Clear();
            state.LayerBackups.Clear();
        }

        /// <summary>
        /// Records descendants only; the root's own pose lives in ShieldBackup.
        /// </summary>
        private static void CaptureHierarchyBackup(VisualState state, Transform root)
        {
            state.HierarchyBackups.Clear();
            if (root == null)
            {
                return;
            }

            foreach (Transform node in root.GetComponentsInChildren<Transform>(true))
            {
                if (node == null || node == root)
                {
                    continue;
                }

                state.HierarchyBackups.Add(new TransformBackup
                {
                    Transform = node,
                    LocalPosition = node.localPosition,
                    LocalRotation = node.localRotation,
                    LocalScale = node.localScale
                });
            }
        }

        /// <summary>
        /// Writes each descendant's local pose back and skips destroyed ones; the list itself is
        /// cleared by the caller.
        /// </summary>
        private static void RestoreHierarchyBackup(VisualState state)
        {
            for (int i = 0; i < state.HierarchyBackups.Count; i++)
            {
                TransformBackup backup = state.HierarchyBackups[i];
                if (backup.Transform == null)
                {
                    continue;
                }

                backup.Transform.localPosition = backup.LocalPosition;
                backup.Transform.localRotation = backup.LocalRotation;
                backup.Transform.localScale = backup.LocalScale;
            }
        }

        /// <summary>
        /// Asks VisEquipment to rebuild the player's hand visuals; does nothing for a null player
        /// or missing component.
        /// </summary>
        private static void RefreshEquipmentVisuals(Player player)
        {
            if (player == null)
            {
                return;
            }

            VisEquipment vis = player.m_visEquipment;
            if (vis != null)
            {
                vis.UpdateEquipmentVisuals();
            }
        }

        /// <summary>
        /// Captures the root's current parent and local pose for RestoreShieldTransform.
        /// </summary>
        private static ShieldTransformBackup CaptureTransform(Transform transform)
        {
            return new ShieldTransformBackup
            {
                Parent = transform.parent,
                LocalPosition = transform.localPosition,
                LocalRotation = transform.localRotation,
                LocalScale = transform.localScale
            };
        }

        /// <summary>
        /// Places the attach at the feet in the player's local space and keeps its axes aligned
        /// with the player's, which the pose code relies on.
        /// </summary>
        private static void RefreshFeetShieldTransform(Player player, VisualState state)
        {
            if (state.FeetAttach == null || player == null)
            {
                return;
            }

            // Feet position is converted into player-local space, because the attach is a child of
            // the player transform.
            Vector3 localGround = player.transform.InverseTransformPoint(Utility.GetFeetPosition(player));
            localGround.y += VisualPlacementConfig.HeightOffset;
            // Example: with SledBackwardOffset at 0.35, the attach moves 0.20 along the player's
            // -Z.
            localGround.z += 0.15f - ConfigManager.SledBackwardOffset.Value;
            state.FeetAttach.localPosition = localGround;
            // Rotation is reset every time, so the attach's up always matches the player's up.
            state.FeetAttach.localRotation = Quaternion.identity;
        }
        private static Transform GetEquippedShieldTransform(Player player)
        {
            GameObject shieldObj = GetEquippedShieldObject(player);
            return shieldObj != null ? shieldObj.transform : null;
        }

        /// <summary>
        /// Returns the hand instance only when the active sled item is, by reference, the player's
        /// left or right item; otherwise null.
        /// </summary>
        private static GameObject GetEquippedShieldObject(Player player)
        {
            VisEquipment vis = player.m_visEquipment;
            if (vis == null)
            {
                return null;
            }

            ItemDrop.ItemData activeItem = GetActiveShieldItem(player);
            // Reference equality is used because the item must be the exact equipped object, not
            // just an equal one.
            if (activeItem != null && ReferenceEquals(activeItem, player.m_leftItem))
            {
                return vis.m_leftItemInstance;
            }

            if (activeItem != null && ReferenceEquals(activeItem, player.m_rightItem))
            {
                return vis.m_rightItemInstance;
            }

            return null;
        }

        private static Transform FindRemoteShieldMesh(Player player, string prefabHint)
        {
            // A plain reference check on the player, bypassing Unity's overloaded null comparison.
            VisEquipment vis = ReferenceEquals(player, null) ? null : player.m_visEquipment;
            if (vis == null)
            {
                return null;
            }

            ItemDrop.ItemData hint = SledItems.ResolvePrefabItem(prefabHint);
            // For a two-handed hint, the item type chooses the hand: the left-hand type uses the
            // left instance, anything else the right.
            if (SledItems.IsTwoHandedWeapon(hint))
            {
                GameObject weaponInstance = hint.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
                    ? vis.m_leftItemInstance
                    : vis.m_rightItemInstance;
                return weaponInstance != null ? weaponInstance.transform : null;
            }

            // Without a two-handed hint, the left-hand instance is tried first, then the right.
            if (vis.m_leftItemInstance != null)
            {
                return vis.m_leftItemInstance.transform;
            }

            if (vis.m_rightItemInstance != null)
            {
                return vis.m_rightItemInstance.transform;
            }

            return null;
        }

        /// <summary>
        /// Turns an instance name into a prefab name, and returns an empty string for null or
        /// unnamed transforms.
        /// </summary>
        private static string ResolvePrefabFromTransform(Transform transform)
        {
            if (transform == null)
            {
                return string.Empty;
            }

            string name = transform.name;
            if (string.IsNullOrEmpty(name))
            {
                return string.Empty;
            }

            // Names containing "attach" but not "shield" are treated as generic mount objects and
            // give an empty prefab.
            if (ContainsShieldKey(name, "attach") && !ContainsShieldKey(name, "shield"))
            {
                return string.Empty;
            }

            // For example, "ShieldWood(Clone)" becomes "ShieldWood".
            if (name.EndsWith("(Clone)", StringComparison.Ordinal))
            {
                name = name.Substring(0, name.Length - "(Clone)".Length).TrimEnd();
            }

            return name;
        }
    }
}
