namespace SimOs.Core.Dashboard.Components;

/// <summary>
/// Plays an animation when the named event fires; the domain twin of JsonEventTrigger.
/// </summary>
public sealed record EventTrigger
{
    public string EventName { get; init; } = string.Empty;
    public AnimationDefinition Animation { get; init; } = new();
}

/// <summary>
/// Defaults match JsonAnimationDefinition: a 500 ms linear flash played once.
/// </summary>
public sealed record AnimationDefinition
{
    public AnimationType Type { get; init; } = AnimationType.Flash;
    public int DurationMs { get; init; } = 500;
    public EasingType Easing { get; init; } = EasingType.Linear;
    public int RepeatCount { get; init; } = 1;
    public string? TargetProperty { get; init; }
    public string? FromValue { get; init; }
    public string? ToValue { get; init; }
}
