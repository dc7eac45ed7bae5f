// Stand-in for BepInEx's KeyboardShortcut (BepInEx.Configuration): a main key plus modifier keys,
// written and read as text like "Y + LeftShift".
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    /// <summary>
    /// This stub only holds and converts keys; BepInEx's KeyboardShortcut also checks Unity's Input
    /// through IsDown, IsPressed and IsUp.
    /// </summary>
    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);

        private readonly KeyCode[] modifiers;

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => modifiers ?? Array.Empty<KeyCode>();

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            this.modifiers = mainKey == KeyCode.None || modifiers == null
                ? Array.Empty<KeyCode>()
                : modifiers.Where(m => m != mainKey).Distinct().ToArray();
        }

        // "Y + LeftShift"; "None" when no main key is set.
        public string Serialize() =>
            string.Join(" + ", new[] { MainKey }.Concat(Modifiers).Select(k => k.ToString()));

        // Reads the Serialize form; an unknown key name gives Empty.
        public static KeyboardShortcut Deserialize(string str)
        {
            if (string.IsNullOrWhiteSpace(str)) return Empty;
            var keys = new List<KeyCode>();
            foreach (string part in str.Split('+'))
            {
                string name = part.Trim();
                if (name.Length == 0) continue;
                if (!Enum.TryParse(name, true, out KeyCode key) || !Enum.IsDefined(typeof(KeyCode), key)) return Empty;
                keys.Add(key);
            }
            return keys.Count == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        public override string ToString() => Serialize();

        public bool Equals(KeyboardShortcut other) => MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);
        public override bool Equals(object obj) => obj is KeyboardShortcut other && Equals(other);
        public override int GetHashCode() => Modifiers.Aggregate((int)MainKey, (h, k) => h * 31 + (int)k);
        public static bool operator ==(KeyboardShortcut a, KeyboardShortcut b) => a.Equals(b);
        public static bool operator !=(KeyboardShortcut a, KeyboardShortcut b) => !a.Equals(b);
    }
}
