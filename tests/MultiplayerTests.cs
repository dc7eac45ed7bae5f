/*
 * Tests how rides are synced between peers. A local ride writes SS_ keys into the player's ZDO.
 * Another peer's ride, sent as its pose flag plus the ShieldSledding_State RPC, is shown with the
 * board pose and a trail. Impact RPCs make effects only when they come from another peer,
 * destroying a remote rider leaves no per-player state, and a dedicated server never rides.
 * OtherPeer is an owner id that is not the local one.
 */
using System.Collections;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace ShieldSledding.Tests;

public class MultiplayerTests : HostTest
{
    private const long OtherPeer = 2;

    /// <summary>A second player beside the local one, holding a wooden shield, owned by another peer.</summary>
    private Player OtherPlayer()
    {
        var go = new GameObject("Player");
        // The other player stands 5 m along x, 0.05 above the ground height there.
        go.transform.position = new Vector3(5f, Host.Ground.GetHeight(5f, 0f) + 0.05f, 0f);
        Player other = go.AddComponent<Player>();
        other.m_nview.GetZDO().SetOwner(OtherPeer);
        // A clone of the prefab's item data is equipped, so the prefab's own data is not used.
        other.EquipItem(Host.Db.GetItemPrefab("ShieldWood").GetComponent<ItemDrop>().m_itemData.Clone());
        return other;
    }

    /// <summary>What the other peer's add-on sends while it rides (or stops): its synced pose flag and the state RPC.</summary>
    private static void SendState(Player other, bool active, float speed)
    {
        // Mirrors what the local ride writes: the pose flag in the ZDO, then the RPC with the
        // active flag, the speed and the shield prefab name.
        other.m_nview.GetZDO().Set("SS_CrouchSledPose", active);
        other.m_nview.HandleRPC(OtherPeer, "ShieldSledding_State", active, speed, "ShieldWood");
    }

    /// <summary>Whether the add-on still keeps per-player state under this key (a private dictionary or set).</summary>
    private static bool Holds(System.Type type, object instance, string field, int key)
    {
        // The private field is read by reflection; Static is included so ShieldSledVisual.States
        // can be read with a null instance. A dictionary is checked by key, and anything else is
        // cast to HashSet<int>.
        object held = type.GetField(field, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).GetValue(instance);
        return held is IDictionary map ? map.Contains(key) : ((System.Collections.Generic.HashSet<int>)held).Contains(key);
    }

    /// <summary>
    /// MultiplayerSync's fields are keyed by the ZNetView's instance id, while ShieldSledVisual's
    /// States is keyed by the Player's instance id.
    /// </summary>
    private static bool HeldAnywhere(int view, int player) =>
        Holds(typeof(MultiplayerSync), MultiplayerSync.Instance, "_remoteStates", view)
        || Holds(typeof(MultiplayerSync), MultiplayerSync.Instance, "_registeredViews", view)
        || Holds(typeof(ShieldSledVisual), null, "States", player);

    [Fact]
    public void LocalRideIsWrittenToThePlayersZdo()
    {
        Player player = Riding();
        ZDO zdo = player.m_nview.GetZDO();
        // While riding, SS_Active is the int 1, the speed is above 1 and the pose flag is set.
        // After Y they return to 0, 0 and false.
        Assert.Equal(1, zdo.GetInt("SS_Active"));
        Assert.True(zdo.GetFloat("SS_Speed") > 1f);
        Assert.Equal("ShieldWood", zdo.GetString("SS_ShieldPrefab"));
        Assert.True(zdo.GetBool("SS_CrouchSledPose"));

        Host.Tap(KeyCode.Y);
        Host.Step(0.3f);
        Assert.Equal(SledState.Idle, ShieldSledController.Instance.State);
        Assert.Equal(0, zdo.GetInt("SS_Active"));
        Assert.Equal(0f, zdo.GetFloat("SS_Speed"));
        Assert.False(zdo.GetBool("SS_CrouchSledPose"));
    }

