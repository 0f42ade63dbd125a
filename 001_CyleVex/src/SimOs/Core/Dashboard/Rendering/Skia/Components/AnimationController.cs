using System;
using System.Globalization;
using SkiaSharp;
using SimOs.Core.Dashboard.Components;

namespace SimOs.Core.Dashboard.Rendering.Skia.Components;

/// <summary>
/// Manages the lifecycle of a single active animation instance.
/// Interpolates opacity/scale/property values over time.
/// </summary>
public sealed class AnimationController
{
    private AnimationType _type;
    private float _durationMs;
    private float _elapsedMs;
    private int _repeatCount;
    private int _currentRepeat;
    private EasingType _easing;
    private bool _isActive;
    private string? _targetProperty;
    private SKColor? _fromColor;
    private SKColor? _toColor;
    private float? _fromValue;
    private float? _toValue;

    public bool IsActive => _isActive;
    public float Progress { get; private set; }

    /// <summary>
    /// Opacity multiplier (0-1); 1 when opacity is not being animated.
    /// </summary>
    public float AlphaMultiplier { get; private set; } = 1.0f;

    /// <summary>
    /// Scale multiplier (1.0 = normal); 1 when scale is not being animated.
    /// </summary>
    public float ScaleMultiplier { get; private set; } = 1.0f;

    /// <summary>
    /// The target property name, or null if not a property animation.
    /// </summary>
    public string? TargetProperty => _type == AnimationType.ColorTransition ? _targetProperty : null;

    /// <summary>
    /// The interpolated color for property animations, or null if not a color-based property animation.
    /// </summary>
    public SKColor? CurrentColor { get; private set; }

    /// <summary>
    /// The interpolated numeric value for property animations (Opacity, FontSize), or null if not a numeric property.
    /// </summary>
    public float? CurrentValue { get; private set; }

    public void Start(AnimationDefinition definition)
    {
        _type = definition.Type;
        _durationMs = definition.DurationMs;
        _elapsedMs = 0f;
        _repeatCount = definition.RepeatCount;
        _currentRepeat = 0;
        _easing = definition.Easing;
        _isActive = true;
        _targetProperty = definition.TargetProperty;

        // Only Opacity and FontSize are parsed as numbers; every other target, including null, is
        // parsed as a colour.
        if (IsNumericTarget(_targetProperty))
        {
            _fromColor = null;
            _toColor = null;
            _fromValue = TryParseValue(definition.FromValue);
            _toValue = TryParseValue(definition.ToValue);
        }
        else
        {
            _fromColor = TryParseColor(definition.FromValue);
            _toColor = TryParseColor(definition.ToValue);
            _fromValue = null;
            _toValue = null;
        }

        Progress = 0f;
        AlphaMultiplier = 1f;
        ScaleMultiplier = 1f;
        // If only one end parsed, that end is used from the start.
        CurrentColor = _fromColor ?? _toColor;
        CurrentValue = _fromValue ?? _toValue;
    }

    /// <summary>
    /// Advances the animation by <paramref name="deltaMs"/> milliseconds.
    /// </summary>
    public void Tick(float deltaMs)
    {
        if (!_isActive) return;

        _elapsedMs += deltaMs;

        if (_elapsedMs >= _durationMs)
        {
            if (_repeatCount < 0)
            {
                // Loop forever: reset elapsed time (carry over overflow)
                _elapsedMs %= _durationMs;
            }
            else
            {
                _currentRepeat++;
                // A repeat count of 0 or 1 both stop after the first full cycle.
                if (_currentRepeat >= _repeatCount)
                {
                    // Animation complete
                    _isActive = false;
                    Progress = 1f;
                    AlphaMultiplier = 1f;
                    ScaleMultiplier = 1f;
                    CurrentColor = _toColor ?? _fromColor;
                    CurrentValue = _toValue ?? _fromValue;
                    return;
                }

                // Loop: reset elapsed time (carry over overflow)
                _elapsedMs %= _durationMs;
            }
        }

        // A zero duration counts as finished so the division is never by zero.
        float t = _durationMs > 0 ? _elapsedMs / _durationMs : 1f;
        Progress = ApplyEasing(t, _easing);

        switch (_type)
        {
            case AnimationType.Flash:
                // Fade out then in using sine wave
                AlphaMultiplier = MathF.Abs(MathF.Sin(Progress * MathF.PI));
                break;

            case AnimationType.FadeInOut:
                // Smooth fade between 0% and 100%
                AlphaMultiplier = 0.5f + 0.5f * MathF.Sin(Progress * MathF.PI * 2);
                break;

            case AnimationType.Pulse:
                // The scale peaks at 1.15 halfway through the cycle.
                ScaleMultiplier = 1.0f + 0.15f * MathF.Sin(Progress * MathF.PI);
                break;

            case AnimationType.ColorTransition:
                CurrentColor = LerpColor(_fromColor, _toColor, Progress);
                CurrentValue = LerpValue(_fromValue, _toValue, Progress);
                break;
        }
    }

    public void Stop()
    {
        _isActive = false;
        Progress = 0f;
        AlphaMultiplier = 1f;
        ScaleMultiplier = 1f;
        CurrentColor = null;
        CurrentValue = null;
    }

    private static float ApplyEasing(float t, EasingType easing) => easing switch
    {
        EasingType.EaseIn => t * t,
        EasingType.EaseOut => 1f - (1f - t) * (1f - t),
        EasingType.EaseInOut => t < 0.5f
            ? 2f * t * t
            : 1f - 2f * (1f - t) * (1f - t),
        _ => t // EasingType.Linear
    };

    private static SKColor? TryParseColor(string? value)
    {
        if (string.IsNullOrEmpty(value)) return null;
        return SKColor.TryParse(value, out var c) ? c : null;
    }

    private static bool IsNumericTarget(string? targetProperty)
        => targetProperty is "Opacity" or "FontSize";

    private static float? TryParseValue(string? value)
        => float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var result) ? result : null;

    private static SKColor? LerpColor(SKColor? from, SKColor? to, float t)
    {
        if (!from.HasValue && !to.HasValue) return null;
        // A missing end takes the value of the other end, so the colour stays constant rather than
        // fading from or to transparent.
        var a = from ?? to!.Value;
        var b = to ?? from!.Value;
        float clamped = Math.Clamp(t, 0f, 1f);

        byte rr = (byte)Math.Clamp(a.Red + (b.Red - a.Red) * clamped, 0f, 255f);
        byte rg = (byte)Math.Clamp(a.Green + (b.Green - a.Green) * clamped, 0f, 255f);
        byte rb = (byte)Math.Clamp(a.Blue + (b.Blue - a.Blue) * clamped, 0f, 255f);
        byte ra = (byte)Math.Clamp(a.Alpha + (b.Alpha - a.Alpha) * clamped, 0f, 255f);

        return new SKColor(rr, rg, rb, ra);
    }

    private static float? LerpValue(float? from, float? to, float t)
    {
        if (!from.HasValue && !to.HasValue) return null;
        var a = from ?? to!.Value;
        var b = to ?? from!.Value;
        float clamped = Math.Clamp(t, 0f, 1f);
        return a + (b - a) * clamped;
    }
}
