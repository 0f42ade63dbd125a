/*
 * Defines the data each overlay carries: a shared interface fixes type, title, activation time,
 * priority and an optional auto-dismiss delay, and three immutable records fill these in for
 * generic values, clutch mode and bite point. The overlay manager keeps at most one overlay per
 * Type, shows the highest Priority then latest ActivatedAt, and starts a dismiss timer only when
 * AutoDismissMs has a value.
 */
namespace SimOs.Core.Dashboard.Overlays;

public interface IOverlayState
{
	/// <summary>
	/// Each record declares its own DefinitionId, so this null default applies only to implementers
	/// that don't.
	/// </summary>
	string? DefinitionId => null;

	SimOs.Core.Dashboard.Overlays.OverlayType Type { get; }

	string Title { get; }

	DateTimeOffset ActivatedAt { get; }

	int Priority { get; }

	int? AutoDismissMs { get; }
}
public sealed record SimpleValueOverlayState : IOverlayState
{
	public string? DefinitionId { get; init; } = null;


	public string Value { get; init; } = string.Empty;


	public string? Unit { get; init; }
	public double? MinValue { get; init; }
	public double? MaxValue { get; init; }
	public double? CurrentValue { get; init; }
	public int AdjustDirection { get; init; }
	/// <summary>
	/// Type is settable here and defaults to BitePoint, so a value overlay shown without setting it
	/// replaces an active BitePointOverlayState.
	/// </summary>
	public SimOs.Core.Dashboard.Overlays.OverlayType Type { get; init; } = SimOs.Core.Dashboard.Overlays.OverlayType.BitePoint;


	public string Title { get; init; } = string.Empty;


	public DateTimeOffset ActivatedAt { get; init; } = DateTimeOffset.UtcNow;

	public int Priority { get; init; }

	public int? AutoDismissMs { get; init; } = 2000;

}
public sealed record ClutchModeOverlayState : IOverlayState
{
	public string? DefinitionId { get; init; } = null;


	public SimOs.Models.Enums.ClutchMode ClutchMode { get; init; }

	public SimOs.Core.Dashboard.Overlays.OverlayType Type => SimOs.Core.Dashboard.Overlays.OverlayType.ClutchMode;

	public string Title => "CLUTCH MODE";

	public DateTimeOffset ActivatedAt { get; init; } = DateTimeOffset.UtcNow;

	public int Priority { get; init; } = 0;

	public int? AutoDismissMs { get; init; } = 2000;

}
public sealed record BitePointOverlayState : IOverlayState
{
	public string? DefinitionId { get; init; } = null;


	public SimOs.Models.Enums.ClutchMode ClutchMode { get; init; }

	public double BitePoint { get; init; } = 50.0;


	public double CurrentClutchPosition { get; init; }

	public bool IsAdjusting { get; init; }

	public SimOs.Core.Dashboard.Overlays.OverlayType Type => SimOs.Core.Dashboard.Overlays.OverlayType.BitePoint;

	public string Title => "CONFIGURATION OVERLAY";

	/// <summary>
	/// Stamped at construction; a `with` copy keeps the old time.
	/// </summary>
	public DateTimeOffset ActivatedAt { get; init; } = DateTimeOffset.UtcNow;

	public int Priority { get; init; } = 100;

	public int? AutoDismissMs { get; init; } = 3000;

}
