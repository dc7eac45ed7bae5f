/*
 * Checks what a sledding rider does on meeting solid obstacles: a long wall set at a slant across
 * the run, and a rock, a built stone pillar or a tree trunk straight ahead. Solid places a bare
 * collider at ground height a given distance downhill. ListenForImpacts hooks the impact RPC on
 * the player's network view so every impact point is recorded before the add-on's handler runs.
 * Each test then steps the host simulation and checks the impact event, sparks, sound, where the
 * rider stopped or slid, and the velocity kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace ShieldSledding.Tests;

public class ObstacleTests : HostTest
{
    /// <summary>A solid standing on the slope, its centre `ahead` metres downhill of the rider.</summary>
    private GameObject Solid<T>(string name, string layer, Player rider, float ahead, float yaw = 0f) where T : Collider
    {
        var go = new GameObject(name);
        go.layer = LayerMask.NameToLayer(layer);
        float z = rider.transform.position.z + ahead;
        // The object is centred on x = 0 and set at the ground height there, so its base rests on
        // the slope whatever the slope's angle.
        go.transform.position = new Vector3(0f, Host.Ground.GetHeight(0f, z), z);
        // Only yaw is applied, so the solid stands upright even though the ground under it is
        // tilted.
        go.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        go.AddComponent<T>();
        return go;
    }

    /// <summary>Impact RPCs handled by the player's network view, seen by wrapping the add-on's own handler.</summary>
    private static List<Vector3> ListenForImpacts(Player player)
    {
        var heard = new List<Vector3>();
        // Reads the view's private RPC table by reflection; the impact handler must already be
        // registered, or the dictionary indexer on the next line throws.
        var functions = (Dictionary<string, Action<long, object[]>>)typeof(ZNetView)
            .GetField("m_functions", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(player.GetComponent<ZNetView>());
        Action<long, object[]> handler = functions[MultiplayerSync.ImpactRpc];
        // The wrapper records args[0] as a Vector3 and then forwards the call, so the add-on's own
        // handling still happens and the test only observes it.
        functions[MultiplayerSync.ImpactRpc] = (sender, args) => { heard.Add((Vector3)args[0]); handler(sender, args); };
        return heard;
    }

    [Fact]
    public void AGlancingWallIsSlidAlongWithSparksSoundAndAnImpactEvent()
    {
        Player player = Riding();
        List<Vector3> impacts = ListenForImpacts(player);
        // A long wall 30 m downhill, turned 40 degrees off the line of travel.
        GameObject wall = Solid<BoxCollider>("stone_wall", "static_solid", player, 30f, -50f);
        // The wall's 16 m length runs along its right axis. At yaw -50 that axis is (0.64, 0,
        // 0.77), which is about 40 degrees from the downhill +z direction.
        wall.GetComponent<BoxCollider>().size = new Vector3(16f, 10f, 0.5f);
        // Signed distance of the rider from the wall's plane along its forward axis. Starting 30 m
        // uphill gives about -30 × 0.64 ≈ -19, so negative means the uphill side.
        float Side() => Vector3.Dot(player.transform.position - wall.transform.position, wall.transform.forward);

        // Up to 300 steps of 0.02 s, 6 s in all, stopping at the first recorded impact.
        for (int i = 0; i < 300 && impacts.Count == 0; i++) Host.Step(0.02f);
        Assert.NotEmpty(impacts);
        // The sparks and the point sent to other players are where the rider met the wall.
        Vector3 contact = player.transform.position + Vector3.up * 0.6f;
        ParticleSystem sparks = Assert.Single(GameObject.FindObjectsByType<ParticleSystem>(FindObjectsSortMode.None), s => s.gameObject.name == "ShieldSledding_SparkBurst" && s.isPlaying);
        foreach (Vector3 point in new[] { impacts[0], sparks.transform.position })
        {
            // Both points must lie within 1 m of the rider's contact height and within 0.3 m of
            // the wall's mid-plane, which is only 0.25 m from either face.
            Assert.True(Vector3.Distance(point, contact) < 1f && Mathf.Abs(Vector3.Dot(point - wall.transform.position, wall.transform.forward)) < 0.3f,
                $"the impact at {point} is on the wall beside the rider at {contact}");
        }
        // Exactly one one-shot must have played on one of the player's audio sources, so a
        // repeated impact sound fails the test.
        Assert.Contains(player.GetComponentsInChildren<AudioSource>(), a => a.oneShotCount == 1 && a.lastOneShotClip.name == "ShieldSled_Impact");

        Vector3 atImpact = player.transform.position;
        Host.Step(0.5f);
        Assert.True(Side() < -0.5f, $"the rider stays on the uphill side of the wall ({Side():F2})");
        // After 0.5 s, the rider must have moved more than 0.4 m along the wall's length, the
        // direction the 40 degree slant deflects it.
        Vector3 along = player.transform.position - atImpact, wallAxis = wall.transform.right;
        Assert.True(Vector3.Dot(along, wallAxis) > 0.4f, $"the rider is carried along the wall ({along})");
        Vector3 velocity = ShieldSledController.Instance.SimulatedVelocity;
        // Vertical speed is dropped so that only the horizontal heading is compared with the
        // wall's axis.
        velocity.y = 0f;
        Assert.True(Vector3.Angle(velocity, wallAxis) < 15f && velocity.magnitude > 6f, $"the speed is kept along the wall ({velocity})");
        Assert.Equal(SledState.Sledding, ShieldSledController.Instance.State);
    }

    [Theory]
    [InlineData("Rock_4")]
    [InlineData("piece_pillar")]
    [InlineData("Beech1")]
    public void ASolidStraightAheadStopsTheRiderWithAnImpactEvent(string kind)
    {
        Player player = Riding();
        List<Vector3> impacts = ListenForImpacts(player);
        GameObject solid;
        float front;
        // The tree is a capsule of radius 0.4 m, so its near face lies 0.4 m uphill of its centre.
        // The rock and pillar are 2 m boxes, so their near face lies 1 m uphill.
        if (kind == "Beech1")
        {
            solid = Solid<CapsuleCollider>(kind, "static_solid", player, 10f);
            solid.AddComponent<TreeBase>();
            var trunk = solid.GetComponent<CapsuleCollider>();
            trunk.radius = 0.4f; trunk.height = 12f;
            front = solid.transform.position.z - 0.4f;
        }
        else
        {
            // The rock goes on the static_solid layer. The pillar goes on the piece layer with
            // Piece and stone WearNTear components, like a built piece.
            solid = Solid<BoxCollider>(kind, kind == "Rock_4" ? "static_solid" : "piece", player, 10f);
            solid.GetComponent<BoxCollider>().size = new Vector3(2f, 6f, 2f);
            if (kind == "piece_pillar") { solid.AddComponent<Piece>().m_name = "$piece_stonepillar"; solid.AddComponent<WearNTear>().m_materialType = WearNTear.MaterialType.Stone; }
            front = solid.transform.position.z - 1f;
        }

        Host.Step(3f);
        // The rider's front-most point is its z position plus the collider radius.
        float reach = player.transform.position.z + player.m_collider.radius;
        // The rider may overlap the face by at most 0.1 m, and must be no more than 1 m short of
        // it, which shows it rode right up to the obstacle.
        Assert.True(reach <= front + 0.1f, $"the rider stops before the {kind}: reaches {reach:F2}, its face at {front:F2}");
        Assert.True(reach > front - 1f, $"the rider rode up to the {kind}: reaches {reach:F2}, its face at {front:F2}");
        Assert.NotEmpty(impacts);
    }
}
