using System;
using System.Collections.Generic;
using System.Windows;

namespace SimOs.Controls.Designer.Services;

/// <summary>
/// Service for managing selection state across the designer.
///
/// The service only knows IDesignerItem IDs. Consumers hook
/// into the exposed events and query properties.
/// </summary>
public interface IDesignerSelectionService
{
    /// <summary>
    /// Currently selected items.
    /// </summary>
    IReadOnlyList<IDesignerItem> SelectedItems { get; }

    /// <summary>
    /// Fired when selection changes (items added, removed, or cleared).
    /// </summary>
    event EventHandler SelectionChanged;

    /// <summary>
    /// Predicate for whether an item is selectable.
    /// </summary>
    Predicate<IDesignerItem> SelectionFilter { get; set; }

    /// <summary>
    /// Select a single item by ID.
    /// </summary>
    void Select(string id, bool addToSelection = false);

    /// <summary>
    /// Select a range of items by IDs (used for marquee selection).
    /// </summary>
    void SelectRange(IEnumerable<string> ids);

    /// <summary>
    /// Select all items.
    /// </summary>
    void SelectAll();

    /// <summary>
    /// Deselect a single item by ID.
    /// </summary>
    void Deselect(string id);

    /// <summary>
    /// Clear all selection.
    /// </summary>
    void ClearSelection();

    /// <summary>
    /// True if the item with this ID is currently selected.
    /// </summary>
    bool IsSelected(string id);
}
