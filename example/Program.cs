// The start: loads the add-on as the loader would, builds a slope with a player holding a shield, jumps with
// the activation key held and prints the ride twice a second.
// Usage: dotnet run --project example -- [--shield ShieldWood] [--slope 20] [--biome Mountain] [--seconds 8] [--config DIR]
using System;
using System.IO;
using ShieldSledding;
using UnityEngine;

string shield = "ShieldWood", configDir = Path.Combine(Path.GetTempPath(), "ShieldSurfer-example");
float slope = 20f, seconds = 8f;
var biome = Heightmap.Biome.Mountain;
for (int i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--shield": shield = args[i + 1]; break;
        case "--slope": slope = float.Parse(args[i + 1], System.Globalization.CultureInfo.InvariantCulture); break;
        case "--biome": biome = Enum.Parse<Heightmap.Biome>(args[i + 1]); break;
        case "--seconds": seconds = float.Parse(args[i + 1], System.Globalization.CultureInfo.InvariantCulture); break;
        case "--config": configDir = args[i + 1]; break;
        default: System.Console.Error.WriteLine($"unknown option {args[i]}"); return 2;
    }
}

var host = Host.Start(configDir);
host.BuildSlope(slope, biome);
Player player = host.SpawnPlayer(shield);
host.Step(0.5f);
host.JumpAndArm();
for (float t = 0f; t < seconds; t += 0.5f)
{
    host.Step(0.5f);
    var ctrl = ShieldSledController.Instance;
    var item = player.m_leftItem;
    System.Console.WriteLine($"t={t + 0.5f,4:F1}s state={ctrl?.State} speed={ctrl?.CurrentSpeed ?? 0f,5:F2} m/s " +
        $"pos={player.transform.position} stamina={player.GetStamina(),5:F1} durability={(item != null ? item.m_durability : 0f),6:F1}");
}
host.Stop();
System.Console.WriteLine($"config: {Path.Combine(configDir, "ShieldSurfer.cfg")}");
return 0;
