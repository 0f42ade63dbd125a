using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Core.Dashboard.Components;

namespace SimOs.Core.Dashboard.Editor;

public partial class EditableEventTrigger : TrackableObject
{
	[ObservableProperty]
    private string eventName = string.Empty;

	[ObservableProperty]
    private AnimationType animationType;

	/// <summary>
	/// The 500 ms duration and single repeat are defaults only for directly constructed instances;
	/// FromDomain overwrites both with the domain values.
	/// </summary>
	[ObservableProperty]
    private int durationMs = 500;

	[ObservableProperty]
    private EasingType easing;

	[ObservableProperty]
    private int repeatCount = 1;

	[ObservableProperty]
    private string? targetProperty;

	[ObservableProperty]
    private string? fromValue;

	[ObservableProperty]
    private string? toValue;

	public static EditableEventTrigger FromDomain(EventTrigger domain) => new()
	{
		EventName = domain.EventName,
		AnimationType = domain.Animation.Type,
		DurationMs = domain.Animation.DurationMs,
		Easing = domain.Animation.Easing,
		RepeatCount = domain.Animation.RepeatCount,
		TargetProperty = domain.Animation.TargetProperty,
		FromValue = domain.Animation.FromValue,
		ToValue = domain.Animation.ToValue
	};
	
	/// <summary>
	/// Each call builds new objects, so later edits here do not reach a trigger that was already
	/// returned.
	/// </summary>
	public EventTrigger ToDomain() => new()
	{
		EventName = this.EventName,
		Animation = new AnimationDefinition
		{
			Type = this.AnimationType,
			DurationMs = this.DurationMs,
			Easing = this.Easing,
			RepeatCount = this.RepeatCount,
			TargetProperty = this.TargetProperty,
			FromValue = this.FromValue,
			ToValue = this.ToValue
		}
	};
}
