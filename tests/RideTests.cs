/*
 * Tests the ride's life cycle on a 20 degree slope. A ride is armed in the air, starts on landing
 * and ends on Y or Escape, handing speed back to the player's body. No ride starts on flat ground
 * or without a shield. While riding, blocking, shield swaps and fall damage are held off. The
 * tests also cover lean, brake, steering and jumping, the two steering options, and the debug log
 * with its tick trace. Each test reads the controller singleton through Sled, and Tan20 rebuilds
 * the slope's height function 100 - tan20·z when a test reshapes the ground.
 */
using UnityEngine;
using Xunit;

namespace ShieldSledding.Tests;

/// <summary>Jobs 3 (arm and ride), 4 (steer, brake, lean, jump) and 20 (debug logging) on a 20 degree slope falling toward +z.</summary>
public class RideTests : HostTest
{
    private static ShieldSledController Sled => ShieldSledController.Instance;
    /// <summary>
    /// Horizontal speed only, ignoring y.
    /// </summary>
    private static float Flat(Vector3 v) => new Vector2(v.x, v.z).magnitude;
    private static float Tan20 => Mathf.Tan(20f * Mathf.Deg2Rad);

    [Fact]
    public void ArmedInTheAirTheRideStartsOnTheSlopeAndTheKeyEndsItHandingSpeedBack()
    {
        Player player = OnSlope(20f);
        Host.JumpAndArm();
        Assert.Equal(SledState.Armed, Sled.State);
        Assert.False(player.IsOnGround());

        Host.Step(1.5f);
        Assert.Equal(SledState.Sledding, Sled.State);
        Vector3 start = player.transform.position;
        float startSpeed = Sled.CurrentSpeed;
        Host.Step(2f);
        float speed = Sled.CurrentSpeed;
        Assert.True(speed > startSpeed + 3f, $"speed {startSpeed} -> {speed}");
        Assert.True(player.transform.position.z > start.z + 8f, $"moved from {start} to {player.transform.position}");
        Assert.True(player.transform.position.y < start.y - 2.5f, $"moved from {start} to {player.transform.position}");

        Host.Tap(KeyCode.Y);
        Assert.Equal(SledState.Idle, Sled.State);
        // Ending the ride hands back between 30 and 70 percent of the ride's speed to the body's
        // horizontal velocity.
        Assert.InRange(Flat(player.m_body.linearVelocity), 0.3f * speed, 0.7f * speed);
    }

    [Theory]
    [InlineData(0f, "ShieldWood")]
    [InlineData(20f, null)]
    public void NoRideStartsOnFlatGroundOrWithoutAShield(float degrees, string shield)
    {
        // Each case keeps one condition and drops the other: flat ground with a shield, or the
        // slope with no shield.
        Player player = OnSlope(degrees, shield);
        Host.JumpAndArm();
        // 40 steps of 0.05 s is 2 s. The state is checked after every step, so even a brief start
        // fails the test.
        for (int i = 0; i < 40; i++)
        {
            Host.Step(0.05f);
            Assert.NotEqual(SledState.Sledding, Sled.State);
        }
        Assert.True(player.IsOnGround());
        Assert.Equal(SledState.Idle, Sled.State);
    }

    [Fact]
    public void WhileRidingTheGameNeitherBlocksNorSwapsTheShieldNorCountsTheRideAsAFallAndEscapeEndsIt()
    {
        Player player = Riding();
        ItemDrop.ItemData board = player.m_leftItem;
        Host.Hold(KeyCode.Mouse1, true);
        Host.Step(0.3f);
        Assert.False(player.IsBlocking());
        // While riding, a new shield is refused and unequipping the board is ignored, so it stays
        // in the left hand and stays equipped.
        Assert.False(player.EquipItem(Host.Db.GetItemPrefab("ShieldBanded").GetComponent<ItemDrop>().m_itemData.Clone()));
        player.UnequipItem(board);
        Assert.Same(board, player.m_leftItem);
        Assert.True(board.m_equipped);

        // A 2.5 m ledge ahead. Escape ends the ride just past its rim; the landing is measured from there,
        // not from where the ride started some 7 m higher.
        Host.Step(1.2f);
        float rim = player.transform.position.z + 2f;
        // The ground now drops by 2.5 m for every z beyond the rim, which lies 2 m ahead of the
        // rider.
        Host.Ground.m_heightFunction = (x, z) => 100f - Tan20 * z - (z > rim ? 2.5f : 0f);
        // Up to 50 steps of 0.02 s, stopping once the rider is 0.5 m past the rim.
        for (int i = 0; i < 50 && player.transform.position.z < rim + 0.5f; i++) Host.Step(0.02f);
        Host.Tap(KeyCode.Escape);
        Assert.Equal(SledState.Idle, Sled.State);
        Assert.True(Flat(player.m_body.linearVelocity) > 2f);
        Host.Step(1f);
        Assert.True(player.IsOnGround());
        // Full health means the 2.5 m drop did not cause fall damage.
        Assert.Equal(player.GetMaxHealth(), player.GetHealth());
        // Mouse1 is still held, so blocking resumes as soon as the ride ends.
        Assert.True(player.IsBlocking());
        Host.Hold(KeyCode.Mouse1, false);
    }

