using System;
using System.Linq;

namespace SimOs.Core.Dashboard.Models;

/// <summary>
/// Defines a single visual element inside an overlay (legacy layout format).
/// </summary>
/// <remarks>
/// <para><b>Column/Row/ColumnSpan/RowSpan</b></para>
/// <para>
/// These properties position elements in a flat grid. Each unit in the grid
/// is approximately 28 px. For new <b>ComponentDefinition</b> layouts, use
/// a <see cref="Grid"/> or <see cref="SimplePanel"/> container with
/// <see cref="LayoutNode.Column"/>/<see cref="LayoutNode.Row"/>/<see cref="LayoutNode.ColumnSpan"/>/<see cref="LayoutNode.RowSpan"/>
/// properties instead.
/// </para>
/// <para>
/// Migration: <b>Column=2, Row=0, ColumnSpan=3, RowSpan=1</b> becomes
/// <c>LayoutNode { Column=2, Row=0, ColumnSpan=3, RowSpan=1 }</c> inside
/// a <see cref="Grid"/> container.
/// </para>
/// </remarks>
[Obsolete("Use OverlayDefinition with ComponentDefinition trees instead. This type will be removed in a future release.")]
public sealed record OverlayElementDefinition
{
    /// <summary>
    /// Because this is a record, two definitions with the same ElementId, Type and settings compare
    /// equal, so ElementId alone does not decide equality. Both properties are required and must be
    /// set at construction.
    /// </summary>
    public required string ElementId         { get; init; }
    public required OverlayElementType Type  { get; init; }

    public int Column     { get; init; } = 0;
    public int Row        { get; init; } = 0;
    /// <summary>
    /// Spans default to 1, so an element with no span set covers one cell. Column and Row default
    /// to 0, the top-left cell.
    /// </summary>
    public int ColumnSpan { get; init; } = 1;
    public int RowSpan    { get; init; } = 1;

    /// <summary>
    /// The text and binding properties are nullable, and null means the setting is unset.
    /// </summary>
    public string? DataBinding    { get; init; }
    public string? FormatTemplate  { get; init; }
    public string? StaticText      { get; init; }
    public string? FormatString    { get; init; }

    // ── NativeGauge bindings (NativeGauge type only) ──────────────
    public string? MinBinding    { get; init; }
    public string? MaxBinding    { get; init; }
    public string? ValueBinding  { get; init; }
    public string? MarkerBinding { get; init; }
    public bool ShowMarkerLabel  { get; init; }

    /// <summary>
    /// Icon display path shown in the dashboard element header (icon and label).
    /// Format: <c>"Muscles/Core"</c>, <c>"Fuel/Mix"</c>, etc.
    /// Leave null for elements that don't need an icon (strings, aero tables, buttons…).
    /// </summary>
    public string? IconPath { get; init; }

    /// <summary>
    /// This flag is separate from IsSliderVertical, so setting one leaves the other unchanged.
    /// </summary>
    public bool IsVertical { get; init; } = false;

    // ── Button bindings (Button type only) ──────────────────────
    public OverlayButtonAction? ButtonAction    { get; init; }
    public string? TargetBinding                { get; init; }
    /// <summary>
    /// Null means no step is set, which differs from an explicit 0.
    /// </summary>
    public double? StepValue                    { get; init; }
    public string? ButtonLabel                  { get; init; }
    public string? CustomActionName             { get; init; }

    // ── Slider bindings (Slider type only) ────────────────────
    public double? SliderStep                   { get; init; }
    /// <summary>
    /// Like IsVertical, this defaults to false, so an element is horizontal unless set otherwise.
    /// </summary>
    public bool IsSliderVertical                { get; init; } = false;

    /// <summary>
    /// Optional per-element style overrides. When null, the element inherits
    /// all styling from the parent overlay's dashboard palette.
    /// See <see cref="OverlayElementStyleOverrides"/> for all available overrides.
    /// </summary>
    public OverlayElementStyleOverrides? StyleOverrides { get; init; }
}
