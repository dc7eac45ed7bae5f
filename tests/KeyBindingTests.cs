/*
 * Tests the activation key as a game key binding kept in step with the ActivationKey setting.
 * Editing the setting rebinds the game key with its modifiers, and a rebind in the settings screen
 * is written back to the config without the old modifiers. Resetting the game keys brings back
 * plain Y, and the keyboard settings screen gains one extra row. The helpers drive the same input
 * paths a player would.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Valheim.SettingsGui;
using Xunit;

namespace ShieldSledding.Tests;

/// <summary>Job 16: the activation key as a game key binding, kept in step with the ActivationKey setting.</summary>
public class KeyBindingTests : HostTest
{
    /// <summary>
    /// Parses text such as "G + LeftShift" into a shortcut whose main key is G and whose modifier
    /// is LeftShift.
    /// </summary>
    private static void SetActivationKey(string text) => ConfigManager.ActivationKey.Value = KeyboardShortcut.Deserialize(text);

    /// <summary>Jumps, presses the key (with the modifier held, if any), lands; tells whether it armed the ride.</summary>
    private bool Arms(KeyCode key, KeyCode modifier = KeyCode.None)
    {
        // The modifier is held only around the arming press and released before the player lands.
        if (modifier != KeyCode.None) Host.Hold(modifier, true);
        Host.JumpAndArm(key);
        if (modifier != KeyCode.None) Host.Hold(modifier, false);
        // Armed is read right after the press, before Step lets the state move on toward Sledding.
        bool armed = ShieldSledController.Instance.State == SledState.Armed;
        Host.Step(1.5f);
        // Any ride that started is ended with Escape and one second, so the next call starts from
        // Idle.
        if (ShieldSledController.Instance.State != SledState.Idle)
        {
            Host.Tap(KeyCode.Escape);
            Host.Step(1f);
        }
        return armed;
    }

    /// <summary>Opens the game's settings screen on its keyboard tab.</summary>
    private static KeyboardMouseSettings OpenSettings()
    {
        // The keyboard tab is a child of the Settings object, so destroying the screen's parent
        // later removes both.
        var settings = new GameObject("Settings").AddComponent<Settings>();
        var tab = new GameObject("KeyboardMouse");
        tab.transform.SetParent(settings.transform, false);
        return tab.AddComponent<KeyboardMouseSettings>();
    }

    /// <summary>
    /// Rows are found by their label text; the label's parent transform is taken as the row itself.
    /// </summary>
    private static RectTransform[] SurferRows(KeyboardMouseSettings screen) => screen.GetComponentsInChildren<TMP_Text>(true)
        .Where(text => text.text == "Shield Surfer").Select(text => (RectTransform)text.transform.parent).ToArray();

    [Fact]
    public void DefaultYArmsAndASettingEditRebindsTheGameKeyWithItsModifiers()
    {
        OnSlope(20f);
        Assert.True(Arms(KeyCode.Y));

        SetActivationKey("G + LeftShift");
        // Once rebound, neither Y alone nor G alone arms the ride; only G with LeftShift held
        // does.
        Assert.False(Arms(KeyCode.Y));
        Assert.False(Arms(KeyCode.G));
        Assert.True(Arms(KeyCode.G, KeyCode.LeftShift));
    }

    [Fact]
    public void ARebindInTheSettingsScreenIsSavedToTheConfigWithoutTheOldModifiers()
    {
        _ = Host;
        SetActivationKey("G + LeftShift");
        KeyboardMouseSettings screen = OpenSettings();
        Button button = SurferRows(screen).Single().GetComponentInChildren<Button>();
        // The button shows only the main key G, not the modifier.
        Assert.Equal("G", button.GetComponentInChildren<TMP_Text>().text);

        // The click starts listening for a key, and the tapped H becomes the new binding.
        button.onClick.Invoke();
        Host.Tap(KeyCode.H);
        Assert.Equal("H", button.GetComponentInChildren<TMP_Text>().text);
        // The screen is closed before Save. A saved line of exactly "ActivationKey = H" followed
        // by a newline shows that " + LeftShift" was dropped.
        UnityEngine.Object.Destroy(screen.transform.parent.gameObject);
        ZInput.instance.Save();

        Assert.Contains("ActivationKey = H" + Environment.NewLine, Saved);
    }

    [Fact]
    public void ResettingTheGameKeysClearsTheModifiers()
    {
        OnSlope(20f);
        SetActivationKey("G + LeftShift");
        // Resetting "all" drops G + LeftShift, so Y arms again and is saved without modifiers.
        ZInput.instance.ResetToDefault("all");

        Assert.True(Arms(KeyCode.Y));
        ZInput.instance.Save();
        Assert.Contains("ActivationKey = Y" + Environment.NewLine, Saved);
    }

    [Fact]
    public void TheSettingsScreenGetsOneRowBelowTheGridLinkedToTheOldBottomButtons()
    {
        _ = Host;
        KeyboardMouseSettings screen = OpenSettings();
        // The grid's bottom buttons: the first and last key of its last row.
        Button Key(int index) => screen.m_keys[index].m_keyTransform.GetComponentInChildren<Button>();
        // For r rows of c keys, the last row runs from index (r-1)·c to r·c-1; with 4 rows of 3
        // that is 9 and 11.
        Button oldLeft = Key((screen.m_keyRows - 1) * screen.m_keyCols), oldRight = Key(screen.m_keyRows * screen.m_keyCols - 1);
        RectTransform[] others = screen.m_keys.Select(key => key.m_keyTransform).ToArray();

        // The screen is deactivated and reactivated between the two passes, so reopening must
        // neither add a second row nor lose its placement or navigation.
        for (int open = 0; open < 2; open++)
        {
            RectTransform row = SurferRows(screen).Single();
            var grid = (RectTransform)row.parent;
            float lowestOther = others.Where(other => other != row).Min(other => other.anchoredPosition.y);
            // The row sits at least one row height below the lowest grid key, lines up with the
            // left column's x, and the grid's height grows to hold it.
            Assert.True(row.anchoredPosition.y <= lowestOther - row.rect.height, $"row at {row.anchoredPosition.y}, grid bottom row at {lowestOther}");
            Assert.Equal(oldLeft.transform.parent.GetComponent<RectTransform>().anchoredPosition.x, row.anchoredPosition.x);
            Assert.True(grid.rect.height >= -row.anchoredPosition.y + row.rect.height * 0.5f, "the grid grows to hold the row");

            Button button = row.GetComponentInChildren<Button>();
            // Up from the new row leads to the old bottom-left key and right leads to the old
            // bottom-right key; down from the old bottom-left key now leads to the row.
            Assert.Same(oldLeft, button.navigation.selectOnUp);
            Assert.Same(oldRight, button.navigation.selectOnRight);
            Assert.Same(button, oldLeft.navigation.selectOnDown);

            screen.gameObject.SetActive(false);
            screen.gameObject.SetActive(true);
        }
    }
}
