/*
 * Drives the local player's humanoid bones from a hidden copy of their skeleton while a pose is
 * requested, then returns control to the player's own animator. SetActive and Stop route each
 * request to UpdatePose on a per-player component. The first active call builds a manually ticked
 * playable graph on a separate Animator attached to the copy. That graph plays the crouch idle
 * clip over the whole body, with the sneak-walk clip layered over the arms only. Each later call
 * advances the graph, copies the sampled local bone transforms onto the real bones, then applies
 * yaw, lean and height offsets.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace ShieldSledding
{
    /// <summary>
    /// Samples the crouch idle and sneak-walk arm clips onto the local player's
    /// humanoid bones while sledding.
    /// </summary>
    [DisallowMultipleComponent]
    internal sealed class SledPose : MonoBehaviour
    {
        /// <summary>
        /// These names are matched exactly against the clip names in the player's animator
        /// controller. StartPose throws if either clip is missing or does not loop.
        /// </summary>
        internal const string IdleClipName = "Crouch Idle";
        internal const string ArmsClipName = "Sneak walk";
        /// <summary>
        /// Playback speed of the arms layer; the idle layer's speed is set to 1.0 separately.
        /// </summary>
        internal const double ArmsPlaybackSpeed = 1.0;

        private Animator animator;
        /// <summary>
        /// Each live component joins this set in Awake and leaves it in OnDestroy, so StopAll can
        /// tear down every sampler at once.
        /// </summary>
        private static readonly HashSet<SledPose> Instances = new HashSet<SledPose>();
        /// <summary>
        /// Filled in StartPose with one entry per humanoid bone found on both animators. StopPose
        /// writes back the recorded values and then clears it.
        /// </summary>
        private readonly List<BonePair> bones = new List<BonePair>();
        private Animator sampler;
        private Transform riderHips;
        private Transform riderLeftFoot;
        private Transform riderRightFoot;
        private Transform riderSpine;
        /// <summary>
        /// Controller the clips were looked up from. If the player's controller changes, the
        /// running pose is treated as stale and the clips are looked up again.
        /// </summary>
        private RuntimeAnimatorController clipController;
        private AnimationClip idleClip;
        private AnimationClip armsClip;
        private GameObject samplerRoot;
        private AvatarMask armsMask;
        private PlayableGraph graph;
        /// <summary>
        /// True only between a successful StartPose and the next StopPose.
        /// </summary>
        private bool active;
        /// <summary>
        /// Set after any exception in the pose path so UpdatePose stops retrying every frame. It is
        /// cleared only when the pose is switched off through UpdatePose.
        /// </summary>
        private bool failedThisRun;

        private void Awake()
        {
            Instances.Add(this);
        }

        private void OnDestroy()
        {
            // Passes refreshNativePose false, so no Animator.Update is issued while this component
            // is being destroyed.
            StopPose(refreshNativePose: false);
            Instances.Remove(this);
        }

        /// <summary>
        /// Does nothing for a null player or on a dedicated server. A component is added only when
        /// the pose is being turned on, so switching off a player that never posed adds nothing. A
        /// dead player is treated as a request to stop.
        /// </summary>
        internal static void SetActive(Player player, bool poseActive)
        {
            if (player == null || Utility.IsDedicatedServer())
            {
                return;
            }

            SledPose component = player.GetComponent<SledPose>();
            if (component == null && !poseActive)
            {
                return;
            }

            if (component == null)
            {
                component = player.gameObject.AddComponent<SledPose>();
            }

            component.UpdatePose(player, poseActive && !player.IsDead());
        }

        internal static void Stop(Player player)
        {
            if (player != null)
            {
                // Unlike SetActive, this never adds a component and does not check for a dedicated
                // server.
                player.GetComponent<SledPose>()?.UpdatePose(player, poseActive: false);
            }
        }

        /// <summary>
        /// Stops every registered pose and refreshes each native pose. failedThisRun and the
        /// Instances set are left unchanged.
        /// </summary>
        internal static void StopAll()
        {
            foreach (SledPose pose in Instances)
            {
                if (pose != null)
                {
                    pose.StopPose(refreshNativePose: true);
                }
            }
        }

        /// <summary>
        /// Selects the body parts the arms layer may drive: both arms and the fingers of both
        /// hands. Every other part keeps the idle layer's pose.
        /// </summary>
        internal static bool IsArmPart(AvatarMaskBodyPart part)
        {
            return part == AvatarMaskBodyPart.LeftArm
                || part == AvatarMaskBodyPart.RightArm
                || part == AvatarMaskBodyPart.LeftFingers
                || part == AvatarMaskBodyPart.RightFingers;
        }

        /// <summary>
        /// Turning the pose off restores the bones and clears the failure flag, so a later run can
        /// try again. When the pose is on, a running sampler is discarded if the player's animator,
        /// avatar or controller changed, or if the copy or graph is gone. It is then rebuilt
        /// further down in the same call.
        /// </summary>
        private void UpdatePose(Player player, bool poseActive)
        {
            if (!poseActive)
            {
                StopPose(refreshNativePose: true);
                failedThisRun = false;
                return;
            }

            Animator target = player.m_animator;
            if (active)
            {
                bool stale = target == null
                    || animator != target
                    || sampler == null
                    || samplerRoot == null
                    || !graph.IsValid()
                    || sampler.avatar != target.avatar
                    || animator.runtimeAnimatorController != clipController;
                if (stale)
                {
                    StopPose(refreshNativePose: true);
                }
            }

            // A disabled or uninitialized animator skips this frame without marking a failure, so
            // the pose is attempted again on the next call.
            if (failedThisRun || target == null || !target.isActiveAndEnabled || !target.isInitialized)
            {
                return;
            }

            try
            {
                if (!active)
                {
                    StartPose(target);
                }

                // The copy follows the player's world transform every frame. Its scale comes from
                // lossyScale because the copy has no parent.
                samplerRoot.transform.SetPositionAndRotation(
                    animator.transform.position,
                    animator.transform.rotation);
                samplerRoot.transform.localScale = animator.transform.lossyScale;
                // Because the graph uses manual time mode, the clips advance only here, by the
                // frame's delta time.
                graph.Evaluate(Time.deltaTime);

                // Only local position and rotation are copied; the real bones' scale is left as it
                // is. Because this copy resets the bones every frame, the offsets applied below do
                // not accumulate.
                for (int i = 0; i < bones.Count; i++)
                {
                    BonePair pair = bones[i];
                    if (pair.Target != null && pair.Sample != null)
                    {
                        pair.Target.localPosition = pair.Sample.localPosition;
                        pair.Target.localRotation = pair.Sample.localRotation;
                    }
                }

                // These run after the bone copy, which would otherwise overwrite them. The lean
                // reads the configured yaw, and the height shift comes last.
                ApplyRiderYaw();
                ApplyTorsoLean();
                ApplyRiderHeight();
            }
            catch (Exception exc)
            {
                // Any failure ends the pose for this run and falls back to the native animation
                // until the pose is switched off and on again.
                StopPose(refreshNativePose: true);
                failedThisRun = true;
                Plugin.Log?.LogWarning(
                    "Shield Sledding: crouch/sneak pose unavailable; using native animation. " + exc.Message);
            }
        }

        /// <summary>
        /// Throws InvalidOperationException when a prerequisite is missing, and UpdatePose catches
        /// it. If it throws after the copy, mask or graph exists, the StopPose in that catch
        /// removes them, because StopPose checks them even while active is false.
        /// </summary>
        private void StartPose(Animator target)
        {
            if (!target.isHuman || target.avatar == null || target.runtimeAnimatorController == null)
            {
                throw new InvalidOperationException("Player humanoid animator is not available.");
            }

            animator = target;
            // Clip lookup is cached per controller. If several clips share a name, the last one
            // listed wins.
            if (clipController != target.runtimeAnimatorController || idleClip == null || armsClip == null)
            {
                clipController = target.runtimeAnimatorController;
                idleClip = null;
                armsClip = null;
                foreach (AnimationClip clip in clipController.animationClips)
                {
                    if (clip.name == IdleClipName)
                    {
                        idleClip = clip;
                    }
                    else if (clip.name == ArmsClipName)
                    {
                        armsClip = clip;
                    }
                }
            }

            if (idleClip == null || armsClip == null || !idleClip.isLooping || !armsClip.isLooping)
            {
                throw new InvalidOperationException("Looping Crouch Idle / Sneak walk clips were not found.");
            }

            samplerRoot = new GameObject("ShieldSledding_PoseSampler")
            {
                hideFlags = HideFlags.HideAndDontSave
            };
            // Kept inactive while the hierarchy and Animator are assembled; it is activated just
            // before the graph first plays.
            samplerRoot.SetActive(false);

            // The sampler copies only the skeleton transforms, without renderers,
            // keeping the hierarchy and local transforms so sampled values map
            // one-to-one onto the player's bones.
            CopyTransformHierarchy(target.transform, samplerRoot.transform, FindSkeletonTransforms(target));

            samplerRoot.transform.SetPositionAndRotation(
                target.transform.position,
                target.transform.rotation);
            samplerRoot.transform.localScale = target.transform.lossyScale;

            sampler = samplerRoot.AddComponent<Animator>();
            // Sharing the player's avatar lets sampler.GetBoneTransform resolve humanoid bones in
            // the copy, which keeps the original transform names.
            sampler.avatar = target.avatar;
            // AlwaysAnimate keeps the Animator evaluating even though the copy has no renderers.
            // Root motion is off, so the copy's root is placed only by this component.
            sampler.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            sampler.applyRootMotion = false;

            armsMask = new AvatarMask
            {
                name = "ShieldSledding_ArmsOnly",
                hideFlags = HideFlags.HideAndDontSave
            };
            // Every humanoid body part is set explicitly, so the mask enables the four arm parts
            // and disables all others, including the root.
            for (int part = 0; part < (int)AvatarMaskBodyPart.LastBodyPart; part++)
            {
                armsMask.SetHumanoidBodyPartActive((AvatarMaskBodyPart)part, IsArmPart((AvatarMaskBodyPart)part));
            }

            graph = PlayableGraph.Create("ShieldSledding_CrouchSneakSampler");
            graph.SetTimeUpdateMode(DirectorUpdateMode.Manual);
            // Layer 0 plays the idle clip at full weight over the whole body. Layer 1 overrides
            // it, rather than adding to it, with the sneak-walk clip, limited to the arms by the
            // mask.
            AnimationLayerMixerPlayable mixer = AnimationLayerMixerPlayable.Create(graph, 2);
            AnimationClipPlayable idlePlayable = AnimationClipPlayable.Create(graph, idleClip);
            AnimationClipPlayable armsPlayable = AnimationClipPlayable.Create(graph, armsClip);
            // IK is disabled on both clips so the sample is the raw clip pose.
            idlePlayable.SetApplyFootIK(false);
            idlePlayable.SetApplyPlayableIK(false);
            armsPlayable.SetApplyFootIK(false);
            armsPlayable.SetApplyPlayableIK(false);
            idlePlayable.SetSpeed(1.0);
            armsPlayable.SetSpeed(ArmsPlaybackSpeed);
            // An infinite duration keeps the clips from being treated as finished while their
            // looping time wraps.
            idlePlayable.SetDuration(double.PositiveInfinity);
            armsPlayable.SetDuration(double.PositiveInfinity);
            graph.Connect(idlePlayable, 0, mixer, 0);
            graph.Connect(armsPlayable, 0, mixer, 1);
            mixer.SetInputWeight(0, 1f);
            mixer.SetInputWeight(1, 1f);
            mixer.SetLayerAdditive(1, false);
            mixer.SetLayerMaskFromAvatarMask(1, armsMask);

            AnimationPlayableOutput output = AnimationPlayableOutput.Create(graph, "ShieldSledding_SamplerOutput", sampler);
            output.SetSourcePlayable(mixer);
            samplerRoot.SetActive(true);
            graph.Play();
            // Evaluating at time zero poses the copy before the first per-frame evaluation.
            graph.Evaluate(0f);

            // Each pair records the real bone's current local position and rotation, which
            // StopPose writes back. A humanoid bone missing from either rig is skipped.
            bones.Clear();
            for (int bone = 0; bone < (int)HumanBodyBones.LastBone; bone++)
            {
                Transform nativeBone = target.GetBoneTransform((HumanBodyBones)bone);
                Transform sampledBone = sampler.GetBoneTransform((HumanBodyBones)bone);
                if (nativeBone != null && sampledBone != null)
                {
                    bones.Add(new BonePair
                    {
                        Target = nativeBone,
                        Sample = sampledBone,
                        OriginalPosition = nativeBone.localPosition,
                        OriginalRotation = nativeBone.localRotation
                    });
                }
            }

            if (bones.Count == 0)
            {
                throw new InvalidOperationException("Player's humanoid bones could not be sampled.");
            }

            // Cached for the offset passes. Any of these may be null, and each offset method then
            // returns early.
            riderHips = target.GetBoneTransform(HumanBodyBones.Hips);
            riderLeftFoot = target.GetBoneTransform(HumanBodyBones.LeftFoot);
            riderRightFoot = target.GetBoneTransform(HumanBodyBones.RightFoot);
            riderSpine = target.GetBoneTransform(HumanBodyBones.Spine);

            // Set last, so a throw anywhere above leaves active false.
            active = true;
            Plugin.Log?.LogInfo(
                "Shield Sledding: isolated crouch/sneak sampler enabled, " + bones.Count + " bones, arms 1x.");
        }

        /// <summary>
        /// Turns the rider around the midpoint between the feet by the configured
        /// yaw, moving the whole hips subtree. Applied after the pose sampler has
        /// evaluated so the rotation is not overwritten.
        /// </summary>
        private void ApplyRiderYaw()
        {
            if (riderHips == null || riderLeftFoot == null || riderRightFoot == null)
            {
                return;
            }

            float yaw = ConfigManager.RiderYawDegrees.Value;
            // A yaw of approximately zero skips the work.
            if (Mathf.Approximately(yaw, 0f))
            {
                return;
            }

            // Example, with the character upright: a yaw of 90, a feet midpoint at the origin and
            // hips at (0, 1, 0.2) move the hips to (0.2, 1, 0) and turn them 90 degrees. All child
            // bones follow the hips.
            Vector3 pivot = (riderLeftFoot.position + riderRightFoot.position) * 0.5f;
            Quaternion rotation = Quaternion.AngleAxis(yaw, animator.transform.up);
            riderHips.SetPositionAndRotation(
                pivot + rotation * (riderHips.position - pivot),
                rotation * riderHips.rotation);
        }

        /// <summary>
        /// Pitches the spine forward by the configured lean around the rider's
        /// yawed right axis.
        /// </summary>
        private void ApplyTorsoLean()
        {
            if (riderSpine == null)
            {
                return;
            }

            float lean = ConfigManager.TorsoForwardLeanDegrees.Value;
            if (Mathf.Approximately(lean, 0f))
            {
                return;
            }

            // Rebuilds the same yaw rotation from config instead of reading the hips. The pitch
            // axis therefore matches the configured yaw even when ApplyRiderYaw returned early
            // because a foot bone was missing.
            Vector3 pitchAxis = Quaternion.AngleAxis(
                ConfigManager.RiderYawDegrees.Value,
                animator.transform.up) * animator.transform.right;
            // The rotation is applied in world space, so the spine's child bones lean with it.
            riderSpine.rotation = Quaternion.AngleAxis(lean, pitchAxis) * riderSpine.rotation;
        }

        /// <summary>
        /// Moves the sampled hips along the character's up axis by the configured
        /// rider height offset.
        /// </summary>
        private void ApplyRiderHeight()
        {
            if (riderHips == null)
            {
                return;
            }

            // The configured value passes through VisualPlacementConfig.RiderHeight. The result is
            // applied as a world-space distance along the character's up axis.
            float offset = VisualPlacementConfig.RiderHeight(ConfigManager.RiderHeightOffset.Value);
            riderHips.position += animator.transform.up * offset;
        }

        /// <summary>
        /// Collects the transforms to copy: the animator root, each humanoid bone, each transform
        /// whose name appears in the avatar's skeleton description, and every ancestor of those up
        /// to the root. This leaves the copied hierarchy with no gaps.
        /// </summary>
        private static HashSet<Transform> FindSkeletonTransforms(Animator target)
        {
            HashSet<Transform> keep = new HashSet<Transform> { target.transform };
            void KeepWithParents(Transform bone)
            {
                // Walks upward from the bone and stops at the animator root, which is already in
                // the set; a null bone adds nothing.
                for (; bone != null && bone != target.transform; bone = bone.parent)
                {
                    keep.Add(bone);
                }
            }

            for (int bone = 0; bone < (int)HumanBodyBones.LastBone; bone++)
            {
                KeepWithParents(target.GetBoneTransform((HumanBodyBones)bone));
            }

            SkeletonBone[] humanSkeleton = target.avatar.humanDescription.skeleton;
            if (humanSkeleton != null)
            {
                // Matching uses exact, case-sensitive names.
                HashSet<string> boneNames = new HashSet<string>(StringComparer.Ordinal);
                foreach (SkeletonBone bone in humanSkeleton)
                {
                    boneNames.Add(bone.name);
                }

                // includeInactive also finds transforms under inactive objects, so matching names
                // there are kept too.
                foreach (Transform transform in target.GetComponentsInChildren<Transform>(includeInactive: true))
                {
                    if (boneNames.Contains(transform.name))
                    {
                        KeepWithParents(transform);
                    }
                }
            }

            return keep;
        }

        /// <summary>
        /// Recreates under destination each child of source that is in the skeleton set, copying
        /// its name and local position, rotation and scale, then recurses. A child outside the set
        /// is skipped with its whole subtree. Because the set holds all ancestors of kept bones, no
        /// kept bone is lost this way.
        /// </summary>
        private static void CopyTransformHierarchy(
            Transform source,
            Transform destination,
            HashSet<Transform> skeleton)
        {
            for (int child = 0; child < source.childCount; child++)
            {
                Transform sourceChild = source.GetChild(child);
                if (!skeleton.Contains(sourceChild))
                {
                    continue;
                }

                GameObject copy = new GameObject(sourceChild.name)
                {
                    hideFlags = HideFlags.HideAndDontSave
                };
                Transform destinationChild = copy.transform;
                destinationChild.SetParent(destination, false);
                destinationChild.localPosition = sourceChild.localPosition;
                destinationChild.localRotation = sourceChild.localRotation;
                destinationChild.localScale = sourceChild.localScale;
                CopyTransformHierarchy(sourceChild, destinationChild, skeleton);
            }
        }

        private void StopPose(bool refreshNativePose)
        {
            // Returns at once when nothing is active, built or valid, so repeated calls are
            // harmless.
            if (!active && samplerRoot == null && !graph.IsValid())
            {
                return;
            }

            // Captured before clearing, so the native refresh below runs only if a pose was
            // actually applied.
            bool wasActive = active;
            active = false;
            // The bone values recorded at start are written back before teardown, so the real
            // bones are not left in the last sampled pose.
            for (int i = 0; i < bones.Count; i++)
            {
                BonePair pair = bones[i];
                if (pair.Target != null)
                {
                    pair.Target.localPosition = pair.OriginalPosition;
                    pair.Target.localRotation = pair.OriginalRotation;
                }
            }

            bones.Clear();

            if (graph.IsValid())
            {
                graph.Destroy();
            }
            // Reset to default so later graph.IsValid() checks report false.
            graph = default;

            if (samplerRoot != null)
            {
                samplerRoot.SetActive(false);
                // Object.Destroy takes effect at the end of the frame, so the copy is deactivated
                // first to stop it animating now.
                UnityEngine.Object.Destroy(samplerRoot);
            }

            if (armsMask != null)
            {
                UnityEngine.Object.Destroy(armsMask);
            }

            samplerRoot = null;
            sampler = null;
            armsMask = null;
            riderHips = null;
            riderLeftFoot = null;
            riderRightFoot = null;
            riderSpine = null;

            // A zero-length Animator.Update re-poses the real bones from the player's own
            // controller immediately. A failure here is only logged.
            if (wasActive && refreshNativePose && animator != null && animator.isActiveAndEnabled && animator.isInitialized)
            {
                try
                {
                    animator.Update(0f);
                }
                catch (Exception exc)
                {
                    Plugin.Log?.LogWarning("Shield Sledding: native pose refresh: " + exc.Message);
                }
            }
        }

        /// <summary>
        /// Links a real bone to its copy in the sampler and holds the real bone's local position
        /// and rotation from when the pose started.
        /// </summary>
        private struct BonePair
        {
            internal Transform Target;
            internal Transform Sample;
            internal Vector3 OriginalPosition;
            internal Quaternion OriginalRotation;
        }
    }
}
