using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ShieldSledding.Tests;

/// <summary>
/// Each test loads the add-on into a fresh host with its own config folder, and unloads it after.
/// </summary>
public abstract class HostTest : IDisposable
{
    protected readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "ShieldSurferTests", Guid.NewGuid().ToString("N"));
    private Host _host;

    protected Host Host => _host ??= Host.Start(ConfigDir);

    /// <summary>The text of every line the add-on logged during the test.</summary>
    protected readonly List<string> Log = new();

    /// <summary>A test may run the game under another culture; it is put back after.</summary>
    private readonly CultureInfo _culture = CultureInfo.CurrentCulture;

    protected HostTest() => ManualLogSource.Logged += Listen;

    private void Listen(LogLevel level, string source, string text) => Log.Add(text);

    /// <summary>The main config file as it is on disk.</summary>
    protected string Saved => File.ReadAllText(Path.Combine(ConfigDir, "ShieldSurfer.cfg"));

    /// <summary>Writes the main config file before the add-on loads it.</summary>
    protected void WriteConfig(string text)
    {
        Directory.CreateDirectory(ConfigDir);
        File.WriteAllText(Path.Combine(ConfigDir, "ShieldSurfer.cfg"), text);
    }

    /// <summary>Loads the add-on on a slope with the local player holding the shield, and lets it settle.</summary>
    protected Player OnSlope(float degrees, string shield = "ShieldWood", Heightmap.Biome biome = Heightmap.Biome.Mountain)
    {
        Host.BuildSlope(degrees, biome);
        Player player = Host.SpawnPlayer(shield);
        Host.Step(0.5f);
        return player;
    }

    /// <summary>Arms in the air and lands on the slope, as a player starts a ride.</summary>
    protected Player Riding(float degrees = 20f, string shield = "ShieldWood", Heightmap.Biome biome = Heightmap.Biome.Mountain)
    {
        Player player = OnSlope(degrees, shield, biome);
        Host.JumpAndArm();
        Host.Step(1.5f);
        Assert.Equal(SledState.Sledding, ShieldSledController.Instance.State);
        return player;
    }

    public void Dispose()
    {
        ManualLogSource.Logged -= Listen;
        CultureInfo.CurrentCulture = _culture;
        _host?.Stop();
        // The game's saved preferences outlive a host (a rebind is kept there); each test leaves none.
        PlatformPrefs.DeleteAll();
        try { Directory.Delete(ConfigDir, true); } catch (IOException) { }
    }
}
