// Stand-in for BepInEx 5 (the mod loader), a small working replacement: a key combination
// setting, written as "F10 + LeftControl" (main key first) or "None", read through Unity's input.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();
        private readonly KeyCode[] modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            modifiers = modifiers ?? new KeyCode[0];
            if (mainKey == KeyCode.None && modifiers.Any(m => m != KeyCode.None)) throw new ArgumentException("Can't set mainKey to KeyCode.None if there are any modifiers");
            MainKey = mainKey;
            // Modifiers keep the given order here; BepInEx 5 sorts them by key code, which shows
            // in ToString.
            this.modifiers = modifiers.Where(m => m != KeyCode.None && m != mainKey).Distinct().ToArray();
        }
        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => modifiers ?? Enumerable.Empty<KeyCode>();

        private static readonly KeyCode[] modifierKeys = { KeyCode.LeftControl, KeyCode.RightControl, KeyCode.LeftShift, KeyCode.RightShift, KeyCode.LeftAlt, KeyCode.RightAlt };

        /// <summary>True in the frame the main key goes down with exactly this combination's modifiers held.</summary>
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && ModifiersMatch();
        private bool ModifiersMatch()
        {
            var wanted = Modifiers.ToArray();
            var main = MainKey;
            return wanted.All(Input.GetKey) && modifierKeys.All(key => key == main || wanted.Contains(key) || !Input.GetKey(key));
        }

        /// <summary>
        /// An empty shortcut prints "None" here, where BepInEx 5 prints "Not set".
        /// </summary>
        public override string ToString() => string.Join(" + ", new[] { MainKey }.Concat(Modifiers));

        /// <summary>Reads the ToString form; text naming no key, or an unknown one, gives Empty.</summary>
        public static KeyboardShortcut Deserialize(string text)
        {
            try
            {
                var keys = text.Split(new[] { ' ', '+', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries).Select(Key).ToArray();
                return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
            }
            catch (Exception e) when (e is ArgumentException || e is OverflowException)
            {
                Logger.Core.LogError("Failed to read keyboard shortcut \"" + text + "\": " + e.Message);
                return Empty;
            }
        }
        private static KeyCode Key(string name)
        {
            var key = (KeyCode)Enum.Parse(typeof(KeyCode), name, true);
            return Enum.IsDefined(typeof(KeyCode), key) ? key : throw new ArgumentException(name + " is not a key");
        }

        public bool Equals(KeyboardShortcut other) => MainKey == other.MainKey && Modifiers.OrderBy(k => k).SequenceEqual(other.Modifiers.OrderBy(k => k));
        public override bool Equals(object obj) => obj is KeyboardShortcut other && Equals(other);
        public override int GetHashCode() => Modifiers.Aggregate((int)MainKey, (hash, key) => hash ^ ((int)key << 9));
    }
}
