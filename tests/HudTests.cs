/*
 * Tests the speedometer by recording the GUI labels drawn during one engine frame. No label should
 * appear while idle or when the speedometer is disabled, and exactly one while riding.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace ShieldSledding.Tests;

public class HudTests : HostTest
{
    private static string[] LabelsOfOneFrame()
    {
        // Clearing first means the result holds only the labels of this one frame.
        GUI.DrawnLabels.Clear();
        EngineLoop.Frame();
        return GUI.DrawnLabels.Select(l => l.text).ToArray();
    }

    [Fact]
    public void SpeedometerDrawsTheSpeedBottomRightWhileRidingAndNothingWhenIdle()
    {
        _ = Host;
        ConfigManager.EnableSpeedometer.Value = true;
        OnSlope(30f);
        Assert.Empty(LabelsOfOneFrame());

        Host.JumpAndArm();
        Host.Step(1.5f);
        GUI.DrawnLabels.Clear();
        EngineLoop.Frame();
        var label = Assert.Single(GUI.DrawnLabels);
        // The text is the speed to one decimal followed by " m/s", and the pattern accepts a dot
        // or a comma as the decimal mark. The 160×60 box sits 20 px from the right edge (width -
        // 180 + 160) and 20 px from the bottom (height - 80 + 60).
        Assert.Equal($"{ShieldSledController.Instance.CurrentSpeed:F1} m/s", label.text);
        Assert.Matches(@"^\d+[.,]\d m/s$", label.text);
        Assert.Equal(new Rect(Screen.width - 180f, Screen.height - 80f, 160f, 60f), label.position);

        ConfigManager.EnableSpeedometer.Value = false;
        Assert.Empty(LabelsOfOneFrame());
    }
}
