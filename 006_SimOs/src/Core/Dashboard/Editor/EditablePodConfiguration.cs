using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Core.Dashboard.Models;

namespace SimOs.Core.Dashboard.Editor;

/// <summary>
/// Mutable pod entry in the editor model. Wire-level <see cref="PodType"/> is
/// preserved (including <c>Unknown</c>) so unrecognized pods round-trip through
/// the editor without loss.
/// </summary>
public partial class EditablePodConfiguration : TrackableObject
{
    [ObservableProperty]
    public partial PodType Type { get; set; }

    [ObservableProperty]
    public partial string DataBinding { get; set; } = string.Empty;

    [ObservableProperty]
    public partial ObservableCollection<string> SecondaryBindings { get; set; } = [];

    [ObservableProperty]
    public partial ObservableCollection<string> CycleBindings { get; set; } = [];

    [ObservableProperty]
    public partial bool IsTouchEnabled { get; set; } = true;

    [ObservableProperty]
    public partial EditablePodStyleOverrides StyleOverrides { get; set; } = new();

    [ObservableProperty]
    public partial Dictionary<string, string> Options { get; set; } = [];

    /// <summary>
    /// Pod display speed unit, stored as the runtime <c>speedUnitSource</c>
    /// option value: <c>"app"</c> (default) means the speedometer-level app
    /// setting wins; <c>"mph"</c> or <c>"kph"</c> override locally. Round-trips
    /// through <c>Options["speedUnitSource"]</c> inside
    /// <see cref="FromDomain"/> / <see cref="ToDomain"/>: the dedicated field
    /// drives the picker UI, while the raw Options entry survives untouched
    /// for pods that aren't a speed pod.
    /// </summary>
    [ObservableProperty]
    public partial string SpeedUnitSource { get; set; } = "app";

    public static EditablePodConfiguration FromDomain(PodConfiguration domain)
    {
        // Type is copied verbatim, so an Unknown pod keeps its wire value when saved again.
        var editable = new EditablePodConfiguration
        {
            Type = domain.Type,
            DataBinding = domain.DataBinding,
            IsTouchEnabled = domain.IsTouchEnabled,
            StyleOverrides = EditablePodStyleOverrides.FromDomain(domain.StyleOverrides)
        };

        // Null or empty lists leave the editor's own empty collections in place, so the UI always
        // binds to a non-null collection.
        if (domain.SecondaryBindings is { Count: > 0 })
        {
            foreach (var binding in domain.SecondaryBindings)
            {
                editable.SecondaryBindings.Add(binding);
            }
        }

        if (domain.CycleBindings is { Count: > 0 })
        {
            foreach (var binding in domain.CycleBindings)
            {
                editable.CycleBindings.Add(binding);
            }
        }

        if (domain.Options is { Count: > 0 })
        {
            foreach (var kvp in domain.Options)
            {
                // Indexer assignment rather than Add, so each key is simply written into the
                // dictionary and nothing from the saved options is dropped.
                editable.Options[kvp.Key] = kvp.Value;
            }
        }

        // Promote speedUnitSource out of Options so the UI can render it as a
        // dedicated picker instead of a generic key/value row. Remove from the
        // Options dictionary so it round-trips through the dedicated property
        // only — otherwise ToDomain would emit it twice (in Options and as the
        // top-level field), and the Options grid would show the wrong value.
        if (editable.Options.Remove("speedUnitSource", out var speedUnitSource))
        {
            // Any string found is taken as is, so a saved value outside "app", "mph" or "kph" is
            // kept and written back unchanged.
            editable.SpeedUnitSource = speedUnitSource;
        }

        return editable;
    }

    public PodConfiguration ToDomain()
    {
        // An empty Options grid is written back as null rather than an empty dictionary, and the
        // copy keeps later edits to Options from reaching the returned domain object.
        var options = Options.Count > 0
            ? new Dictionary<string, string>(Options)
            : null;

        // Re-emit speedUnitSource only when it's non-default. The default ("app")
        // is the runtime fallback, so avoid bloating per-tab layout profiles with
        // a key that means "follow the app".
        if (SpeedUnitSource != "app")
        {
            // Options may still be null here when the grid was empty, so create it only when a
            // non-default unit has to be written.
            options ??= new Dictionary<string, string>();
            options["speedUnitSource"] = SpeedUnitSource;
        }

        return new PodConfiguration
        {
            Type = Type,
            DataBinding = DataBinding,
            IsTouchEnabled = IsTouchEnabled,
            StyleOverrides = StyleOverrides.ToDomain(),
            SecondaryBindings = SecondaryBindings.Count > 0 ? SecondaryBindings.ToList() : null,
            CycleBindings = CycleBindings.Count > 0 ? CycleBindings.ToList() : null,
            Options = options
        };
    }
}
