using System.Linq;
using UnityEngine;
using Xunit;

namespace ShieldSledding.Tests;

public class WaterTests : HostTest
{
    private const float Sea = 90f;
    private const float Shore = 27.5f;    // where the 20 degree slope meets the sea level
    private const float DeepFrom = 35.7f; // from here the lake is 3 m deep

    /// <summary>Riding a 20 degree snow slope that runs into a lake: the ground dips 3 m under the sea level.</summary>
    private Player RidingIntoLake()
    {
        Player player = Riding();
        ConfigManager.DebugLogging.Value = true;
        ZoneSystem.instance.m_waterLevel = Sea;
        float tan = Mathf.Tan(20f * Mathf.Deg2Rad);
        Host.Ground.m_heightFunction = (x, z) => Mathf.Max(100f - tan * z, Sea - 3f);
        return player;
    }

    /// <summary>Steps until the ride ends; gives the end reason from the add-on's debug log and where it ended.</summary>
    private (string reason, float z) RideUntilEnd(Player player, System.Action<float> eachStep = null)
    {
        Log.Clear();
        for (int i = 0; i < 200 && ShieldSledController.Instance.IsSledding; i++)
        {
            eachStep?.Invoke(ShieldSledController.Instance.CurrentSpeed);
            Host.Step(0.05f);
        }
        Assert.Equal(SledState.Idle, ShieldSledController.Instance.State);
        string ended = Log.LastOrDefault(l => l.StartsWith("Shield sledding ended: "));
        return (ended?["Shield sledding ended: ".Length..].TrimEnd('.'), player.transform.position.z);
    }

    [Fact]
    public void FastRiderSkimsAcrossTheLakeUntilSlowerThanTheSustainSpeed()
    {
        Player player = RidingIntoLake();
        float deepestSkimZ = 0f, lowestSkimSpeed = float.MaxValue;
        var (reason, _) = RideUntilEnd(player, speed =>
        {
            float z = player.transform.position.z;
            if (z <= DeepFrom) return;
            // Over 3 m of water the rider stays on the surface, riding at full sustain speed or more.
            Assert.InRange(player.transform.position.y, Sea - 0.3f, Sea + 0.3f);
            deepestSkimZ = z;
            lowestSkimSpeed = Mathf.Min(lowestSkimSpeed, speed);
        });

        Assert.Equal("Water", reason);
        Assert.True(deepestSkimZ > DeepFrom + 5f, $"skimmed only to z={deepestSkimZ}");
        // It ends once the speed stays under the sustain speed for a moment.
        Assert.InRange(lowestSkimSpeed, ConfigManager.WaterSledSustainSpeed.Value - 0.6f, ConfigManager.WaterSledSustainSpeed.Value);
        Assert.True(player.InWater());
    }

    [Fact]
    public void TooSlowToStartASkimTheRideEndsInTheWater()
    {
        // The rider reaches the shore at about 11 m/s.
        Player player = RidingIntoLake();
        ConfigManager.WaterSledMinSpeed.Value = 14f;
        var (reason, z) = RideUntilEnd(player);
        Assert.Equal("Water", reason);
        Assert.InRange(z, Shore, DeepFrom);
    }

    [Fact]
    public void WithWaterSleddingOffTheRideEndsAtTheWater()
    {
        Player player = RidingIntoLake();
        ConfigManager.EnableWaterSledding.Value = false;
        var (reason, z) = RideUntilEnd(player);
        Assert.Equal("Water", reason);
        Assert.InRange(z, Shore, DeepFrom);
    }

    [Fact]
    public void ASkimSurvivesADipUnderTheSustainSpeedShorterThanTheGrace()
    {
        // The rider reaches the shore at about 11 m/s, fast enough to start a skim but soon not to start one again.
        Player player = RidingIntoLake();
        ConfigManager.WaterSledMinSpeed.Value = 10f;
        for (int i = 0; i < 200 && player.transform.position.z < DeepFrom + 2f; i++) Host.Step(0.02f);
        Assert.True(WaterSledHelper.IsSkimCommitted);
        Assert.True(ShieldSledController.Instance.CurrentSpeed < 10f);
        // For 0.1 s the rider is slower than the sustain speed, then fast enough again.
        float sustain = ConfigManager.WaterSledSustainSpeed.Value;
        ConfigManager.WaterSledSustainSpeed.Value = ShieldSledController.Instance.CurrentSpeed + 1f;
        Host.Step(0.1f);
        ConfigManager.WaterSledSustainSpeed.Value = sustain;
        Host.Step(0.3f);
        Assert.Equal(SledState.Sledding, ShieldSledController.Instance.State);
        Assert.True(WaterSledHelper.IsSkimCommitted);
        Assert.InRange(player.transform.position.y, Sea - 0.3f, Sea + 0.3f);
    }
}
