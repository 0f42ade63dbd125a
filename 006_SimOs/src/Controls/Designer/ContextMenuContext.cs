using System.Collections.Generic;
using System.Windows;
using SimOs.Controls.Designer.Services;

namespace SimOs.Controls.Designer;

/// <summary>
/// Represents the context for a dynamically generated context menu item.
/// </summary>
public record ContextMenuContext(
    /// <summary>
    /// Gets the item that was right-clicked to open the context menu.
    /// </summary>
    IDesignerItem? HitItem,
    
    /// <summary>
    /// Gets the canvas position where the context menu was requested.
    /// </summary>
    Point CanvasPosition,
    
    /// <summary>
    /// Gets the currently selected items.
    /// </summary>
    IReadOnlyList<IDesignerItem> SelectedItems,
    
    /// <summary>
    /// Gets access to designer services.
    /// </summary>
    IDesignerServices Services);
