/*
 * Checks that each ride writes a line to the records file, that the leaderboard file lists runs
 * fastest first, and that a ghost replays the latest ride. Each record line starts with a
 * date-time, followed by '|'-separated numbers. Fields drops that first field and parses the rest
 * with the invariant culture. The numbers used are distance, top speed and jump length, in that
 * order.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace ShieldSledding.Tests;

public class RecordsTests : HostTest
{
    private float[] Fields(string line) =>
        line.Split('|').Skip(1).Select(f => float.Parse(f, System.Globalization.CultureInfo.InvariantCulture)).ToArray();

    private void RideFor(float seconds, bool jump)
    {
        Host.JumpAndArm();
        Host.Step(1.5f);
        if (jump) Host.Tap(KeyCode.Space);
        Host.Step(seconds);
        Host.Tap(KeyCode.Y);
        Host.Step(0.2f);
        Assert.Equal(SledState.Idle, ShieldSledController.Instance.State);
    }

    [Fact]
    public void EachRideIsRecordedRankedAndReplayedByAGhost()
    {
        Player player = OnSlope(20f);
        RideFor(0.5f, false);
        // A pause between the two rides, so the second one is armed from standstill.
        Host.Step(1.5f);
        RideFor(3f, true);

        string[] records = File.ReadAllLines(Path.Combine(ConfigDir, "ShieldSledding_Records.json"));
        Assert.Equal(2, records.Length);
        float[] shortRun = Fields(records[0]), longRun = Fields(records[1]);
        Assert.True(longRun[0] > shortRun[0] + 5f, $"distances {shortRun[0]} / {longRun[0]}");
        Assert.True(longRun[1] > shortRun[1], $"top speeds {shortRun[1]} / {longRun[1]}");
        // The short run had no jump, so its jump length is exactly zero.
        Assert.Equal(0f, shortRun[2]);
        Assert.True(longRun[2] > 1f, $"the sled jump's length {longRun[2]}");
        Assert.True(System.DateTime.TryParse(records[0].Split('|')[0], out _));

        string[] board = File.ReadAllLines(Path.Combine(ConfigDir, "ShieldSledding_Leaderboard.json"));
        // The board holds every run since the game started (earlier tests' too), fastest first.
        Assert.True(System.Array.IndexOf(board, records[1]) < System.Array.IndexOf(board, records[0]));
        Assert.Contains(records[0], board);
        // The whole board must already be sorted by top speed, highest first.
        Assert.Equal(board.OrderByDescending(l => Fields(l)[1]), board);

        GameObject ghost = GameObject.FindObjectsByType<GhostPlayback>(FindObjectsSortMode.None).Single().gameObject;
        Assert.Equal("ShieldSledding_Ghost", ghost.name);
        Vector3 start = ghost.transform.position;
        Host.Step(1f);
        Assert.True(Vector3.Distance(start, ghost.transform.position) > 3f, "the ghost follows the recorded path");
        Host.Step(4.5f);
        // Unity's bool conversion is false once the ghost object has been destroyed, so the ghost
        // must be gone within 5.5 s of its start.
        Assert.False(ghost);
    }
}
