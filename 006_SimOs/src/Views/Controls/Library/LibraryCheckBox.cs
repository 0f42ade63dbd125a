/*
 * Clicks still raise Click, but the empty OnToggle leaves IsChecked unchanged.
 */
using System.Windows.Controls;

namespace SimOs.Views.Controls.Library;

public sealed class LibraryCheckBox : CheckBox
{
    protected override void OnToggle()
    {
    }
}
