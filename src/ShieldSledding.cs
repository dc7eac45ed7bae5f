/*
 * Adds a rebindable native keyboard action for starting shield sledding, keeps it in sync with a
 * config shortcut, and applies speed-based camera shake while sledding. Harmony postfixes on
 * ZInput register the action, restore or clear the modifier keys, and write the bound key back to
 * the config on save. The native binding stores only the main key, so modifier keys are kept
 * separately in a static field and checked again when the key is pressed. A prefix and postfix
 * pair on the keyboard settings screen adds a row for the action and then wires its gamepad
 * navigation. The camera prefix replaces the game's shake with a wobble scaled between the minimum
 * and capped sledding speeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using Valheim.SettingsGui;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace ShieldSledding
{
    [HarmonyPatch]
    internal static class SledBindingPatches
    {
        /// <summary>
        /// Runs after the game rebuilds its keyboard and mouse defaults, so the action is recreated
        /// without re-applying the saved path.
        /// </summary>
        [HarmonyPatch(typeof(ZInput), nameof(ZInput.ResetKBMButtons)), HarmonyPostfix]
        static void Register(ZInput __instance) => SledBindings.Register(__instance, false);

        /// <summary>
        /// After the game loads its bindings, the stored modifiers are kept only if the loaded main
        /// key still matches the config.
        /// </summary>
        [HarmonyPatch(typeof(ZInput), nameof(ZInput.Load)), HarmonyPostfix]
        static void Loaded(ZInput __instance) => SledBindings.RestoreModifiers(__instance);

        /// <summary>
        /// Each save of the native bindings is mirrored into the config shortcut.
        /// </summary>
        [HarmonyPatch(typeof(ZInput), nameof(ZInput.Save)), HarmonyPostfix]
        static void Saved(ZInput __instance) => SledBindings.Commit(__instance);

        [HarmonyPatch(typeof(ZInput), nameof(ZInput.ApplyRebind)), HarmonyPostfix]
        static void Rebound(InputActionRebindingExtensions.RebindingOperation rebinding)
        {
            // Rebinding in the game menu captures only a single key, so the stored modifiers are
            // dropped rather than attached to the new key.
            if (rebinding.action.name == SledBindings.ActionName) SledBindings.ClearModifiers();
        }

        [HarmonyPatch(typeof(ZInput), nameof(ZInput.ResetToDefault)), HarmonyPostfix]
        static void Reset(string name)
        {
            if (name == "all" || name == SledBindings.ActionName) SledBindings.ClearModifiers();
        }

        /// <summary>
        /// HarmonyAfter orders this prefix after the listed patches on the same method, so any rows
        /// they add already appear in the key list and layout.
        /// </summary>
        [HarmonyPatch(typeof(KeyboardMouseSettings), "SetupKeys")]
        [HarmonyPrefix, HarmonyAfter("lormelor.birdup", "lormelor.hearthbird", "lormelor.hearthsort")]
        static void AddRow(List<KeySetting> ___m_keys, int ___m_keyRows, int ___m_keyCols, ref Button ___m_bottomLeftKeyButton, ref Button ___m_bottomRightKeyButton)
            => SledBindings.AddSettingsRow(___m_keys, ___m_keyRows, ___m_keyCols, ref ___m_bottomLeftKeyButton, ref ___m_bottomRightKeyButton);
        [HarmonyPatch(typeof(KeyboardMouseSettings), "SetupKeys")]
        [HarmonyPostfix, HarmonyAfter("lormelor.birdup", "lormelor.hearthbird", "lormelor.hearthsort")]
        static void FinishRow(List<KeySetting> ___m_keys) => SledBindings.FinishSettingsRow(___m_keys);
    }

    internal static class SledBindings
    {
        internal const string ActionName = "ShieldSleddingActivation";
        internal const string BindingSaveKey = "kbmBinding_" + ActionName;
        /// <summary>
        /// Modifier keys for the shortcut, which the native button definition cannot hold; empty
        /// means a bare key press is enough.
        /// </summary>
        private static KeyCode[] modifiers = Array.Empty<KeyCode>();
        private static readonly Action<ZInput, string, string, bool, bool, bool, float, float> AddButton =
            AccessTools.MethodDelegate<Action<ZInput, string, string, bool, bool, bool, float, float>>(
                AccessTools.Method(typeof(ZInput), "AddButton", new[]
                {
                    typeof(string), typeof(string), typeof(bool), typeof(bool), typeof(bool), typeof(float), typeof(float)
                }), null, true);
        /// <summary>
        /// Set only while Commit writes the config, so the SettingChanged handler ignores a change
        /// that came from the native binding.
        /// </summary>
        private static bool writingConfig;

        internal static void Initialize()
        {
            ConfigManager.ActivationKey.SettingChanged += ConfigChanged;
            // Register must run first: RestoreModifiers reads the path of the button this creates.
            Register(ZInput.instance, true);
            RestoreModifiers(ZInput.instance);
        }

        internal static void Shutdown() => ConfigManager.ActivationKey.SettingChanged -= ConfigChanged;

        internal static void Register(ZInput controls, bool restoreSaved)
        {
            // The action defaults to Y when first added; the saved preference is seeded from the
            // config main key only when no value has been stored yet.
            if (controls == null || ConfigManager.ActivationKey == null) return;
            if (controls.GetButtonDef(ActionName) == null)
                AddButton(controls, ActionName, ToPath(KeyCode.Y), false, true, true, 0f, 0f);
            if (!PlatformPrefs.HasKey(BindingSaveKey))
                PlatformPrefs.SetString(BindingSaveKey, ToPath(ConfigManager.ActivationKey.Value.MainKey));
            if (restoreSaved)
                controls.GetButtonDef(ActionName).Rebind(PlatformPrefs.GetString(BindingSaveKey, ""));
        }

        internal static void RestoreModifiers(ZInput controls)
        {
            var shortcut = ConfigManager.ActivationKey?.Value ?? default;
            var button = controls?.GetButtonDef(ActionName);
            // Example: config Ctrl+G with the native path for G keeps Ctrl; if the player rebound
            // to H, the paths differ and the modifiers are cleared. The comparison ignores case.
            modifiers = button != null && SamePath(button.GetActionPath(true), ToPath(shortcut.MainKey))
                ? shortcut.Modifiers.ToArray() : Array.Empty<KeyCode>();
        }

        internal static void ClearModifiers() => modifiers = Array.Empty<KeyCode>();

        internal static void Commit(ZInput controls)
        {
            var button = controls?.GetButtonDef(ActionName);
            if (button == null || ConfigManager.ActivationKey == null ||
                !TryFromPath(button.GetActionPath(true), out var key)) return;
            writingConfig = true;
            // The finally block clears the guard even if the config write throws.
            try { ConfigManager.ActivationKey.Value = new KeyboardShortcut(key, modifiers); }
            finally { writingConfig = false; }
        }

        private static void ConfigChanged(object sender, EventArgs args)
        {
            // Handles edits made to the config outside the game: rebinds the native action, adopts
            // the new modifiers and persists the path right away.
            if (writingConfig || ZInput.instance == null) return;
            Register(ZInput.instance, false);
            var shortcut = ConfigManager.ActivationKey.Value;
            var path = ToPath(shortcut.MainKey);
            ZInput.instance.GetButtonDef(ActionName).Rebind(path);
            modifiers = shortcut.Modifiers.ToArray();
            PlatformPrefs.SetString(BindingSaveKey, path);
            PlatformPrefs.Save();
        }

        internal static bool HasNativeBinding => ZInput.instance?.GetButtonDef(ActionName) != null;

        /// <summary>
        /// Ignored while the settings screen is open or a rebind is being captured, so pressing the
        /// key there does not start sledding.
        /// </summary>
        internal static bool WasPressed() => !Settings.instance && !ZInput.s_IsRebindActive &&
            ZInput.GetButtonDown(ActionName) && Utility.AreShortcutModifiersHeld(new(ConfigManager.ActivationKey.Value.MainKey, modifiers));

        internal static string GetLabel()
        {
            // An empty bound path is shown as "None" instead of a modifier prefix with no key.
            if (string.IsNullOrEmpty(ZInput.instance.GetButtonDef(ActionName).GetActionPath(true))) return "None";
            var main = Localization.instance != null
                ? Localization.instance.GetBoundKeyString(ActionName, true)
                : ZInput.instance.GetBoundKeyString(ActionName, true);
            // Modifiers are joined ahead of the main key, so one modifier gives "modifier+key" and
            // none gives the key alone.
            var prefix = string.Join("+", modifiers.Select(Utility.FormatKeyCode));
            return string.IsNullOrEmpty(prefix) ? main : prefix + "+" + main;
        }

        internal static string ToPath(KeyCode key) => BindingPaths.ToPath(key);
        internal static bool TryFromPath(string path, out KeyCode key) => BindingPaths.TryFromPath(path, out key);
        private static bool SamePath(string left, string right) => string.Equals(left, right, StringComparison.OrdinalIgnoreCase);

        internal static void AddSettingsRow(List<KeySetting> keys, int rows, int columns, ref Button bottomLeft, ref Button bottomRight)
        {
            // The action is registered before the row is built so the settings screen can find its
            // binding.
            Register(ZInput.instance, false);
            // Returns if the row already exists, which keeps repeated SetupKeys calls from adding
            // duplicates.
            if (keys == null || keys.Count == 0 || keys.Any(key => key.m_keyName == ActionName)) return;
            var template = keys[0].m_keyTransform;
            var layout = template ? template.parent.GetComponent<GridLayoutGroup>() : null;
            // The row is placed by hand from the grid's metrics, so it gives up if there is no
            // grid or if any key row sits under another parent.
            if (!layout || columns <= 0 || rows <= 0 || keys.Any(key => !key.m_keyTransform || key.m_keyTransform.parent != template.parent))
            {
                Plugin.Log.LogWarning("Shield sledding settings row unavailable: keyboard grid changed.");
                return;
            }
            // Y offset just below the regular rows, e.g. top padding 10, 8 rows, cell height 40,
            // spacing 5 gives 10 + 8 × 45 = 370.
            var bottom = layout.padding.top + rows * (layout.cellSize.y + layout.spacing.y);
            foreach (var key in keys)
            {
                var layoutElement = key.m_keyTransform.GetComponent<LayoutElement>();
                // Rows placed outside the layout push the offset below them, e.g. a 40-high row at
                // y -400 with spacing 5 gives 400 + 20 + 5 = 425.
                if (layoutElement && layoutElement.ignoreLayout)
                    bottom = Mathf.Max(bottom, -key.m_keyTransform.anchoredPosition.y +
                        key.m_keyTransform.rect.height * 0.5f + layout.spacing.y);
            }
            var row = UnityEngine.Object.Instantiate(template, template.parent);
            row.name = "ShieldSledding Binding";
            var button = row.GetComponentInChildren<Button>(true);
            var label = row.GetComponentsInChildren<TMP_Text>(true)
                .FirstOrDefault(text => button && !text.transform.IsChildOf(button.transform));
            if (!button || !label)
            {
                UnityEngine.Object.Destroy(row.gameObject);
                Plugin.Log.LogWarning("Shield sledding settings row unavailable: key row template changed.");
                return;
            }
            label.text = "Shield Surfer";
            // A fresh click event means the clone keeps none of the template's click handlers.
            button.onClick = new Button.ButtonClickedEvent();
            row.SetSiblingIndex(keys[keys.Count - 1].m_keyTransform.GetSiblingIndex() + 1);
            var binding = row.gameObject.AddComponent<SledBindingRow>();
            // The current bottom buttons are stored on the row so FinishSettingsRow can link
            // navigation after SetupKeys has run.
            binding.PreviousLeft = bottomLeft;
            binding.PreviousRight = bottomRight;
            keys.Add(new() { m_keyName = ActionName, m_keyTransform = row, m_blockedButtons = Array.Empty<KeyCode>() });
            (row.GetComponent<LayoutElement>() ?? row.gameObject.AddComponent<LayoutElement>()).ignoreLayout = true;
            layout.constraint = GridLayoutGroup.Constraint.FixedRowCount;
            layout.constraintCount = rows;
            row.anchorMin = row.anchorMax = Vector2.up;
            row.pivot = new(0.5f, 0.5f);
            row.sizeDelta = layout.cellSize;
            // Anchored to the grid's top-left corner and centred in the first column, one cell
            // below the computed offset.
            row.anchoredPosition = new(layout.padding.left + layout.cellSize.x * 0.5f, -bottom - layout.cellSize.y * 0.5f);
            var grid = (RectTransform)layout.transform;
            grid.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical,
                Mathf.Max(grid.rect.height, bottom + layout.cellSize.y + layout.padding.bottom));
            // The new button becomes the bottom-left button passed on to SetupKeys.
            bottomLeft = button;
        }

        internal static void FinishSettingsRow(List<KeySetting> keys)
        {
            var key = keys?.FirstOrDefault(item => item.m_keyName == ActionName);
            var row = key != null ? key.m_keyTransform.GetComponent<SledBindingRow>() : null;
            // Only acts when AddSettingsRow added the row on this pass.
            if (!row) return;
            var button = key.m_keyTransform.GetComponentInChildren<Button>(true);
            var navigation = button.navigation;
            navigation.mode = Navigation.Mode.Explicit;
            // Up and right lead back to the former bottom buttons, and the former bottom-left now
            // leads down to this row.
            navigation.selectOnUp = row.PreviousLeft;
            navigation.selectOnRight = row.PreviousRight;
            navigation.selectOnDown = null;
            navigation.selectOnLeft = null;
            button.navigation = navigation;
            if (row.PreviousLeft)
            {
                navigation = row.PreviousLeft.navigation;
                navigation.selectOnDown = button;
                row.PreviousLeft.navigation = navigation;
            }
        }
    }

    /// <summary>
    /// Carries the bottom buttons captured before SetupKeys ran over to the postfix that sets up
    /// navigation.
    /// </summary>
    internal sealed class SledBindingRow : MonoBehaviour
    {
        internal Button PreviousLeft;
        internal Button PreviousRight;
    }

    [HarmonyPatch(typeof(GameCamera), nameof(GameCamera.UpdateCameraShake))]
    internal static class SledCameraShake
    {
        internal static float CalculateAmplitude(float speed, float minimumSpeed,
            float maximumSpeed, float configuredStrength)
        {
            // Non-finite inputs give no shake rather than propagating NaN into the camera
            // rotation.
            if (float.IsNaN(speed) || float.IsInfinity(speed) ||
                float.IsNaN(minimumSpeed) || float.IsInfinity(minimumSpeed) ||
                float.IsNaN(maximumSpeed) || float.IsInfinity(maximumSpeed) ||
                float.IsNaN(configuredStrength) || float.IsInfinity(configuredStrength)) return 0f;
            minimumSpeed = Math.Max(0f, minimumSpeed);
            if (configuredStrength <= 0f || maximumSpeed <= minimumSpeed) return 0f;
            // Linear between the speeds and clamped, e.g. speed 10, min 4, max 16, strength 2
            // gives 0.5 × 2 = 1; below min gives 0, above max gives 2.
            var ratio = Math.Max(0f, Math.Min(1f, (speed - minimumSpeed) / (maximumSpeed - minimumSpeed)));
            return configuredStrength * ratio;
        }

        [HarmonyPrefix]
        static bool Prefix(GameCamera __instance, float dt, ref float ___m_shakeIntensity,
            bool ___m_cameraShakeEnabled, bool ___m_freeFly)
        {
            var controller = ShieldSledController.Instance;
            var player = Player.m_localPlayer;
            // Returning true leaves the game's own shake untouched whenever sledding, its camera
            // effects or the local player are not active, or free-fly is on.
            if (!ConfigManager.EnableShieldSledding.Value || !ConfigManager.EnableCameraEffects.Value ||
                controller == null || !controller.IsSledding || !player || player.IsDead() || ___m_freeFly)
                return true;
            // While sledding the game's own shake is skipped, so its intensity is decayed here by
            // dt to match, letting earlier shake fade instead of freezing, and is added to the
            // speed wobble below.
            ___m_shakeIntensity = Mathf.Max(0f, ___m_shakeIntensity - dt);
            // With shake turned off, the original still stays skipped, but the decay above has
            // already run.
            if (!___m_cameraShakeEnabled) return false;
            var speedLimit = ShieldSpeedRegistry.GetSoftCoastHardCap(player, controller.LockedShield);
            var configuredLimit = ConfigManager.MaximumSpeed.Value;
            // A positive configured maximum can only lower the shield's cap, never raise it.
            if (configuredLimit > 0f) speedLimit = Mathf.Min(speedLimit, configuredLimit);
            var amplitude = CalculateAmplitude(controller.CurrentSpeed,
                ConfigManager.MinimumSledSpeed.Value, speedLimit, ConfigManager.CameraShakeStrength.Value)
                + ___m_shakeIntensity;
            if (amplitude > 0f)
            {
                var phase = Time.time * __instance.m_shakeFreq;
                // Pitch follows sine and yaw follows cosine at 0.9 times the frequency, so the two
                // axes drift out of step instead of tracing a fixed loop.
                __instance.transform.rotation *= Quaternion.Euler(
                    Mathf.Sin(phase) * amplitude,
                    Mathf.Cos(phase * 0.9f) * amplitude,
                    0f);
            }
            // False skips the game's own shake, so the camera is not shaken twice.
            return false;
        }
    }
}
