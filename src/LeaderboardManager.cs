/*
 * Keeps submitted run records sorted by top speed, fastest first, and trimmed to 25. After each
 * submission it rewrites the whole file in the config folder with one pipe-separated line per
 * record.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;

namespace ShieldSledding;

internal static class LeaderboardManager
{
    private static readonly List<SledRunRecord> Entries = new();

    private static string FilePath => Path.Combine(Paths.ConfigPath, "ShieldSledding_Leaderboard.json");

    internal static void Submit(SledRunRecord record)
    {
        Entries.Add(record);
        Entries.Sort((a, b) => b.MaxSpeed.CompareTo(a.MaxSpeed));
        // Each call adds one record, so removing the last and slowest one keeps the list at 25.
        if (Entries.Count > 25)
            Entries.RemoveAt(Entries.Count - 1);

        var lines = new List<string>(Entries.Count);
        for (var i = 0; i < Entries.Count; i++)
        {
            var entry = Entries[i];
            lines.Add($"{entry.TimestampUtc}|{entry.Distance:F2}|{entry.MaxSpeed:F2}|{entry.LongestJump:F2}");
        }

        File.WriteAllLines(FilePath, lines);
    }
}
