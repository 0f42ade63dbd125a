using System.Collections.Generic;
using System.Windows;
using SimOs.Controls.Designer.Services;

namespace SimOs.Controls.Designer;

/// <summary>
/// Represents the context for executing a designer command.
/// </summary>
public record DesignerCommandContext(
    /// <summary>
    /// Gets access to designer services.
    /// </summary>
    IDesignerServices Services,
    
    /// <summary>
    /// Gets the currently selected items.
    /// </summary>
    IReadOnlyList<IDesignerItem> SelectedItems,
    
    /// <summary>
    /// Gets the cursor position in canvas coordinates (null if not available).
    /// </summary>
    Point? CursorPosition);
