using System.Collections.Generic;
using System.Collections.Immutable;

namespace SimOs.Core.Dashboard.Models;



/// <summary>
/// Immutable pod settings with init-only members, so a change is made with a with-expression on a
/// copy. Record equality compares list and dictionary members by reference, so two configurations
/// holding equal but separate lists are not equal.
/// </summary>
public sealed record PodConfiguration
{
    /// <summary>
    /// The visual type of the pod (determines renderer).
    /// </summary>
    public required PodType Type { get; init; }

    /// <summary>
    /// The primary data binding (element ID or formula) displayed by this pod.
    /// </summary>
    public required string DataBinding { get; init; }

    /// <summary>
    /// Additional data bindings for multi-value displays (e.g., Monitor pod).
    /// </summary>
    public IReadOnlyList<string>? SecondaryBindings { get; init; }

    /// <summary>
    /// Custom styling overrides for this pod instance.
    /// </summary>
    public PodStyleOverrides? StyleOverrides { get; init; }

    /// <summary>
    /// For Monitor pods: bindings to rotate through in carousel mode.
    /// null = not a monitor pod or carousel disabled.
    /// </summary>
    public IReadOnlyList<string>? CycleBindings { get; init; }

    /// <summary>
    /// Whether this pod responds to touch input (defaults to true).
    /// </summary>
    public bool IsTouchEnabled { get; init; } = true;

    /// <summary>
    /// Pod-specific options (interpreted by individual renderers).
    /// Example for Monitor: { "cycleMode": "carousel", "intervalMs": "60000" }
    /// </summary>
    public IReadOnlyDictionary<string, string>? Options { get; init; }
    
    
    /// <summary>
    /// A fresh instance is built on every access, so callers never share one object. Touch is
    /// turned off here even though the default elsewhere is true.
    /// </summary>
    public static PodConfiguration Empty => new()   
    {
        Type = PodType.Empty,
        DataBinding = string.Empty,
        IsTouchEnabled = false
    };
}
