using System.Reflection;
using System.Windows.Input;

namespace SimOs.Controls.Designer.Commands;

/// <summary>
/// Builds a <see cref="KeyGesture"/> with an explicit display string through the
/// framework-internal (Key, ModifierKeys, string, bool) constructor, reached through reflection.
/// </summary>
internal static class DesignerKeyGesture
{
    /// <summary>
    /// Resolved once per process so a missing constructor fails at first use of this type rather
    /// than at each shortcut creation.
    /// </summary>
    private static readonly ConstructorInfo InternalCtor =
        typeof(KeyGesture).GetConstructor(
            BindingFlags.NonPublic | BindingFlags.Instance,
            null,
            [typeof(Key), typeof(ModifierKeys), typeof(string), typeof(bool)],
            null)
        ?? throw new InvalidOperationException(
            "KeyGesture's internal (Key, ModifierKeys, string, bool) constructor was not found via reflection.");

    public static KeyGesture Create(Key key, ModifierKeys modifiers = ModifierKeys.None, string? displayString = null)
    {
        // With no display string, the gesture shows the enum name of the key, so Key.Delete
        // displays as "Delete".
        var text = displayString ?? key.ToString();
        // The trailing false is passed as the constructor's bool argument; the cast holds because
        // Invoke returns the constructed KeyGesture.
        return (KeyGesture)InternalCtor.Invoke([key, modifiers, text, false]);
    }
}
