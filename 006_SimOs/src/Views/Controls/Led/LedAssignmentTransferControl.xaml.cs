/*
 * User control whose code-behind does nothing beyond loading its XAML markup.
 */
using System.Windows.Controls;

namespace SimOs.Views.Controls.Led;

public partial class LedAssignmentTransferControl : UserControl
{
    public LedAssignmentTransferControl()
    {
        InitializeComponent();
    }
}
