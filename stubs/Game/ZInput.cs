// Stand-in for the game's ZInput: named buttons bound to Input System style key paths
// ("<Keyboard>/y", "<Mouse>/leftButton"), read from the engine's key state; rebinding, reset to
// defaults, and saving/loading the bindings to PlatformPrefs under "kbmBinding_<name>".
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.InputSystem;

public class ZInput
{
    public class ButtonDef
    {
        public string m_name;
        public string m_path = "";
        public string m_defaultPath = "";
        public bool m_altKey;
        public bool m_showHints;
        public bool m_rebindable;
        public float m_repeatDelay;
        public float m_repeatInterval;

        public void Rebind(string path) => m_path = path ?? "";
        /// <summary>
        /// The keyboardMouse flag is ignored: each button holds one keyboard or mouse path and has
        /// no gamepad binding, unlike the game, which also binds gamepad controls.
        /// </summary>
        public string GetActionPath(bool keyboardMouse) => m_path;
        public KeyCode GetKey() => PathToKeyCode(m_path);
    }

    public static ZInput instance;
    public static bool s_IsRebindActive;
    public const string SaveKeyPrefix = "kbmBinding_";

    private readonly Dictionary<string, ButtonDef> m_buttons = new();
    // The key path picked by the rebind in progress (see StartRebind/ApplyRebind).
    private string m_pendingRebindPath;

    public static void Initialize()
    {
        if (instance != null) return;
        instance = new ZInput();
        instance.ResetKBMButtons();
        instance.Load();
    }

    public static void Shutdown() => instance = null;

    private void AddButton(string name, string path, bool altKey, bool showHints, bool rebindable, float repeatDelay, float repeatInterval)
    {
        m_buttons[name] = new ButtonDef
        {
            m_name = name, m_path = path ?? "", m_defaultPath = path ?? "", m_altKey = altKey, m_showHints = showHints,
            m_rebindable = rebindable, m_repeatDelay = repeatDelay, m_repeatInterval = repeatInterval,
        };
    }

    private void AddKey(string name, KeyCode key) => AddButton(name, KeyCodeToPath(key, false), false, true, true, 0f, 0f);

