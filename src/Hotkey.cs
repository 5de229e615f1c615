using BepInEx.Configuration;
using UnityEngine;

namespace ConVicted;

/// <summary>A configurable key with an optional modifier, read through Unity's legacy input.</summary>
internal class Hotkey
{
    public ConfigEntry<HotkeyKey> Key;
    public ConfigEntry<HotkeyModifier> Modifier;

    /// <summary>The Unity key for the configured key; None when it has no match.</summary>
    public KeyCode KeyCode
    {
        get
        {
            HotkeyKey key = Key.Value;
            // The enum is parsed again only when the configured value changes, not every frame.
            if (key != _cachedKey)
            {
                _cachedKey = key;
                // The match is by name. A HotkeyKey with no KeyCode of the same name yields None,
                // which reads as unbound.
                _cachedKeyCode = Enum.TryParse(key.ToString(), out KeyCode parsed) ? parsed : KeyCode.None;
            }
            return _cachedKeyCode;
        }
    }

    internal static Hotkey Bind(ConfigFile cfg, string section, string name, HotkeyKey defaultKey, string description, HotkeyModifier defaultModifier = HotkeyModifier.None)
    {
        return new Hotkey
        {
            Key = cfg.Bind(section, name, defaultKey, description + " None = not bound."),
            Modifier = cfg.Bind(section, name + "Modifier", defaultModifier,
                "Modifier for " + name + ": None (no modifier held), Shift, Control or Alt.")
        };
    }

    /// <summary>True on the frame the key goes down with exactly the configured modifier held.</summary>
    public bool IsDown()
    {
        KeyCode code = KeyCode;
        if (code == KeyCode.None || !Input.GetKeyDown(code)) return false;

        bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        bool control = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
        // AltGr counts as Alt.
        bool alt = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt) || Input.GetKey(KeyCode.AltGr);
        switch (Modifier.Value)
        {
            // Modifiers must match exactly, so Shift+Ctrl+key fires neither the Shift nor the Ctrl
            // binding.
            case HotkeyModifier.Shift:   return shift && !control && !alt;
            case HotkeyModifier.Control: return control && !shift && !alt;
            case HotkeyModifier.Alt:     return alt && !shift && !control;
        }
        // None, and any other modifier value, requires that no modifier is held, so a plain
        // binding does not fire with Shift down.
        return !shift && !control && !alt;
    }

    public bool IsBound => KeyCode != KeyCode.None;

    public override string ToString()
    {
        if (!IsBound) return "not bound";
        switch (Modifier.Value)
        {
            case HotkeyModifier.Shift:   return "Shift+" + Key.Value.ToString();
            case HotkeyModifier.Control: return "Ctrl+" + Key.Value.ToString();
            case HotkeyModifier.Alt:     return "Alt+" + Key.Value.ToString();
        }
        return Key.Value.ToString();
    }

    private HotkeyKey _cachedKey = HotkeyKey.None;
    private KeyCode _cachedKeyCode = KeyCode.None;
}

/// <summary>The keys a hotkey can take; each name equals the name of its Unity KeyCode.</summary>
internal enum HotkeyKey
{
    None, Backspace, Tab, Return, Escape, Space, Delete, Insert, Home, End, PageUp, PageDown,
    Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
    A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
}

/// <summary>The modifier that must be held, alone, with a hotkey.</summary>
internal enum HotkeyModifier { None, Shift, Control, Alt }
