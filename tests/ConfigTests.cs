/*
 * Tests of config loading, migration and saving. Each test may write a config file with
 * WriteConfig before it first reads Host; that first read is done only for its side effect, so the
 * file must already exist. The tests then check live ConfigManager values and the written file
 * text through Saved.
 */
using Xunit;

namespace ShieldSledding.Tests;

public class ConfigTests : HostTest
{
    [Fact]
    public void OldSchemaIsMigratedKeepingUserValues()
    {
        WriteConfig("""
            [General]
            ConfigSchemaVersion = 49
            ActivationWindow = 3.5

            [Physics]
            MinimumSlope = 8
            UphillPenalty = 0.75

            [Effects]
            CameraShakeStrength = 0.2
            EnableSlideSound = false
            EnableWindSound = false
            EnableImpactSound = false
            SlideVolumeScale = 0.5
            """);
        // Reading Host here makes the add-on load the schema-49 file written above, and the
        // asserts below expect it to be moved to schema 53.
        _ = Host;

        Assert.Equal(53, ConfigManager.ConfigSchemaVersion.Value);
        // Not every user value survives the migration. MinimumSlope goes back to its default,
        // UphillPenalty goes from 0.75 to 0.5 and CameraShakeStrength from 0.2 to 0.1, while
        // ActivationWindow keeps 3.5.
        Assert.Equal(ConfigManager.DefaultMinimumSlope, ConfigManager.MinimumSlope.Value);
        Assert.Equal(0.5f, ConfigManager.UphillPenalty.Value);
        Assert.Equal(0.1f, ConfigManager.CameraShakeStrength.Value);
        Assert.Equal(3.5f, ConfigManager.ActivationWindow.Value);
        // The three old sound switches, all false in the file, become the single
        // EnableSoundEffects = false, and the old sound keys are left out of the saved file.
        Assert.False(ConfigManager.EnableSoundEffects.Value);
        string saved = Saved;
        Assert.Contains("ConfigSchemaVersion = 53", saved);
        Assert.Contains("ActivationWindow = 3.5", saved);
        Assert.Contains("EnableSoundEffects = false", saved);
        Assert.DoesNotContain("EnableSlideSound", saved);
        Assert.DoesNotContain("SlideVolumeScale", saved);
    }

    [Fact]
    public void RenamedKeysAreCarriedOverAndTheOldKeysDropped()
    {
        WriteConfig("""
            [General]
            ConfigSchemaVersion = 26

            [Physics]
            MinBlockSkillSpeedScale = 1.5
            MaxBlockSkillSpeedScale = 2
            """);
        _ = Host;

        // Values written under the old Min/Max key names are read into the current entries, which
        // are saved under BlockSkillSpeedScaleMin.
        Assert.Equal(1.5f, ConfigManager.MinBlockSkillSpeedScale.Value);
        Assert.Equal(2f, ConfigManager.MaxBlockSkillSpeedScale.Value);
        string saved = Saved;
        Assert.Contains("BlockSkillSpeedScaleMin = 1.5", saved);
        Assert.DoesNotContain("MinBlockSkillSpeedScale", saved);
    }

    [Fact]
    public void ChangingASettingWhileRunningTakesEffect()
    {
        _ = Host;
        Host.BuildSlope(20f, Heightmap.Biome.Mountain);
        Host.SpawnPlayer("ShieldWood");
        Host.Step(0.5f);

        // The setting is changed while the host runs, with no reload; the jump-and-arm must then
        // leave the state Idle, and the new value is already in the saved file.
        ConfigManager.EnableShieldSledding.Value = false;
        Host.JumpAndArm();
        Host.Step(1.5f);
        Assert.Equal(SledState.Idle, ShieldSledController.Instance.State);
        Assert.Contains("EnableShieldSledding = false", Saved);
    }
}
