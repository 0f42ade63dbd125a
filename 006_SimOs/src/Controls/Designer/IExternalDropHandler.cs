using System.Windows;

namespace SimOs.Controls.Designer;

/// <summary>
/// Handles data dragged onto the designer canvas from outside.
/// </summary>
public interface IExternalDropHandler
{
    /// <summary>
    /// The drop point is in normalized canvas coordinates, not in pixels.
    /// </summary>
    bool CanAccept(IDataObject data, Point normalizedDropPoint);

    /// <summary>
    /// Null means no preview is shown during the drag.
    /// </summary>
    FrameworkElement? CreatePreview(IDataObject data, Point normalizedDropPoint);

    void Accept(IDataObject data, Point normalizedDropPoint);
}
