/*
 * Keeps the sidebar's preset list as item view models, with built-in colorways first and then the
 * store's saved presets, and rebuilds it whenever the store raises Changed, the colorways are
 * replaced, or the view model is constructed. Saving captures the sidebar's current mode (sorted
 * gradient stops or the solid RGB color) under a generated free name, and loading hands a preset
 * back to the sidebar. Sharing and importing run through handlers the owner assigns. Changing a
 * handler refreshes the related commands' can-execute state.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SimOs.Core.Led.Effects;
using SimOs.Core.Led.Gradient;
using SimOs.Core.Led.Palettes;
using SimOs.Core.Led.Presets;
using SimOs.Models.Data.Commands.Led;
using SimOs.Resources.Strings;

namespace SimOs.ViewModels.Led;

// The sidebar's named presets: the built-in colorways (read-only) followed by the user's saved
// presets from the store, with save / rename / delete / import / share affordances.
public sealed partial class LedSidebarPresetsViewModel : ObservableObject
{
    private readonly ILedSidebarPresetStore _store;
    private readonly LedSidebarViewModel _sidebar;
    /// <summary>
    /// Converted colorways are held here because the store never contains them; Reload puts them
    /// ahead of the saved presets. It starts empty, so the constructor's Reload lists only store
    /// presets.
    /// </summary>
    private IReadOnlyList<LedSidebarPreset> _builtIns = System.Array.Empty<LedSidebarPreset>();
    private System.Func<LedSidebarPreset, Task>? _shareHandler;
    private System.Func<Task>? _importHandler;

    public LedSidebarPresetsViewModel(ILedSidebarPresetStore store, LedSidebarViewModel sidebar)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(sidebar);
        _store = store;
        _sidebar = sidebar;
        // Weak subscription, so the store does not keep this view model alive. The string has to
        // match the store's event name, because the manager looks the event up by that name.
        WeakEventManager<ILedSidebarPresetStore, EventArgs>.AddHandler(store, "Changed", OnStoreChanged);
        _sidebar.PropertyChanged += OnSidebarPropertyChanged;
        // Runs last so that the fields it reads are already assigned.
        Reload();
    }

    public ObservableCollection<LedSidebarPresetItemViewModel> Items { get; } =
        new ObservableCollection<LedSidebarPresetItemViewModel>();

    // Set by the owner to share a preset; the items' share commands re-evaluate when it changes.
    public System.Func<LedSidebarPreset, Task>? ShareHandler
    {
        get => _shareHandler;
        set
        {
            _shareHandler = value;
            // Only items that exist now are notified. Items that Reload creates later are built
            // after the handler has changed.
            foreach (var item in Items)
                item.ShareCommand.NotifyCanExecuteChanged();
        }
    }

    internal bool CanShare => _shareHandler is not null;

    public System.Func<Task>? ImportHandler
    {
        get => _importHandler;
        set
        {
            _importHandler = value;
            ImportCommand.NotifyCanExecuteChanged();
        }
    }

    [ObservableProperty]
    public partial string StatusMessage { get; private set; } = string.Empty;

    // The save button names the mode in play so what it will capture is unambiguous.
    public string SaveButtonLabel => _sidebar.IsGradientSubMode
        ? LedWorkspaceStrings.Sidebar_SavedPresets_SaveGradient
        : LedWorkspaceStrings.Sidebar_SavedPresets_SaveSolid;

    [RelayCommand]
    private void SaveCurrent()
    {
        // Name the new preset by mode, numbered with the first number not taken by a saved preset.
        var existing = _store.GetAll();
        var format = _sidebar.IsGradientSubMode
            ? LedWorkspaceStrings.Sidebar_SavedPresets_GradientName
            : LedWorkspaceStrings.Sidebar_SavedPresets_SolidName;
        // The name is computed from the presets saved before this add. The new preset then shows
        // up through the store's Changed event and Reload, not through a direct insert into Items.
        _store.Add(Capture(_sidebar, NextName(existing, format)));
        StatusMessage = _sidebar.IsGradientSubMode
            ? LedWorkspaceStrings.Sidebar_SavedPresets_GradientSaved
            : LedWorkspaceStrings.Sidebar_SavedPresets_SolidSaved;
    }

    [RelayCommand(CanExecute = nameof(CanImport))]
    private Task Import() { StatusMessage = string.Empty; return _importHandler?.Invoke() ?? Task.CompletedTask; }
    private bool CanImport() => _importHandler is not null;

    // Adds a preset captured from another sidebar without applying it: Solid only when its
    // device color is set (Gradient carries its own stops).
    internal bool AddImported(LedSidebarViewModel source, string name)
    {
        ArgumentNullException.ThrowIfNull(source);
        // A Solid source whose device color has alpha 0 counts as having no color. It returns
        // false and leaves both the store and StatusMessage unchanged.
        if (!source.IsGradientSubMode && source.DeviceColor.A == 0)
            return false;
        _store.Add(Capture(source, name));
        StatusMessage = LedWorkspaceStrings.Sidebar_SavedPresets_Imported;
        return true;
    }

    private static LedSidebarPreset Capture(LedSidebarViewModel sidebar, string name)
    {
        if (sidebar.IsGradientSubMode)
        {
            // Gradient mode relies on the editor producing a GradientEffect. Stops are stored in
            // ascending position order, so saved presets never keep the editor's own ordering.
            var gradient = (GradientEffect)sidebar.SidebarGradientEditor.BuildEffect();
            return new LedSidebarPreset
            {
                Id = Guid.CreateVersion7(),
                Name = name,
                Kind = LedSidebarPresetKind.Gradient,
                Stops = [.. gradient.Stops.OrderBy(s => s.Position)],
                Direction = gradient.Direction,
                CustomAngleDegrees = gradient.CustomAngleDegrees,
            };
        }
        // Solid mode keeps only R, G and B, so the color's alpha is not saved.
        var c = sidebar.SolidColor;
        return new LedSidebarPreset
        {
            Id = Guid.CreateVersion7(),
            Name = name,
            Kind = LedSidebarPresetKind.Solid,
            Color = new RgbColor(c.R, c.G, c.B),
        };
    }

    internal void LoadPreset(LedSidebarPresetItemViewModel item)
    {
        StatusMessage = string.Empty;
        // Only applies the preset to the sidebar. The store is not modified.
        _sidebar.ApplyPreset(item.Preset);
    }

    public void SetBuiltInColorways(IEnumerable<LedPalette> colorways)
    {
        ArgumentNullException.ThrowIfNull(colorways);
        // Palettes with no colors are dropped here, because ToPreset reads Colors[0] or divides by
        // Colors.Length - 1.
        _builtIns = colorways
            .Where(palette => palette.Colors.Length > 0)
            .Select(ToPreset)
            .ToList();
        Reload();
    }

    internal static LedSidebarPreset ToPreset(LedPalette colorway)
    {
        ArgumentNullException.ThrowIfNull(colorway);
        // A single color becomes a Solid preset. Taking the gradient path would make last zero and
        // turn the stop position into 0/0.
        if (colorway.Colors.Length == 1)
        {
            return new LedSidebarPreset
            {
                Id = colorway.Id,
                Name = colorway.Name,
                Kind = LedSidebarPresetKind.Solid,
                Color = colorway.Colors[0],
            };
        }

        // Stops are spaced evenly from 0 to 1 with full alpha. For three colors last is 2, so the
        // positions are 0, 0.5 and 1. The preset reuses the palette's Id.
        var last = colorway.Colors.Length - 1;
        return new LedSidebarPreset
        {
            Id = colorway.Id,
            Name = colorway.Name,
            Kind = LedSidebarPresetKind.Gradient,
            Stops = [.. colorway.Colors.Select((color, index) => new SimOs.Core.Led.Gradient.GradientStop(
                (double)index / last,
                new ArgbColor(255, color.R, color.G, color.B)))],
            Direction = GradientDirection.LeftToRight,
        };
    }

    internal Task SharePresetAsync(LedSidebarPresetItemViewModel item)
    {
        StatusMessage = string.Empty;
        return _shareHandler?.Invoke(item.Preset) ?? Task.CompletedTask;
    }

    internal void RenamePreset(LedSidebarPresetItemViewModel item, string name)
    {
        StatusMessage = string.Empty;
        // A null, empty or whitespace name is ignored. So is a name equal to the current one after
        // trimming, so no store write happens.
        var trimmed = name?.Trim() ?? string.Empty;
        if (trimmed.Length == 0 || trimmed == item.Preset.Name)
            return;
        _store.Rename(item.Preset.Id, trimmed);
    }

    internal void DeletePreset(LedSidebarPresetItemViewModel item)
    {
        StatusMessage = string.Empty;
        // Items is refreshed by OnStoreChanged rather than changed here.
        _store.Delete(item.Preset.Id);
    }

    // The format filled with 1, 2, 3, … until the resulting name is not taken (case-insensitive).
    private static string NextName(IReadOnlyList<LedSidebarPreset> existing, string format)
    {
        // Case-insensitive matching under the current culture. With the format "Solid {0}" and
        // saved names "Solid 1" and "solid 2", 1 and 2 are taken, so the result is "Solid 3".
        var taken = new HashSet<string>(existing.Select(p => p.Name), StringComparer.CurrentCultureIgnoreCase);
        for (var n = 1; ; n++)
        {
            var candidate = string.Format(CultureInfo.CurrentCulture, format, n);
            if (!taken.Contains(candidate))
                return candidate;
        }
    }

    private void OnStoreChanged(object? sender, EventArgs e) => Reload();

    private void OnSidebarPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // IsGradientSubMode is the only sidebar property SaveButtonLabel depends on, so other
        // changes are not forwarded.
        if (e.PropertyName == nameof(LedSidebarViewModel.IsGradientSubMode))
            OnPropertyChanged(nameof(SaveButtonLabel));
    }

    private void Reload()
    {
        // Every item view model is replaced, so references to old items go stale after any store
        // change. Built-ins are marked isBuiltIn so that their items can be treated as read-only.
        Items.Clear();
        foreach (var colorway in _builtIns)
            Items.Add(new LedSidebarPresetItemViewModel(this, colorway, isBuiltIn: true));
        foreach (var preset in _store.GetAll())
            Items.Add(new LedSidebarPresetItemViewModel(this, preset));
    }
}
