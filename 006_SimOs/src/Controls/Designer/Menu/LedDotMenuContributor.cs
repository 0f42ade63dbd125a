/*
 * Adds Probe LED and Auto-Place Selected items when the right-clicked item is an LedDotViewModel.
 * Each item appears only if its callback was supplied, and a separator goes between them only when
 * both are present.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using SimOs.ViewModels;

namespace SimOs.Controls.Designer.Menu;

/// <summary>
/// Contributes LED-dot-specific actions: Probe LED and Auto-Place Selected.
/// </summary>
internal sealed class LedDotMenuContributor : IContextMenuContributor
{
    private readonly Action? _onProbe;
    private readonly Action? _onAutoPlaceSelected;

    public LedDotMenuContributor(Action? onProbe, Action? onAutoPlaceSelected)
    {
        _onProbe = onProbe;
        _onAutoPlaceSelected = onAutoPlaceSelected;
    }

    public int Order => 55;

    public void Contribute(ContextMenuContext context, IList<object> items)
    {
        // Only the hit item's type is tested; an LED dot that is merely selected does not trigger
        // these items.
        if (context.HitItem is not LedDotViewModel)
            return;

        if (_onProbe is not null)
        {
            var item = new MenuItem { Header = "_Probe LED" };
            item.Click += (_, _) => _onProbe();
            items.Add(item);
        }

        // Requiring both callbacks keeps a separator from appearing with nothing on one side of
        // it.
        if (_onProbe is not null && _onAutoPlaceSelected is not null)
            items.Add(new Separator());

        if (_onAutoPlaceSelected is not null)
        {
            var item = new MenuItem { Header = "_Auto-Place Selected" };
            item.Click += (_, _) => _onAutoPlaceSelected();
            items.Add(item);
        }
    }
}
