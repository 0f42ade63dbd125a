/*
 * Offers guide commands. When no item was hit, it adds items that create a horizontal or vertical
 * guide at the clicked canvas point. In every case it adds items that remove horizontal, vertical
 * or all guides, and these are disabled when the guide manager reports no guides.
 */
using System.Collections.Generic;
using System.Windows.Controls;
using SimOs.Controls.Designer;

namespace SimOs.Controls.Designer.Menu;

/// <summary>
/// Contributes guide-related commands to the context menu.
/// Adding guides is only offered on empty canvas (no item hit).
/// </summary>
internal sealed class GuideMenuContributor : IContextMenuContributor
{
    private readonly DesignerGuideManager _guideManager;

    public GuideMenuContributor(DesignerGuideManager guideManager)
    {
        _guideManager = guideManager;
    }

    public int Order => 800;

    public void Contribute(ContextMenuContext context, IList<object> items)
    {
        // Add items appear only on empty canvas; the remove items below are added either way.
        if (context.HitItem is null)
        {
            var addHorizontal = new MenuItem { Header = "Add _Horizontal Guide" };
            // A horizontal guide takes the click's Y and a vertical guide its X, both from the
            // position recorded when the menu opened.
            addHorizontal.Click += (_, _) =>
                _guideManager.AddGuide(System.Windows.Controls.Orientation.Horizontal, context.CanvasPosition.Y);
            items.Add(addHorizontal);

            var addVertical = new MenuItem { Header = "Add _Vertical Guide" };
            addVertical.Click += (_, _) =>
                _guideManager.AddGuide(System.Windows.Controls.Orientation.Vertical, context.CanvasPosition.X);
            items.Add(addVertical);
        }

        // Guides are exported only to count them. hasGuides covers every guide, so Remove
        // Horizontal stays enabled even if only vertical guides exist.
        var guides = _guideManager.ExportGuides();
        var hasGuides = guides.Count > 0;
        var removeHorizontal = new MenuItem { Header = "Remove Horizontal Guides", IsEnabled = hasGuides };
        removeHorizontal.Click += (_, _) => _guideManager.RemoveGuides(System.Windows.Controls.Orientation.Horizontal);
        items.Add(removeHorizontal);

        var removeVertical = new MenuItem { Header = "Remove Vertical Guides", IsEnabled = hasGuides };
        removeVertical.Click += (_, _) => _guideManager.RemoveGuides(System.Windows.Controls.Orientation.Vertical);
        items.Add(removeVertical);

        var removeAll = new MenuItem { Header = "Remove All Guides", IsEnabled = hasGuides };
        removeAll.Click += (_, _) => _guideManager.RemoveAllGuides();
        items.Add(removeAll);
    }
}