    [Fact]
    public void LeanSpeedsUpBrakeSlowsSteeringTurnsRightAndAJumpLeavesTheGroundAndLands()
    {
        Player player = Riding();
        float s0 = Sled.CurrentSpeed;
        Host.Step(1f);
        float s1 = Sled.CurrentSpeed;
        Host.Hold(KeyCode.W, true);
        Host.Step(1f);
        Host.Hold(KeyCode.W, false);
        float s2 = Sled.CurrentSpeed;
        // The speed gained in the second spent leaning must beat the plain second's gain by more
        // than 0.3 m/s.
        Assert.True(s2 - s1 > s1 - s0 + 0.3f, $"gained {s1 - s0} m/s plain, then {s2 - s1} m/s leaning");

        Host.Hold(KeyCode.S, true);
        Host.Step(1f);
        Host.Hold(KeyCode.S, false);
        Assert.True(Sled.CurrentSpeed < s2 - 1f, $"braked from {s2} to {Sled.CurrentSpeed} m/s");

        float x = player.transform.position.x;
        Host.Hold(KeyCode.D, true);
        Host.Step(0.4f);
        Host.Hold(KeyCode.D, false);
        Assert.True(Sled.SimulatedVelocity.x > 1f, $"velocity {Sled.SimulatedVelocity}");
        Assert.True(player.transform.position.x > x + 0.3f);

        Host.Tap(KeyCode.Space);
        Host.Step(0.15f);
        Vector3 p = player.transform.position;
        Assert.False(player.IsOnGround());
        // 0.15 s after the jump, the rider must be more than 0.4 m above the ground at its own x
        // and z.
        Assert.True(p.y > Host.Ground.GetHeight(p.x, p.z) + 0.4f, $"at {p}, ground {Host.Ground.GetHeight(p.x, p.z)}");
        // Up to 60 steps of 0.05 s, 3 s in all, to come down. The ride must still be running after
        // landing.
        for (int i = 0; i < 60 && !player.IsOnGround(); i++) Host.Step(0.05f);
        Assert.True(player.IsOnGround());
        Assert.Equal(SledState.Sledding, Sled.State);
    }

    [Theory]
    [InlineData(true, false, 0f, -1f)]   // InvertSteering: D turns left
    [InlineData(false, true, 105f, -1f)] // camera looking across the run and a little back: D follows the screen's right
    [InlineData(false, false, 105f, 1f)] // the same view with CameraRelativeSteering off: D turns right of travel
    public void SteeringHonoursInvertSteeringAndCameraRelativeSteering(bool invert, bool cameraRelative, float cameraYaw, float side)
    {
        Player player = Riding();
        ConfigManager.InvertSteering.Value = invert;
        ConfigManager.CameraRelativeSteering.Value = cameraRelative;
        // The camera is switched to free-fly before its yaw is set by hand for each case.
        Host.Camera.m_freeFly = true;
        Host.Camera.transform.rotation = Quaternion.Euler(0f, cameraYaw, 0f);
        Host.Hold(KeyCode.D, true);
        Host.Step(0.5f);
        Host.Hold(KeyCode.D, false);
        // side gives the expected sign of x. For example, side -1 needs x below -0.3 m, a move to
        // the left of the +z run.
        Assert.True(side * player.transform.position.x > 0.3f, $"at {player.transform.position}");
    }

    [Fact]
    public void DebugLoggingWritesTheHitchDiagnosticAndTheTickTrace()
    {
        Player player = Riding();
        ConfigManager.DebugLogging.Value = true;
        // With water sledding off, reaching the lake ends the ride, and the log gives Water as the
        // reason.
        ConfigManager.EnableWaterSledding.Value = false;
        // A wall slanted across the run, and below it a lake: sea level 90 meets the slope at z = 27.5.
        float z = player.transform.position.z + 6f;
        var wall = new GameObject("stone_wall");
        wall.layer = LayerMask.NameToLayer("static_solid");
        // The wall is centred 6 m ahead and 1 m above the ground, turned 60 degrees across the
        // run.
        wall.transform.position = new Vector3(0f, Host.Ground.GetHeight(0f, z) + 1f, z);
        wall.transform.rotation = Quaternion.Euler(0f, 60f, 0f);
        wall.AddComponent<BoxCollider>().size = new Vector3(8f, 4f, 0.5f);
        ZoneSystem.instance.m_waterLevel = 90f;
        // The ground stops falling at 87, so the lake floor is 3 m below sea level.
        Host.Ground.m_heightFunction = (x, zz) => Mathf.Max(100f - Tan20 * zz, 87f);

        Log.Clear();
        // Up to 10 s in 0.1 s steps, stopping when the ride ends.
        for (int i = 0; i < 100 && Sled.IsSledding; i++) Host.Step(0.1f);

        Assert.Contains(Log, l => l.StartsWith("Shield Sledding: slow hitch") && l.Contains("hit='stone_wall'"));
        Assert.Contains("Shield sledding ended: Water.", Log);
        string dump = Assert.Single(Log, l => l.StartsWith("Shield Sledding: tick trace dump (Water)"));
        // The dump carries at least one indented per-tick line starting with t=.
        Assert.Contains("\n  t=", dump);
    }
}
