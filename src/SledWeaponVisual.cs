/*
 * Draws the player's equipped weapon as a pair of skis at the feet by reusing the weapon's own
 * skinned renderers instead of spawning a copy. TryCreate builds a rig under the feet and creates
 * proxy transforms for every bone under either hand. It then points each affected renderer at
 * those proxies. Update must run every frame to move the two hand proxies to the foot bones.
 * Dispose puts each renderer's original bones, root, bounds and offscreen flag back and destroys
 * the rig, so calls run TryCreate, then Update repeatedly, then Dispose once.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ShieldSledding
{
    // Renders the players actual weapon mesh under the feet without creating a second weapon item.
    internal sealed class SledWeaponVisual : IDisposable
    {
        /// <summary>
        /// One backup per renderer whose bone array was changed; Dispose reads these to undo the
        /// rebinding.
        /// </summary>
        private readonly List<SkinBackup> _skins = new List<SkinBackup>();
        /// <summary>
        /// Maps each real bone to its single proxy, so bones shared by several renderers or reached
        /// again while walking up a parent chain reuse one proxy.
        /// </summary>
        private readonly Dictionary<Transform, Transform> _proxies = new Dictionary<Transform, Transform>();
        private Transform _source;
        private Transform _rig, _leftHand, _rightHand, _leftFoot, _rightFoot, _leftToes, _rightToes, _leftSki, _rightSki;
        /// <summary>
        /// Subtracted from the configured ski height in PlaceSki, so a SkiHeight of 0 puts the ski
        /// root 0.08 units below the foot bone.
        /// </summary>
        private const float AnkleToSole = .08f;

        /// <summary>
        /// Returns the equipped item passed to TryCreate, not the rig.
        /// </summary>
        internal Transform Transform { get { return _source; } }

        /// <summary>
        /// Returns null when the item has no skinned renderer, the animator is missing or not
        /// humanoid, a hand or foot bone is missing, or no renderer uses a bone under a hand. Toe
        /// bones may be null because PlaceSki has a fallback direction.
        /// </summary>
        internal static SledWeaponVisual TryCreate(Player player, Transform equipped, string prefab, Transform feet)
        {
            if (!equipped || !equipped.GetComponentInChildren<SkinnedMeshRenderer>(true)) return null;
            var animator = player.m_animator;
            if (!animator || !animator.isHuman) return null;
            var visual = new SledWeaponVisual
            {
                _source = equipped,
                _leftHand = animator.GetBoneTransform(HumanBodyBones.LeftHand),
                _rightHand = animator.GetBoneTransform(HumanBodyBones.RightHand),
                _leftFoot = animator.GetBoneTransform(HumanBodyBones.LeftFoot),
                _rightFoot = animator.GetBoneTransform(HumanBodyBones.RightFoot),
                _leftToes = animator.GetBoneTransform(HumanBodyBones.LeftToes),
                _rightToes = animator.GetBoneTransform(HumanBodyBones.RightToes)
            };
            if (!visual._leftHand || !visual._rightHand || !visual._leftFoot || !visual._rightFoot) return null;
            visual._rig = new GameObject("ShieldSurfer_WeaponSkis").transform;
            // Passing false keeps the rig at the feet transform's local origin.
            visual._rig.SetParent(feet, false);
            // The two hand proxies are made first so they sit directly under the rig as the ski
            // roots that PlaceSki moves.
            visual._leftSki = visual.CreateProxy(visual._leftHand);
            visual._rightSki = visual.CreateProxy(visual._rightHand);
            try
            {
                foreach (var renderer in equipped.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    var original = renderer.bones;
                    // A copy is edited so the untouched original array can be stored for
                    // restoring.
                    var rebound = (Transform[])original.Clone();
                    bool changed = false;
                    for (int i = 0; i < rebound.Length; i++)
                    {
                        var bone = original[i]; if (!bone) continue;
                        // IsChildOf also holds for the hand itself, so hand bones map to the hand
                        // proxies; bones outside both hands keep their real transforms.
                        if (!bone.IsChildOf(visual._leftHand) && !bone.IsChildOf(visual._rightHand)) continue;
                        // For a bone deep under a hand, CreateProxy recurses up the parent chain
                        // and builds any missing proxies up to the hand proxy.
                        rebound[i] = visual.CreateProxy(bone); changed = true;
                    }
                    if (!changed) continue;
                    // The backup is taken before any renderer field is changed.
                    visual._skins.Add(new SkinBackup { Renderer = renderer, Bones = original, Root = renderer.rootBone, Bounds = renderer.localBounds, UpdateOffscreen = renderer.updateWhenOffscreen });
                    renderer.bones = rebound; renderer.rootBone = visual._rig; renderer.updateWhenOffscreen = true;
                    // The bones now sit at the feet, far from the original bounds, so an 8-unit
                    // box around the rig origin keeps the mesh from being culled.
                    renderer.localBounds = new Bounds(Vector3.zero, Vector3.one * 8f);
                }
                // Nothing was rebound, so the empty rig is destroyed and null is returned.
                if (visual._skins.Count == 0) { visual.Dispose(); return null; }
                // One placement now, so the skis are not drawn at the rig origin on the first
                // frame.
                visual.Update(); return visual;
            }
            catch { visual.Dispose(); throw; }
        }

        /// <summary>
        /// Hand bones become rig children at identity pose. Every other bone copies its local
        /// position, rotation and scale under its parent's proxy, so the weapon keeps its shape
        /// relative to the hand. Recursion ends at a hand because only bones inside a hand
        /// hierarchy are passed in.
        /// </summary>
        private Transform CreateProxy(Transform bone)
        {
            Transform proxy;
            if (_proxies.TryGetValue(bone, out proxy)) return proxy;
            proxy = new GameObject("ShieldSurfer_Ski_" + bone.name).transform;
            // Registered before recursing, so a repeat lookup during the same build returns this
            // proxy.
            _proxies.Add(bone, proxy);
            bool isHand = bone == _leftHand || bone == _rightHand;
            proxy.SetParent(isHand ? _rig : CreateProxy(bone.parent), false);
            proxy.localPosition = isHand ? Vector3.zero : bone.localPosition;
            proxy.localRotation = isHand ? Quaternion.identity : bone.localRotation;
            proxy.localScale = bone.localScale;
            return proxy;
        }

        internal void Update()
        {
            // After Dispose the rig is null, so late calls do nothing.
            if (!_rig) return;
            PlaceSki(_leftSki, _leftHand, _leftFoot, _leftToes, true);
            PlaceSki(_rightSki, _rightHand, _rightFoot, _rightToes, false);
        }

        /// <summary>
        /// Forward is the foot-to-toes direction flattened onto the rig's up plane, and side is up
        /// crossed with forward. The ski root goes to foot + up × (SkiHeight − 0.08) + side ×
        /// offset.x + forward × offset.y. For example, SkiHeight 0.1 with a zero offset places it
        /// 0.02 above the foot bone. LookRotation aims the ski's local z along up, and its local y
        /// along side for the left foot or along −side for the right.
        /// </summary>
        private void PlaceSki(Transform ski, Transform hand, Transform foot, Transform toes, bool left)
        {
            if (!ski || !foot || !hand) return;
            Vector3 up = _rig.up;
            Vector3 forward = toes ? Vector3.ProjectOnPlane(toes.position - foot.position, up) : Vector3.zero;
            // A missing toe bone, or a foot-to-toe vector shorter than 0.01 once flattened, falls
            // back to the rig's forward.
            if (forward.sqrMagnitude < .0001f) forward = _rig.forward;
            forward.Normalize(); Vector3 side = Vector3.Cross(up, forward).normalized;
            var offset = VisualPlacementConfig.SkiOffset(left);
            ski.SetPositionAndRotation(foot.position + up * (VisualPlacementConfig.SkiHeight - AnkleToSole) + side * offset.x + forward * offset.y,
                Quaternion.LookRotation(up, left ? side : -side));
            // Dividing the hand's world scale by the rig's world scale, axis by axis, makes the
            // ski match the hand's size in the world.
            var rigScale = _rig.lossyScale; var handScale = hand.lossyScale;
            ski.localScale = new Vector3(SafeScale(handScale.x, rigScale.x), SafeScale(handScale.y, rigScale.y), SafeScale(handScale.z, rigScale.z));
        }

        /// <summary>
        /// A parent scale near zero gives 1 to avoid dividing by zero.
        /// </summary>
        private static float SafeScale(float value, float parent) { return Mathf.Abs(parent) > .00001f ? value / parent : 1f; }

        /// <summary>
        /// Renderers that were destroyed in the meantime are skipped. Destroying the rig takes
        /// every proxy with it because all proxies hang under it. A second call finds empty lists
        /// and a null rig and does nothing.
        /// </summary>
        public void Dispose()
        {
            foreach (var backup in _skins)
            {
                if (!backup.Renderer) continue;
                backup.Renderer.bones = backup.Bones; backup.Renderer.rootBone = backup.Root; backup.Renderer.localBounds = backup.Bounds; backup.Renderer.updateWhenOffscreen = backup.UpdateOffscreen;
            }
            _skins.Clear(); _proxies.Clear();
            if (_rig) UnityEngine.Object.Destroy(_rig.gameObject); _rig = null;
        }

        /// <summary>
        /// Stores a renderer's original values from before the rebinding.
        /// </summary>
        private sealed class SkinBackup { internal SkinnedMeshRenderer Renderer; internal Transform[] Bones; internal Transform Root; internal Bounds Bounds; internal bool UpdateOffscreen; }
    }
}
