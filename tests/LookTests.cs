/*
 * Tests the rider's look. While armed and riding, the shield moves under a feet attach point, the
 * hips are raised and turned and the spine bent as configured, and all of it is restored when
 * idle. A two-handed weapon becomes two skis under the feet. Find also searches inactive children.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace ShieldSledding.Tests;

public class LookTests : HostTest
{
    private static Transform Find(Component root, string name) =>
        root.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);

    [Fact]
    public void ShieldHangsAtTheFeetInTheVisualsPoseWhileArmedAndRidingThenReturnsToTheHand()
    {
        _ = Host;
        // These values make the expected pose easy to compute: the hips should rise by 0.3 + 0.1,
        // turn by -30° and bend forward by 20°.
        ConfigManager.RiderHeightOffset.Value = 0.3f;
        VisualPlacementConfig.SharedHeightOffset.Value = 0.1f;
        ConfigManager.TorsoForwardLeanDegrees.Value = 20f;
        ConfigManager.RiderYawDegrees.Value = -30f;
        Player player = OnSlope(30f);
        GameObject shield = player.m_visEquipment.m_leftItemInstance;
        Transform leftHand = player.m_animator.GetBoneTransform(HumanBodyBones.LeftHand);
        Transform hips = player.m_animator.GetBoneTransform(HumanBodyBones.Hips);
        Transform spine = player.m_animator.GetBoneTransform(HumanBodyBones.Spine);
        // At rest, the shield's parent is an attach point whose own parent is the left-hand bone.
        Assert.Same(leftHand, shield.transform.parent.parent);

        Host.JumpAndArm();
        Host.Step(0.05f);
        Assert.Equal(SledState.Armed, ShieldSledController.Instance.State);
        Assert.Equal("ShieldSledding_FeetAttach", shield.transform.parent.name);

        Host.Step(1.5f);
        Assert.Equal(SledState.Sledding, ShieldSledController.Instance.State);
        Assert.Equal("ShieldSledding_FeetAttach", shield.transform.parent.name);
        // The shield sitting more than half a metre below the hand shows it has moved down to the
        // feet.
        Assert.True(shield.transform.position.y < leftHand.position.y - 0.5f);
        // Hips raised by RiderHeightOffset + SharedHeightOffset and turned by RiderYawDegrees; spine bent forward.
        Assert.Equal(1.4f, hips.localPosition.y, 3);
        Assert.True(Quaternion.Angle(Quaternion.Euler(0f, -30f, 0f), hips.localRotation) < 0.1f);
        Assert.Equal(20f, Vector3.Angle(spine.up, hips.up), 1);
        // The spine is tilted 20° from the hips' up axis, and a positive dot with hips.forward
        // shows the tilt points forward.
        Assert.True(Vector3.Dot(spine.up, hips.forward) > 0f);

        Host.Tap(KeyCode.Y);
        Host.Step(0.5f);
        Assert.Equal(SledState.Idle, ShieldSledController.Instance.State);
        // The same shield instance returns to the hand, and the hips and spine are back to exactly
        // their rest values.
        Assert.Same(shield, player.m_visEquipment.m_leftItemInstance);
        Assert.Same(leftHand, shield.transform.parent.parent);
        Assert.Equal(Vector3.up, hips.localPosition);
        Assert.Equal(Quaternion.identity, hips.localRotation);
        Assert.Equal(Quaternion.identity, spine.localRotation);
    }

    [Fact]
    public void TwoHandedWeaponBecomesTwoSkisUnderTheFeetAndIsRestoredAfter()
    {
        // A two-handed weapon whose mesh is skinned to both hands.
        GameObject weapon = Host.MakeShield("TwinAxes", "$item_twinaxes", 200f);
        // The shield-like prefab becomes a two-handed weapon whose skinned mesh is bound to two
        // bones named for the hands, both under "attach".
        weapon.GetComponent<ItemDrop>().m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.TwoHandedWeapon;
        var attach = new GameObject("attach").transform;
        attach.SetParent(weapon.transform, false);
        var bones = new[] { new GameObject("LeftHand").transform, new GameObject("RightHand").transform };
        foreach (Transform bone in bones) bone.SetParent(attach, false);
        var mesh = new GameObject("mesh");
        mesh.transform.SetParent(attach, false);
        mesh.AddComponent<SkinnedMeshRenderer>().bones = bones;
        Host.Db.m_items.Add(weapon);
        // Sets the 0.3 outward offset that the ski positions are checked against below.
        VisualPlacementConfig.SkiOutwardOffset.Value = 0.3f;

        Player player = Riding(30f, "TwinAxes");
        Animator animator = player.m_animator;
        SkinnedMeshRenderer skin = player.m_visEquipment.m_rightItemInstance.GetComponentInChildren<SkinnedMeshRenderer>();
        Transform rig = Find(player, "ShieldSurfer_WeaponSkis");
        Assert.Equal("ShieldSledding_FeetAttach", rig.parent.name);
        // Every bone of the weapon's skin is reparented under the skis rig, which hangs from the
        // feet attach point.
        Assert.All(skin.bones, ski => Assert.Same(rig, ski.parent));
        // Each ski sits at its own foot, moved outward by SkiOutwardOffset.
        float LeftRight(Transform ski, HumanBodyBones foot) => rig.InverseTransformVector(ski.position - animator.GetBoneTransform(foot).position).x;
        Assert.Equal(-0.3f, LeftRight(skin.bones[0], HumanBodyBones.LeftFoot), 1);
        Assert.Equal(0.3f, LeftRight(skin.bones[1], HumanBodyBones.RightFoot), 1);

        Host.Tap(KeyCode.Y);
        Host.Step(0.5f);
        Assert.Equal(SledState.Idle, ShieldSledController.Instance.State);
        // After the ride, the bones are the animator's hand bones again, in their original order.
        // The rig is gone and the mesh is back under RightHand_Attach.
        Assert.Equal(new[] { animator.GetBoneTransform(HumanBodyBones.LeftHand), animator.GetBoneTransform(HumanBodyBones.RightHand) }, skin.bones);
        Assert.Null(Find(player, "ShieldSurfer_WeaponSkis"));
        Assert.Equal("RightHand_Attach", skin.transform.parent.parent.name);
    }
}
