// Stand-in for the game's menus and text fields (Settings, Console, Chat, Menu, Minimap,
// InventoryGui, TextInput: each open/focused or not, as the host sets it), Localization, the
// saved preferences PlatformPrefs, and the keyboard settings screen KeyboardMouseSettings with its
// key rows (KeySetting): a grid of rows built with the screen, set up (SetupKeys) each time it opens,
// a click on a row's button rebinds its key through ZInput.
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

        // The game's keys shown in the grid, row by row, m_keyCols to a row.
        private static readonly string[] s_gridKeys =
            { "Forward", "Backward", "Left", "Right", "Jump", "Run", "Crouch", "Use", "Attack", "SecondaryAttack", "Block", "Inventory" };

        // The screen as built: a grid (GridLayoutGroup) of key rows placed cell by cell from the top left, each row a
        // name label and a button showing the bound key; the buttons at the left and right end of the last row are
        // the bottom buttons.
        private void Awake()
        {
            var grid = (RectTransform)new GameObject("Keys", typeof(RectTransform), typeof(GridLayoutGroup)).transform;
            grid.SetParent(transform, false);
            var layout = grid.GetComponent<GridLayoutGroup>();
            layout.padding = new RectOffset(10, 10, 10, 10);
            layout.cellSize = new Vector2(300f, 40f);
            layout.spacing = new Vector2(10f, 5f);
            layout.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            layout.constraintCount = m_keyCols = 2;
            m_keyRows = (s_gridKeys.Length + m_keyCols - 1) / m_keyCols;
            grid.anchorMin = grid.anchorMax = grid.pivot = Vector2.up;
            grid.sizeDelta = new Vector2(layout.padding.horizontal + m_keyCols * layout.cellSize.x + (m_keyCols - 1) * layout.spacing.x,
                layout.padding.vertical + m_keyRows * layout.cellSize.y + (m_keyRows - 1) * layout.spacing.y);
            for (int i = 0; i < s_gridKeys.Length; i++)
            {
                var row = (RectTransform)new GameObject(s_gridKeys[i], typeof(RectTransform)).transform;
                row.SetParent(grid, false);
                row.anchorMin = row.anchorMax = Vector2.up;
                row.sizeDelta = layout.cellSize;
                row.anchoredPosition = new Vector2(layout.padding.left + (i % m_keyCols) * (layout.cellSize.x + layout.spacing.x) + layout.cellSize.x * 0.5f,
                    -(layout.padding.top + (i / m_keyCols) * (layout.cellSize.y + layout.spacing.y) + layout.cellSize.y * 0.5f));
                new GameObject("Label", typeof(RectTransform), typeof(TMPro.TextMeshProUGUI)).transform.SetParent(row, false);
                row.GetComponentInChildren<TMPro.TMP_Text>().text = s_gridKeys[i];
                var button = new GameObject("Button", typeof(RectTransform), typeof(Button)).transform;
                button.SetParent(row, false);
                new GameObject("Text", typeof(RectTransform), typeof(TMPro.TextMeshProUGUI)).transform.SetParent(button, false);
                m_keys.Add(new KeySetting { m_keyName = s_gridKeys[i], m_keyTransform = row });
            }
            m_bottomLeftKeyButton = m_keys[(m_keyRows - 1) * m_keyCols].m_keyTransform.GetComponentInChildren<Button>();
            m_bottomRightKeyButton = m_keys[s_gridKeys.Length - 1].m_keyTransform.GetComponentInChildren<Button>();
        }

        // The screen opens (or is shown again).
        private void OnEnable() => SetupKeys();

        // Every key's button starts a rebind of its key and shows its binding; the grid's buttons link to their
        // neighbours for navigation.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SetupKeys()
        {
            foreach (KeySetting key in m_keys)
            {
                var button = key.m_keyTransform.GetComponentInChildren<Button>(true);
                string name = key.m_keyName;
                button.onClick.RemoveAllListeners();
                button.onClick.AddListener(() => ZInput.instance.StartRebind(name));
            }
            int count = System.Math.Min(m_keys.Count, m_keyRows * m_keyCols);
            Button At(int i) => i >= 0 && i < count ? m_keys[i].m_keyTransform.GetComponentInChildren<Button>(true) : null;
            for (int i = 0; i < count; i++)
            {
                var button = At(i);
                int col = i % m_keyCols;
                button.navigation = new Navigation
                {
                    mode = Navigation.Mode.Explicit, selectOnUp = At(i - m_keyCols), selectOnDown = At(i + m_keyCols),
                    selectOnLeft = col > 0 ? At(i - 1) : null, selectOnRight = col < m_keyCols - 1 ? At(i + 1) : null,
                };
            }
            UpdateBindings();
        }

        private void UpdateBindings()
        {
            foreach (KeySetting key in m_keys)
                key.m_keyTransform.GetComponentInChildren<Button>(true).GetComponentInChildren<TMPro.TMP_Text>(true).text =
                    Localization.instance.GetBoundKeyString(key.m_keyName, true);
        }

        // While a rebind is active the next key pressed completes it, and the bindings shown are refreshed.
        private void Update()
        {
            if (!ZInput.s_IsRebindActive) return;
            ZInput.instance.UpdateRebind();
            if (!ZInput.s_IsRebindActive) UpdateBindings();
        }
    }
}
