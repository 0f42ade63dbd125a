/*
 * Converts between WPF Key values and USB HID keyboard usage bytes and modifier bits.
 * TryGetModifierBit and TryGetUsage map from WPF to HID, with zero meaning no mapping. TryGetKey
 * and GetModifierKeys map back; TryGetKey uses a frozen lookup built once from TryGetUsage, so
 * both directions stay consistent.
 */
using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Windows.Input;

namespace SimOs.Core.Devices.DesktopInput;

/// <summary>
/// Keyboard translation between WPF and the USB HID Keyboard usage page. This is deliberately
/// not a KeyInterop cast: WPF's numeric values are its own Key enumeration, not Win32
/// virtual-key codes.
/// </summary>
public static class DesktopKeyUsages
{
    /// <summary>
    /// Caps how many ordinary key usages a chord or binding may hold.
    /// </summary>
    public const int MaxKeyUsages = 6;
    /// <summary>
    /// Indexed by modifier bit position, in the same order as the masks in TryGetModifierBit, so
    /// bit 0 is LeftCtrl and bit 7 is RWin.
    /// </summary>
    private static readonly Key[] ModifierKeysByBit = [
        Key.LeftCtrl, Key.LeftShift, Key.LeftAlt, Key.LWin,
        Key.RightCtrl, Key.RightShift, Key.RightAlt, Key.RWin];
    /// <summary>
    /// Built once at type initialization by inverting TryGetUsage over every Key value.
    /// </summary>
    private static readonly FrozenDictionary<byte, Key> KeysByUsage = BuildKeysByUsage();

    public static bool TryGetModifierBit(Key key, out byte bit)
    {
        bit = key switch
        {
            Key.LeftCtrl => 0x01,
            Key.LeftShift => 0x02,
            Key.LeftAlt => 0x04,
            Key.LWin => 0x08,
            Key.RightCtrl => 0x10,
            Key.RightShift => 0x20,
            Key.RightAlt => 0x40,
            Key.RWin => 0x80,
            _ => 0
        };
        return bit != 0;
    }

    public static bool TryGetUsage(Key key, out byte usage)
    {
        // The ranges rely on WPF Key values being consecutive within A-Z, D1-D9, F1-F12, NumPad1-9
        // and F13-F24. Example: Key.C is two after Key.A, giving 0x04 + 2 = 0x06; F13 gives 0x68.
        usage = key switch
        {
            >= Key.A and <= Key.Z => (byte)(0x04 + ((int)key - (int)Key.A)),
            >= Key.D1 and <= Key.D9 => (byte)(0x1E + ((int)key - (int)Key.D1)),
            Key.D0 => 0x27,
            Key.Enter => 0x28,
            Key.Escape => 0x29,
            Key.Back => 0x2A,
            Key.Tab => 0x2B,
            Key.Space => 0x2C,
            Key.OemMinus => 0x2D,
            Key.OemPlus => 0x2E,
            Key.OemOpenBrackets => 0x2F,
            Key.OemCloseBrackets => 0x30,
            Key.OemPipe => 0x31,
            Key.OemSemicolon => 0x33,
            Key.OemQuotes => 0x34,
            Key.OemTilde => 0x35,
            Key.OemComma => 0x36,
            Key.OemPeriod => 0x37,
            Key.OemQuestion => 0x38,
            Key.CapsLock => 0x39,
            >= Key.F1 and <= Key.F12 => (byte)(0x3A + ((int)key - (int)Key.F1)),
            Key.PrintScreen => 0x46,
            Key.Scroll => 0x47,
            Key.Pause => 0x48,
            Key.Insert => 0x49,
            Key.Home => 0x4A,
            Key.PageUp => 0x4B,
            Key.Delete => 0x4C,
            Key.End => 0x4D,
            Key.PageDown => 0x4E,
            Key.Right => 0x4F,
            Key.Left => 0x50,
            Key.Down => 0x51,
            Key.Up => 0x52,
            Key.NumLock => 0x53,
            Key.Divide => 0x54,
            Key.Multiply => 0x55,
            Key.Subtract => 0x56,
            Key.Add => 0x57,
            >= Key.NumPad1 and <= Key.NumPad9 => (byte)(0x59 + ((int)key - (int)Key.NumPad1)),
            Key.NumPad0 => 0x62,
            Key.Decimal => 0x63,
            Key.OemBackslash => 0x64,
            Key.Apps => 0x65,
            >= Key.F13 and <= Key.F24 => (byte)(0x68 + ((int)key - (int)Key.F13)),
            _ => 0
        };
        // Keys not listed, modifiers included, yield 0 and so report no usage.
        return usage != 0;
    }

    public static bool TryGetKey(byte usage, out Key key) => KeysByUsage.TryGetValue(usage, out key);

    public static IReadOnlyList<Key> GetModifierKeys(byte modifiers)
    {
        var keys = new List<Key>();
        for (int bit = 0; bit < ModifierKeysByBit.Length; bit++)
        {
            // Example: modifiers 0x22 set bits 1 and 5, returning LeftShift then RightShift.
            if ((modifiers & (1 << bit)) != 0)
                keys.Add(ModifierKeysByBit[bit]);
        }
        return keys;
    }

    private static FrozenDictionary<byte, Key> BuildKeysByUsage()
    {
        var keys = new Dictionary<byte, Key>();
        foreach (var key in Enum.GetValues<Key>())
        {
            if (TryGetUsage(key, out byte usage))
                keys.TryAdd(usage, key);
        }
        return keys.ToFrozenDictionary();
    }
}
