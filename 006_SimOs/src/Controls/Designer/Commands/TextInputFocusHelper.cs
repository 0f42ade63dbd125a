/*
 * Tells whether keyboard focus currently sits in a TextBox, ComboBox or PasswordBox.
 */
using System.Windows.Controls;
using System.Windows.Input;

namespace SimOs.Controls.Designer.Commands;

internal static class TextInputFocusHelper
{
    public static bool IsTextInputFocused() =>
        Keyboard.FocusedElement is TextBox or ComboBox or PasswordBox;
}
