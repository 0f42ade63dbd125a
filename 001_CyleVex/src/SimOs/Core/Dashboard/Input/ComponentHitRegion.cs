using System;
using SimOs.Core.Dashboard.Components;

namespace SimOs.Core.Dashboard.Input;

/// <summary>Renderer-owned projection used by a hit source.</summary>
public readonly record struct ComponentHitRegion
{
    /// <summary>Gets the stable component identifier.</summary>
    public required string ComponentId { get; init; }

    /// <summary>Gets the component rectangle in device pixels.</summary>
    public required HitBounds Bounds { get; init; }

    /// <summary>Gets the action assigned to this interactive element.</summary>
    public required ButtonAction Action { get; init; }

    /// <summary>Gets the renderer-owned paint layer. Larger values paint later.</summary>
    public ComponentHitLayer Layer { get; init; }

    /// <summary>Gets the SimOS pod identifier when the action belongs to a pod.</summary>
    public string? PodId { get; init; }

    /// <summary>Gets the SimOS reactive binding when the action edits state.</summary>
    public string? TargetBinding { get; init; }

    /// <summary>Gets the increment direction for keypad press-and-hold auto-repeat.</summary>
    /// <remarks>Positive values increment; negative values decrement. Core carries the number through
    /// unchanged. <c>null</c> means the button does not repeat when held.</remarks>
    public double? StepValue { get; init; }
}
