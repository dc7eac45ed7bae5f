/*
 * Converts between Unity KeyCodes and native ZInput binding paths, with an empty string meaning no
 * binding. ToPath calls a non-public ZInput converter through a delegate bound by reflection, and
 * TryFromPath inverts it by running every non-joystick KeyCode through ToPath until one matches
 * ignoring case.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace ShieldSledding;

/// <summary>
/// Helpers for translating Unity <see cref="KeyCode"/> values to and from native ZInput key paths.
/// </summary>
internal static class BindingPaths
{
    /// <summary>
    /// Bound once at class initialization, so later conversions skip reflection.
    /// </summary>
    private static readonly Func<KeyCode, bool, string> NativeKeyToPath = (Func<KeyCode, bool, string>)(
        typeof(ZInput).GetMethod(
            name: "KeyCodeToPath",
            bindingAttr: BindingFlags.NonPublic | BindingFlags.Static,
            binder: null,
            types: new[] { typeof(KeyCode), typeof(bool) },
            modifiers: null)
        .CreateDelegate(typeof(Func<KeyCode, bool, string>)));

    internal static string ToPath(KeyCode key)
    {
        // Codes from JoystickButton0 up are joystick buttons, which have no path here.
        if (key == KeyCode.None || key >= KeyCode.JoystickButton0)
        {
            return string.Empty;
        }

        // Mouse3 and Mouse4 are swapped before conversion; since TryFromPath goes through ToPath,
        // a round trip still returns the original key.
        switch (key)
        {
            case KeyCode.Mouse4:
                key = KeyCode.Mouse3;
                break;
            case KeyCode.Mouse3:
                key = KeyCode.Mouse4;
                break;
        }

        string path = NativeKeyToPath(key, false);
        return SamePath(path, "<Keyboard>/None") ? string.Empty : path;
    }

    internal static bool TryFromPath(string path, out KeyCode key)
    {
        key = KeyCode.None;
        if (string.IsNullOrEmpty(path))
        {
            // An empty path counts as a valid "no binding" and succeeds with KeyCode.None.
            return true;
        }
        foreach (KeyCode candidate in Enum.GetValues(typeof(KeyCode)))
        {
            if (candidate >= KeyCode.JoystickButton0)
            {
                continue;
            }
            string candidatePath = ToPath(candidate);
            if (string.IsNullOrEmpty(candidatePath))
            {
                continue;
            }
            // The first match in enumeration order wins.
            if (SamePath(candidatePath, path))
            {
                key = candidate;
                return true;
            }
        }
        return false;
    }

    private static bool SamePath(string left, string right)
    {
        return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
    }
}
