using System.Windows;
using SimOs.Controls.Designer.Snap;

namespace SimOs.Controls.Designer.Services;

/// <summary>
/// Exposes the full set of designer services to commands and input modes.
/// </summary>
public interface IDesignerServices
{
    /// <summary>
    /// Each member is one of the designer services that commands and input modes reach through this
    /// object.
    /// </summary>
    IDesignerCoordinateService Coordinates { get; }
    IDesignerSelectionService Selection { get; }
    IDesignerHistoryService History { get; }
    IDesignerViewportService Viewport { get; }
    IDesignerGuideManager GuideManager { get; }
    ISnapEngine SnapEngine { get; }
}
