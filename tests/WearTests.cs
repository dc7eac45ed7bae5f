/*
 * Checks how riding wears the shield. Durability drains while riding, and when it reaches zero the
 * ride ends and the shield is unequipped. The second test separates the three wear sources, time,
 * distance and landings, by turning the other rates to zero. It also checks scaling by a
 * per-shield wear factor from the config file and a biome factor. The third checks that a modded
 * shield's wear factor is read correctly under a comma-decimal culture.
 */
using System.Globalization;
using System.IO;
using UnityEngine;
using Xunit;

namespace ShieldSledding.Tests;

public class WearTests : HostTest
{
    [Fact]
    public void DurabilityFallsWhileRidingAndAtZeroTheRideEndsAndTheShieldIsUnequipped()
    {
        Player player = Riding();
        ItemDrop.ItemData shield = player.m_leftItem;
        float before = shield.m_durability;
        Host.Step(1f);
        Assert.True(shield.m_durability < before, $"durability {shield.m_durability} did not fall from {before}");

        // At 0.3 the shield has less durability than half a second of riding uses up, so the next
        // step must reach zero.
        shield.m_durability = 0.3f;
        Host.Step(0.5f);
        Assert.Equal(SledState.Idle, ShieldSledController.Instance.State);
        Assert.Equal(0f, shield.m_durability);
        Assert.Null(player.m_leftItem);
        Assert.False(shield.m_equipped);
    }

    [Fact]
    public void WearComesFromTimeDistanceAndLandingsScaledByShieldWearAndAshlands()
    {
        Directory.CreateDirectory(ConfigDir);
        // The config is written before Riding, so the add-on loads a wear factor of 2 for
        // ShieldWood.
        File.WriteAllText(Path.Combine(ConfigDir, "ShieldSurfer.cfg"), "[General]\nConfigSchemaVersion = 53\n\n[ShieldWear]\nShieldWood = 2\n");
        Player player = Riding(20f, "ShieldWood", Heightmap.Biome.AshLands);
        ItemDrop.ItemData shield = player.m_leftItem;
        // The wood factor of 2 times 1.35, the factor the test applies for AshLands, gives 2.7
        // durability per unit of wear.
        const float scale = 2f * 1.35f;

        ConfigManager.DurabilityPerMeter.Value = 0f;
        ConfigManager.DurabilityPerSecond.Value = 1f;
        float before = shield.m_durability;
        Host.Step(1f);
        // With only the per-second rate at 1, one second should cost 2.7, within ±0.05.
        Assert.Equal(1f * scale, before - shield.m_durability, 0.05f);

        // Per meter, plus a small extra for speed.
        ConfigManager.DurabilityPerMeter.Value = 1f;
        ConfigManager.DurabilityPerSecond.Value = 0f;
        before = shield.m_durability;
        Vector3 from = player.transform.position;
        Host.Step(1f);
        float meters = Vector3.Distance(from, player.transform.position);
        // Wear must be at least metres × 2.7 and at most 10 percent more, that margin being the
        // speed extra.
        Assert.InRange(before - shield.m_durability, meters * scale, meters * scale * 1.1f);

        // Only the landing of a jump wears the shield now.
        ConfigManager.DurabilityPerMeter.Value = 0f;
        before = shield.m_durability;
        Host.Tap(KeyCode.Space);
        Host.Step(0.5f);
        Assert.False(player.IsOnGround());
        // Nothing wears while airborne, and the whole cost comes on landing.
        Assert.Equal(before, shield.m_durability);
        Host.Step(2f);
        Assert.True(player.IsOnGround());
        Assert.True(before - shield.m_durability > 1f, $"landing wore {before - shield.m_durability}");
    }

    [Fact]
    public void AModdedShieldWearsAsCustomModdedWearSaysUnderACommaDecimalCulture()
    {
        // In de-DE the decimal separator is a comma, so reading "1.5" with the current culture
        // would not give 1.5.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        WriteConfig("[General]\nConfigSchemaVersion = 53\n\n[ShieldWear]\nCustomModdedWear = ShieldMoonstone:1.5\n");
        // The modded shield exists only in this test's item database, with a durability of 300.
        Host.Db.m_items.Add(Host.MakeShield("ShieldMoonstone", "$item_shield_moonstone", 300f));
        Player player = Riding(20f, "ShieldMoonstone");
        ItemDrop.ItemData shield = player.m_leftItem;
        ConfigManager.DurabilityPerMeter.Value = 0f;
        ConfigManager.DurabilityPerSecond.Value = 1f;
        float before = shield.m_durability;
        Host.Step(1f);
        Assert.Equal(1.5f, before - shield.m_durability, 0.05f);
    }
}
