// Stand-in for the game's menus and text fields (Settings, Console, Chat, Menu, Minimap,
// InventoryGui, TextInput: each open/focused or not, as the host sets it), Localization, the
// saved preferences PlatformPrefs, and the keyboard settings screen KeyboardMouseSettings with its
// key rows (KeySetting).
// Note: the game's Console lives in the global namespace (the add-on names it so), which hides
// System.Console in code that writes `Console.` after `using System;`: write System.Console there.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class Settings : MonoBehaviour
{
    public static Settings instance;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
}

public class Console : MonoBehaviour
{
    public static Console instance;
    public bool m_visible;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsVisible() => instance != null && instance.m_visible;
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_hasFocus;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public bool HasFocus() => m_hasFocus;
}

public class Menu : MonoBehaviour
{
    public static Menu instance;
    public bool m_visible;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsVisible() => instance != null && instance.m_visible;
}

public class Minimap : MonoBehaviour
{
    public static Minimap instance;
    public bool m_inTextInput;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public static bool InTextInput() => instance != null && instance.m_inTextInput;
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public bool m_visible;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsVisible() => instance != null && instance.m_visible;
}

public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public bool m_visible;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsVisible() => instance != null && instance.m_visible;
}

public class Localization
{
    public static Localization instance;
    public static void Initialize() => instance ??= new Localization();
    public string GetBoundKeyString(string bindingName, bool emptyStringOnMissing = false)
    {
        string key = ZInput.instance?.GetBoundKeyString(bindingName, true) ?? "";
        return key.Length == 0 && !emptyStringOnMissing ? "[" + bindingName + "]" : key;
    }
}

// Saved preferences (string values by key), kept in memory; Save counts the saves.
public static class PlatformPrefs
{
    private static readonly Dictionary<string, string> s_values = new();
    public static int s_saveCount;
    public static bool HasKey(string key) => s_values.ContainsKey(key);
    public static string GetString(string key, string defaultValue = "") => s_values.TryGetValue(key, out string v) ? v : defaultValue;
    public static void SetString(string key, string value) => s_values[key] = value;
    public static void DeleteKey(string key) => s_values.Remove(key);
    public static void DeleteAll() => s_values.Clear();
    public static void Save() => s_saveCount++;
}

public class KeySetting
{
    public string m_keyName;
    public RectTransform m_keyTransform;
    public KeyCode[] m_blockedButtons = System.Array.Empty<KeyCode>();
}

namespace Valheim.SettingsGui
{
    public class KeyboardMouseSettings : MonoBehaviour
    {
        public List<KeySetting> m_keys = new();
        public int m_keyRows;
        public int m_keyCols;
        public Button m_bottomLeftKeyButton;
        public Button m_bottomRightKeyButton;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SetupKeys()
        {
        }
    }
}
