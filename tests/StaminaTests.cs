/*
 * Checks what stamina the sled charges in each SledStaminaMode, and that too little stamina blocks
 * a start or ends a ride. TiredPlayer sets the mode and a rate of 2 per second, then puts the
 * player on a 20 degree slope. ArmAndLand jumps, arms and runs frames until the ride leaves Armed.
 * Each test reads stamina drops across Host.Step intervals.
 */
using UnityEngine;
using Xunit;

namespace ShieldSledding.Tests;

public class StaminaTests : HostTest
{
    private ShieldSledController Sled => ShieldSledController.Instance;

    /// <summary>A player on the slope who doesn't regenerate stamina, so every cost shows.</summary>
    private Player TiredPlayer(SledStaminaMode mode)
    {
        _ = Host;
        ConfigManager.StaminaMode.Value = mode;
        ConfigManager.StaminaPerSecond.Value = 2f;
        // Wood is the weakest shield in the database, Silver the strongest.
        Host.Db.GetItemPrefab("ShieldBanded").GetComponent<ItemDrop>().m_itemData.m_shared.m_blockPower = 30f;
        Host.Db.GetItemPrefab("ShieldSilver").GetComponent<ItemDrop>().m_itemData.m_shared.m_blockPower = 60f;
        Player player = OnSlope(20f);
        // With no regeneration, each stamina drop is exactly a charge.
        player.m_staminaRegen = 0f;
        return player;
    }

    private void ArmAndLand()
    {
        Host.JumpAndArm();
        // The 200 frame cap keeps a ride that never lands from hanging the test; the state then is
        // whatever the controller left.
        for (int i = 0; i < 200 && Sled.State == SledState.Armed; i++) EngineLoop.Frame();
    }

    [Theory]
    [InlineData(SledStaminaMode.None, 0f, 0f, 0f)]
    [InlineData(SledStaminaMode.Constant, 10f, 2f, 0f)]
    [InlineData(SledStaminaMode.ActivationOnly, 10f, 0f, 0f)]
    [InlineData(SledStaminaMode.JumpBurst, 10f, 0f, 8f)]
    [InlineData(SledStaminaMode.QualityScaled, 0f, 14f, 0f)]
    public void EachModeChargesItsCosts(SledStaminaMode mode, float activation, float perSecond, float jumpExtra)
    {
        Player player = TiredPlayer(mode);
        ArmAndLand();
        Assert.Equal(SledState.Sledding, Sled.State);
        float start = player.GetStamina();
        // The walking jump that armed the ride cost the game's own 10.
        Assert.Equal(90f - activation, start, 0.5f);

        Host.Step(2f);
        float riding = player.GetStamina();
        // The drop over two seconds is halved, so Constant's rate of 2 shows as a drop of 4.
        Assert.Equal(perSecond, (start - riding) / 2f, 0.1f);

        // A jump on the sled costs the game's jump stamina, plus the burst in JumpBurst.
        Host.Tap(KeyCode.Space);
        Host.Step(1f);
        // One second of riding cost is taken out, leaving the jump: JumpBurst gives 10 + 8 = 18.
        Assert.Equal(10f + jumpExtra, riding - player.GetStamina() - perSecond, 0.3f);
        Assert.Equal(SledState.Sledding, Sled.State);
    }

    [Fact]
    public void TooLittleStaminaStopsTheStartAndRunningOutEndsTheRide()
    {
        Player player = TiredPlayer(SledStaminaMode.Constant);
        player.m_stamina = 15f;
        // 15 stamina less the arming jump's 10 leaves 5, under Constant's activation of 10.
        ArmAndLand();
        Assert.Equal(SledState.Idle, Sled.State);

        player.m_stamina = 100f;
        Host.Step(0.5f);
        ArmAndLand();
        Assert.Equal(SledState.Sledding, Sled.State);
        // Debug logging makes the end reason appear in Log; clearing keeps only lines from here
        // on.
        ConfigManager.DebugLogging.Value = true;
        Log.Clear();
        player.m_stamina = 0.5f;
        Host.Step(0.5f);
        Assert.Equal(SledState.Idle, Sled.State);
        Assert.Contains("Shield sledding ended: Exhausted.", Log);
    }
}
