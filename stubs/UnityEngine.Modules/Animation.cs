// Stand-in for the Unity engine's animation: Animator (avatar, controller, culling, humanoid bone lookup), Avatar
// with its HumanDescription (humanoid bone -> transform name, skeleton names), AvatarBuilder, AnimationClip,
// RuntimeAnimatorController, AvatarMask and the humanoid enums. Clips are blank placeholders: nothing is posed.
// GetBoneTransform finds, under the animator, the transform whose name the avatar maps to the bone, so a copied
// skeleton with the same names answers the same way.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }

    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
        LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand,
        LeftToes, RightToes, LeftEye, RightEye, Jaw,
        LeftThumbProximal, LeftThumbIntermediate, LeftThumbDistal, LeftIndexProximal, LeftIndexIntermediate, LeftIndexDistal,
        LeftMiddleProximal, LeftMiddleIntermediate, LeftMiddleDistal, LeftRingProximal, LeftRingIntermediate, LeftRingDistal,
        LeftLittleProximal, LeftLittleIntermediate, LeftLittleDistal,
        RightThumbProximal, RightThumbIntermediate, RightThumbDistal, RightIndexProximal, RightIndexIntermediate, RightIndexDistal,
        RightMiddleProximal, RightMiddleIntermediate, RightMiddleDistal, RightRingProximal, RightRingIntermediate, RightRingDistal,
        RightLittleProximal, RightLittleIntermediate, RightLittleDistal,
        UpperChest, LastBone
    }

    public enum AvatarMaskBodyPart { Root, Body, Head, LeftLeg, RightLeg, LeftArm, RightArm, LeftFingers, RightFingers, LeftFootIK, RightFootIK, LeftHandIK, RightHandIK, LastBodyPart }

    public struct SkeletonBone
    {
        public string name;
        public Vector3 position;
        public Quaternion rotation;
        public Vector3 scale;
    }

    public struct HumanBone
    {
        /// <summary>Name of the transform in the model.</summary>
        public string boneName;
        /// <summary>Name of the humanoid bone (a HumanBodyBones name, e.g. "LeftHand").</summary>
        public string humanName;
    }

    public struct HumanDescription
    {
        public HumanBone[] human;
        public SkeletonBone[] skeleton;
    }

    public class Avatar : Object
    {
        internal HumanDescription description;
        public HumanDescription humanDescription => description;
        public bool isValid => description.human != null || description.skeleton != null;
        public bool isHuman => description.human != null && description.human.Length > 0;

        internal string BoneName(HumanBodyBones bone)
        {
            if (description.human == null) return null;
            string human = bone.ToString();
            foreach (HumanBone b in description.human) if (b.humanName == human) return b.boneName;
            return null;
        }
    }

    public static class AvatarBuilder
    {
        /// <summary>
        /// The description is stored with no check, so any human or skeleton array gives an avatar
        /// that reports isValid, and a non-empty human array makes it isHuman. Unity validates the
        /// hierarchy and mapping and returns an invalid avatar when they do not fit.
        /// </summary>
        public static Avatar BuildHumanAvatar(GameObject go, HumanDescription humanDescription) =>
            new Avatar { name = go ? go.name : "", description = humanDescription };
    }

    public class AnimationClip : Object
    {
        /// <summary>
        /// Both are settable here; in Unity a clip's isLooping and length are read-only and come
        /// from its settings and curves.
        /// </summary>
        public bool isLooping { get; set; }
        public float length { get; set; }
    }

    public class RuntimeAnimatorController : Object
    {
        /// <summary>
        /// Settable here; in Unity this list is read-only and comes from the controller asset.
        /// </summary>
        public AnimationClip[] animationClips { get; set; } = Array.Empty<AnimationClip>();
    }

    public class AvatarMask : Object
    {
        private readonly bool[] parts = new bool[(int)AvatarMaskBodyPart.LastBodyPart];
        public AvatarMask() { for (int i = 0; i < parts.Length; i++) parts[i] = true; }
        public void SetHumanoidBodyPartActive(AvatarMaskBodyPart index, bool value) => parts[(int)index] = value;
    }

    public class Animator : Behaviour
    {
        public Avatar avatar { get; set; }
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public bool isHuman => avatar && avatar.isHuman;
        public bool isInitialized => avatar && avatar.isValid && isActiveAndEnabled;
        /// <summary>Stand-in state: seconds of animation advanced through Update(deltaTime).</summary>
        public float updatedTime { get; private set; }

        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            if (!isHuman || humanBoneId < 0 || humanBoneId >= HumanBodyBones.LastBone) return null;
            string boneName = avatar.BoneName(humanBoneId);
            return string.IsNullOrEmpty(boneName) ? null : FindDescendant(transform, boneName);
        }

        public void Update(float deltaTime)
        {
            if (isInitialized) updatedTime += deltaTime;
        }

        private static Transform FindDescendant(Transform root, string boneName)
        {
            var queue = new Queue<Transform>();
            queue.Enqueue(root);
            while (queue.Count > 0)
            {
                Transform t = queue.Dequeue();
                if (t.gameObject.name == boneName) return t;
                for (int i = 0; i < t.childCount; i++) queue.Enqueue(t.GetChild(i));
            }
            return null;
        }
    }
}