    public ButtonDef GetButtonDef(string name) => name != null && m_buttons.TryGetValue(name, out ButtonDef def) ? def : null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetKBMButtons()
    {
        m_buttons.Clear();
        AddKey("Forward", KeyCode.W);
        AddKey("Backward", KeyCode.S);
        AddKey("Left", KeyCode.A);
        AddKey("Right", KeyCode.D);
        AddKey("Jump", KeyCode.Space);
        AddKey("Run", KeyCode.LeftShift);
        AddKey("Crouch", KeyCode.LeftControl);
        AddKey("Attack", KeyCode.Mouse0);
        AddKey("SecondaryAttack", KeyCode.Mouse2);
        AddKey("Block", KeyCode.Mouse1);
        AddKey("Use", KeyCode.E);
        AddKey("Inventory", KeyCode.Tab);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load()
    {
        foreach (ButtonDef def in m_buttons.Values)
            if (PlatformPrefs.HasKey(SaveKeyPrefix + def.m_name))
                def.Rebind(PlatformPrefs.GetString(SaveKeyPrefix + def.m_name, def.m_path));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save()
    {
        foreach (ButtonDef def in m_buttons.Values)
            PlatformPrefs.SetString(SaveKeyPrefix + def.m_name, def.m_path);
        PlatformPrefs.Save();
    }

    // Starts an interactive rebind of a button; the next key pressed (see UpdateRebind) completes it.
    public InputActionRebindingExtensions.RebindingOperation StartRebind(string name)
    {
        if (GetButtonDef(name) == null) return null;
        s_IsRebindActive = true;
        m_pendingRebindPath = null;
        // The operation is never started, so the Input System does not listen for a key.
        // UpdateRebind instead polls the legacy key state and applies the first key down.
        m_rebinding = new InputAction(name).PerformInteractiveRebinding();
        return m_rebinding;
    }

    private InputActionRebindingExtensions.RebindingOperation m_rebinding;

    // Called by the settings screen every frame while a rebind is active: the first key down is the new binding.
    public void UpdateRebind()
    {
        if (!s_IsRebindActive || m_rebinding == null) return;
        foreach (KeyCode key in Enum.GetValues(typeof(KeyCode)))
        {
            if (key == KeyCode.None || key >= KeyCode.JoystickButton0 || !Input.GetKeyDown(key)) continue;
            m_pendingRebindPath = KeyCodeToPath(key, false);
            ApplyRebind(m_rebinding);
            return;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyRebind(InputActionRebindingExtensions.RebindingOperation rebinding)
    {
        ButtonDef def = GetButtonDef(rebinding?.action?.name);
        if (def != null && m_pendingRebindPath != null) def.Rebind(m_pendingRebindPath);
        m_pendingRebindPath = null;
        m_rebinding = null;
        s_IsRebindActive = false;
        rebinding?.Dispose();
    }

    // "all" resets every button; otherwise the named one.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetToDefault(string name)
    {
        foreach (ButtonDef def in m_buttons.Values)
            if (name == "all" || def.m_name == name) def.Rebind(def.m_defaultPath);
    }

    public string GetBoundKeyString(string name, bool keyboardMouse)
    {
        ButtonDef def = GetButtonDef(name);
        if (def == null || string.IsNullOrEmpty(def.m_path)) return "";
        KeyCode key = PathToKeyCode(def.m_path);
        return key switch
        {
            KeyCode.Mouse0 => "LMB", KeyCode.Mouse1 => "RMB", KeyCode.Mouse2 => "MMB",
            >= KeyCode.Alpha0 and <= KeyCode.Alpha9 => ((int)(key - KeyCode.Alpha0)).ToString(),
            _ => key.ToString(),
        };
    }

    public static bool GetButton(string name) => instance?.GetButtonDef(name) is ButtonDef def && GetKey(def.GetKey());
    public static bool GetButtonDown(string name) => instance?.GetButtonDef(name) is ButtonDef def && GetKeyDown(def.GetKey());

    public static bool GetKey(KeyCode key, bool alwaysRecord = false) => key != KeyCode.None && Input.GetKey(key);
    public static bool GetKeyDown(KeyCode key, bool alwaysRecord = false) => key != KeyCode.None && Input.GetKeyDown(key);

    // Input System control names: letters and most keys are the camel-cased key name; digits,
    // control keys and mouse buttons have their own names. KeyCode.None gives "<Keyboard>/None".
    private static string KeyCodeToPath(KeyCode key, bool emptyNoneKey)
    {
        if (key == KeyCode.None) return emptyNoneKey ? "" : "<Keyboard>/None";
        if (key >= KeyCode.JoystickButton0) return "";
        switch (key)
        {
            case KeyCode.Mouse0: return "<Mouse>/leftButton";
            case KeyCode.Mouse1: return "<Mouse>/rightButton";
            case KeyCode.Mouse2: return "<Mouse>/middleButton";
            case KeyCode.Mouse3: return "<Mouse>/forwardButton";
            case KeyCode.Mouse4: return "<Mouse>/backButton";
            case KeyCode.Mouse5: return "<Mouse>/button6";
            case KeyCode.Mouse6: return "<Mouse>/button7";
            case KeyCode.LeftControl: return "<Keyboard>/leftCtrl";
            case KeyCode.RightControl: return "<Keyboard>/rightCtrl";
            case KeyCode.Return: return "<Keyboard>/enter";
        }
        string name = key.ToString();
        if (key >= KeyCode.Alpha0 && key <= KeyCode.Alpha9) name = name.Substring(5);
        else if (name.StartsWith("Keypad")) name = "numpad" + name.Substring(6);
        return "<Keyboard>/" + char.ToLowerInvariant(name[0]) + name.Substring(1);
    }

    private static Dictionary<string, KeyCode> s_pathToKey;

    public static KeyCode PathToKeyCode(string path)
    {
        if (s_pathToKey == null)
        {
            var map = new Dictionary<string, KeyCode>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyCode key in Enum.GetValues(typeof(KeyCode)))
            {
                string p = KeyCodeToPath(key, true);
                if (p.Length > 0) map.TryAdd(p, key);
            }
            s_pathToKey = map;
        }
        return !string.IsNullOrEmpty(path) && s_pathToKey.TryGetValue(path, out KeyCode k) ? k : KeyCode.None;
    }
}
