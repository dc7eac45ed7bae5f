/*
 * Measures ride speed on different grounds and the snow effects of a ride in deep snow. SpeedOn
 * starts a separate host for each surface, so biome and ground never carry over between runs.
 * LaySheet gives a built or ice surface to ride on. The first test compares the speeds reached
 * after 2.5 s. The second checks the trail stamps and the snow scraped off a nearby piece.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace ShieldSledding.Tests;

public class SurfaceTests : HostTest
{
    private static readonly float Tan20 = Mathf.Tan(20f * Mathf.Deg2Rad);

    /// <summary>A thin sheet lying on the 20 degree slope from above the start to far down it (an ice floe, a wooden ramp).</summary>
    private static GameObject LaySheet(string name, string layer)
    {
        var sheet = new GameObject(name) { layer = LayerMask.NameToLayer(layer) };
        var box = sheet.AddComponent<BoxCollider>();
        // The sheet is 10 m wide, 0.2 m thick and 200 m long along its own z axis.
        box.size = new Vector3(10f, 0.2f, 200f);
        Vector3 normal = new(0f, Mathf.Cos(20f * Mathf.Deg2Rad), Mathf.Sin(20f * Mathf.Deg2Rad));
        // A 20 degree pitch tilts the sheet to match the slope. It is centred on the slope at z =
        // 80, then moved 0.07 m down along the normal. With a half-thickness of 0.1 m, its top
        // sits 0.03 m above the ground. Horizontally it spans about 80 ± 94 m, so it starts uphill
        // of the rider.
        sheet.transform.SetPositionAndRotation(new Vector3(0f, 100f - Tan20 * 80f, 80f) - normal * 0.07f, Quaternion.Euler(20f, 0f, 0f));
        return sheet;
    }

    /// <summary>Loads the add-on, rides the 20 degree slope for 2.5 s on the given ground and gives the speed reached.</summary>
    private float SpeedOn(Heightmap.Biome biome, System.Action<Host> layGround = null)
    {
        // A fresh host is built for this one ride. The finally block stops it even when an assert
        // fails.
        Host host = Host.Start(ConfigDir);
        try
        {
            host.BuildSlope(20f, biome);
            layGround?.Invoke(host);
            host.SpawnPlayer("ShieldWood");
            // Half a second lets the spawned player settle before the jump that arms the ride.
            host.Step(0.5f);
            host.JumpAndArm();
            host.Step(2.5f);
            Assert.Equal(SledState.Sledding, ShieldSledController.Instance.State);
            return ShieldSledController.Instance.CurrentSpeed;
        }
        finally { host.Stop(); }
    }

    [Fact]
    public void BiomeIceAndBuiltSurfacesRideAsFastAsTheirFrictionSays()
    {
        float meadows = SpeedOn(Heightmap.Biome.Meadows);   // MeadowsFriction 1.0
        float mountain = SpeedOn(Heightmap.Biome.Mountain); // (MountainFriction 0.5 + SnowFriction 0.55) / 2
        float ice = SpeedOn(Heightmap.Biome.Mountain, _ => LaySheet("ice1", "static_solid")); // IceFriction 0.38
        float ramp = SpeedOn(Heightmap.Biome.Meadows, _ =>
        {
            GameObject floor = LaySheet("wood_floor", "piece"); // MeadowsFriction x ShieldSurfFriction 0.4
            floor.AddComponent<Piece>().m_name = "$piece_woodfloor";
            floor.AddComponent<WearNTear>().m_materialType = WearNTear.MaterialType.Wood;
        });

        // Lower friction must mean a higher speed: meadows slowest, then mountain snow, then ice.
        Assert.True(meadows < mountain && mountain < ice, $"meadows {meadows}, mountain {mountain}, ice {ice}");
        Assert.True(meadows < ramp, $"meadows {meadows}, built ramp {ramp}");
    }

    [Fact]
    public void DeepNorthRideStampsASnowTrailAndScrapesSnowOffAPieceBesideIt()
    {
        Riding(biome: Heightmap.Biome.DeepNorth);
        Host.Ground.m_cultivationMask = (x, z) => 1f; // deep snow everywhere
        var piece = new GameObject("stone_wall_snowy") { layer = LayerMask.NameToLayer("piece") };
        piece.AddComponent<BoxCollider>().size = new Vector3(0.5f, 2f, 1f);
        // The piece sits 1.1 m to the side of the line at z = 20, at slope height plus 0.5 m. Its
        // 2 m tall box reaches into the ground.
        piece.transform.position = new Vector3(1.1f, 100f - Tan20 * 20f + 0.5f, 20f);
        piece.AddComponent<Piece>();
        WearNTear wear = piece.AddComponent<WearNTear>();
        wear.m_materialType = WearNTear.MaterialType.Stone;
        wear.m_snowBuildup = 1f;

        Host.Step(3f);

        Assert.Equal(SledState.Sledding, ShieldSledController.Instance.State);
        // Counts only active clones of the trail stamp.
        Transform[] stamps = GameObject.FindObjectsByType<Transform>(FindObjectsSortMode.None)
            .Where(t => t.name.StartsWith("snow_walk_trail(Clone)") && t.gameObject.activeInHierarchy).ToArray();
        Assert.True(stamps.Length > 10, $"{stamps.Length} trail stamps");
        // Every stamp must lie within 0.5 m of the ground under it, and the stamps together must
        // span more than 15 m of the run.
        Assert.All(stamps, s => Assert.InRange(Mathf.Abs(s.position.y - Host.Ground.GetHeight(s.position.x, s.position.z)), 0f, 0.5f));
        Assert.True(stamps.Max(s => s.position.z) - stamps.Min(s => s.position.z) > 15f);
        Assert.True(wear.m_snowBuildup < 1f, $"snow on the piece: {wear.m_snowBuildup}");
    }
}
