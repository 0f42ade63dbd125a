using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Core.Dashboard.Editor;
using SimOs.Core.Dashboard.Models;

namespace SimOs.ViewModels;

public partial class DashboardDesignerViewModel : ObservableObject, SimOs.Controls.Designer.IDesignerCommands, IDisposable
{
    /// <summary>Empty observable for pods when not in designer mode.</summary>
    private static readonly ObservableCollection<EditablePodPlacement> _emptyPods = new();

    /// <summary>Empty observable for freeform components when not in designer mode.</summary>
    private static readonly ObservableCollection<EditableComponentDefinition> _emptyFreeformComponents = new();
}

/// <summary>
/// Represents a top-level group in the pod palette tree.
/// </summary>
public sealed record PodPaletteGroup(string Name, IReadOnlyList<PodPaletteItem> Items);
/// <summary>
/// One palette entry for a pod type; the span defaults of 1 mean a pod with no stated size takes a
/// single grid cell when placed.
/// </summary>
public sealed record PodPaletteItem(PodType Type, string DisplayName, string Description,
    int DefaultColumnSpan = 1, int DefaultRowSpan = 1);

/// <summary>
/// A grouping of data bindings under a category heading.
/// </summary>
public sealed record DataBindingGroup(string Category, IReadOnlyList<DataBindingEntry> Entries);

/// <summary>
/// One bindable telemetry property under a category heading, with a full and a short label and the
/// unit shown beside its value.
/// </summary>
public sealed record DataBindingEntry(string PropertyName, string Label, string ShortLabel, string Unit);
