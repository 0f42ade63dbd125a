using System.Collections.Generic;

namespace SimOs.Controls.Designer;

/// <summary>
/// Adds entries to the designer canvas context menu.
/// </summary>
public interface IContextMenuContributor
{
    /// <summary>Ordering of this contributor relative to the others.</summary>
    int Order { get; }

    /// <summary>Adds menu entries for the given context to the item list.</summary>
    void Contribute(ContextMenuContext context, IList<object> items);
}
