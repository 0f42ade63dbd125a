using System.Windows.Controls;

namespace SimOs.Views.Controls.Catalog;

/// <summary>
/// Publish form for a catalog entry. Pure presentation — this view only
/// binds state and has no logic of its own.
/// </summary>
public partial class CatalogPublishView : UserControl
{
    public CatalogPublishView()
    {
        // Only loads the XAML; every field and status line is driven by bindings.
        InitializeComponent();
    }
}
