/*
 * When the right-click hit no item, adds four tool-selection items and then two flip items,
 * separated by a separator. Each click calls the matching action supplied at construction.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;

namespace SimOs.Controls.Designer.Menu;

/// <summary>
/// Contributes region tool selection actions (Select, Circle, Rectangle, Polygon)
/// and flip actions when the user right-clicks on empty canvas.
/// </summary>
internal sealed class RegionToolMenuContributor : IContextMenuContributor
{
    /// <summary>
    /// Six callbacks, one per menu item. None is null-checked before it is invoked, so each must be
    /// supplied.
    /// </summary>
    private readonly Action _onSelectTool;
    private readonly Action _onCircleTool;
    private readonly Action _onRectangleTool;
    private readonly Action _onPolygonTool;
    private readonly Action _onFlipHorizontal;
    private readonly Action _onFlipVertical;

    public RegionToolMenuContributor(
        Action onSelectTool,
        Action onCircleTool,
        Action onRectangleTool,
        Action onPolygonTool,
        Action onFlipHorizontal,
        Action onFlipVertical)
    {
        _onSelectTool = onSelectTool;
        _onCircleTool = onCircleTool;
        _onRectangleTool = onRectangleTool;
        _onPolygonTool = onPolygonTool;
        _onFlipHorizontal = onFlipHorizontal;
        _onFlipVertical = onFlipVertical;
    }

    public int Order => 55;

    public void Contribute(ContextMenuContext context, IList<object> items)
    {
        // Any hit item suppresses the whole contribution, so these appear only on empty canvas.
        if (context.HitItem is not null)
            return;

        // The header repeats the key shown as gesture text; as with InputGestureText generally,
        // the label binds no key.
        var selectItem = new MenuItem { Header = "_Select (V)", InputGestureText = "V" };
        selectItem.Click += (_, _) => _onSelectTool();
        items.Add(selectItem);

        var circleItem = new MenuItem { Header = "_Circle (C)", InputGestureText = "C" };
        circleItem.Click += (_, _) => _onCircleTool();
        items.Add(circleItem);

        var rectItem = new MenuItem { Header = "_Rectangle (R)", InputGestureText = "R" };
        rectItem.Click += (_, _) => _onRectangleTool();
        items.Add(rectItem);

        var polyItem = new MenuItem { Header = "_Polygon (P)", InputGestureText = "P" };
        polyItem.Click += (_, _) => _onPolygonTool();
        items.Add(polyItem);

        // Separates tool choices from the flip actions.
        items.Add(new Separator());

        var flipHItem = new MenuItem { Header = "Flip _Horizontal", InputGestureText = "H" };
        flipHItem.Click += (_, _) => _onFlipHorizontal();
        items.Add(flipHItem);

        // Flip Vertical shows F as its gesture text, because V is already shown for Select.
        var flipVItem = new MenuItem { Header = "Flip _Vertical", InputGestureText = "F" };
        flipVItem.Click += (_, _) => _onFlipVertical();
        items.Add(flipVItem);
    }
}