    [Fact]
    public void AnotherPeersRideIsShownWithBoardPoseAndTrailUntilItStops()
    {
        OnSlope(20f);
        Player other = OtherPlayer();
        Transform hips = other.transform.Find("Visual/Hips");
        // The standing hip position is captured before any ride, so it can be compared after the
        // ride stops.
        Vector3 standingHips = hips.localPosition;
        // Sent before any frame: the view's handlers come from the ZNetView.Awake patch.
        SendState(other, active: true, speed: 8f);
        Host.Step(0.3f);

        Transform shield = other.m_visEquipment.m_leftItemInstance.transform;
        Assert.Equal("ShieldSledding_FeetAttach", shield.parent.name);
        Assert.NotEqual(standingHips, hips.localPosition);
        ParticleSystem trail = other.GetComponentsInChildren<ParticleSystem>().Single(p => p.name == "ShieldSledding_RemoteParticles");
        Assert.True(trail.isPlaying);

        SendState(other, active: false, speed: 0f);
        Host.Step(0.3f);
        // Once stopped, the shield is back under LeftHand_Attach, the feet attach point is gone,
        // the hips are restored and the trail is stopped.
        Assert.Equal("LeftHand_Attach", shield.parent.name);
        Assert.Null(other.transform.Find("ShieldSledding_FeetAttach"));
        Assert.Equal(standingHips, hips.localPosition);
        Assert.False(trail.isPlaying);

        // A second ride plays the same trail again.
        SendState(other, active: true, speed: 8f);
        Host.Step(0.3f);
        Assert.True(trail.isPlaying);
    }

    [Fact]
    public void AnotherPeersImpactMakesSparksAndSoundHereButOwnEchoDoesNot()
    {
        Player player = OnSlope(20f);
        Player other = OtherPlayer();
        var point = new Vector3(5f, 95f, 3f);

        // An impact whose sender is ZNet.GetUID() is the local peer's own echo, so it must not
        // create a spark burst.
        player.m_nview.HandleRPC(ZNet.GetUID(), "ShieldSledding_Impact", point, 12f);
        Assert.DoesNotContain(Object.FindObjectsByType<ParticleSystem>(FindObjectsSortMode.None), p => p.name == "ShieldSledding_SparkBurst");

        other.m_nview.HandleRPC(OtherPeer, "ShieldSledding_Impact", point, 12f);
        // The other peer's impact creates exactly one spark burst at the given point, and the
        // impact clip plays once from a source on the local player.
        ParticleSystem sparks = Object.FindObjectsByType<ParticleSystem>(FindObjectsSortMode.None).Single(p => p.name == "ShieldSledding_SparkBurst");
        Assert.True(sparks.isPlaying);
        Assert.Equal(point, sparks.transform.position);
        AudioSource source = player.GetComponentsInChildren<AudioSource>().Single(a => a.oneShotCount > 0);
        Assert.Equal("ShieldSled_Impact", source.lastOneShotClip.name);
    }

    [Fact]
    public void DestroyingAnotherRiderClearsItsStateAndLeavesTheLocalRide()
    {
        Riding();
        Player other = OtherPlayer();
        SendState(other, active: true, speed: 8f);
        Host.Step(0.3f);
        int view = other.m_nview.GetInstanceID(), id = other.GetInstanceID();
        // While the other player rides, its view or player id is held in at least one of the three
        // collections.
        Assert.True(HeldAnywhere(view, id));

        // The state is already cleared by the Destroy call itself, with no frame in between, and
        // the local ride goes on.
        Object.Destroy(other.gameObject);
        Assert.False(HeldAnywhere(view, id));
        Host.Step(0.2f);
        Assert.Equal(SledState.Sledding, ShieldSledController.Instance.State);
    }

    [Fact]
    public void NoRideRunsOnADedicatedServer()
    {
        Player player = OnSlope(20f);
        // The dedicated flag is set after the player is on the slope. Arming then must leave the
        // player Idle, with SS_Active at 0 and no feet attach point.
        ZNet.instance.m_dedicated = true;
        Host.JumpAndArm();
        Host.Step(1.5f);
        Assert.Equal(SledState.Idle, ShieldSledController.Instance.State);
        Assert.Equal(0, player.m_nview.GetZDO().GetInt("SS_Active"));
        Assert.Null(player.transform.Find("ShieldSledding_FeetAttach"));
    }
}
