using System.Collections.Generic;
using System.Globalization;
using SimOs.Models.Data;
using SimOs.Resources.Strings;
using SimOs.Shared.Devices;

namespace SimOs.ViewModels;

/// <summary>
/// One Hall lane plotted across its observed range, with a wheel's lane also
/// covering its travel from neutral.
/// </summary>
public sealed class InputTestHallLaneViewModel
{
    /// <summary>
    /// Floor on the plotted lane height so a lane with little or no travel still has a nonzero
    /// divisor and does not magnify noise to full height.
    /// </summary>
    public const int MinimumLaneSpan = 64;

    private readonly List<InputTestHallSample> _samples = new();
    private readonly List<InputTestHeldSpan> _heldSpans = new();

    public InputTestHallLaneViewModel(AnalogButtonLayout layout, string name, int profileIndex)
    {
        Layout = layout;
        Name = name;
        ProfileIndex = profileIndex;
        SourceText = string.Format(
            CultureInfo.CurrentCulture,
            DeviceInputTestStrings.Hall_SourceFormat,
            layout.Button,
            layout.AdcChannel);
    }

    public AnalogButtonLayout Layout { get; }

    /// <summary>The control's display name.</summary>
    public string Name { get; }

    /// <summary>The control's index within its profile.</summary>
    public int ProfileIndex { get; }

    public AnalogButtonHealth? Wheel { get; private set; }

    public bool HasWheelNeutral => Wheel is not null;

    /// <summary>How far the wheel has moved from its captured neutral.</summary>
    public int? WheelDistance => Wheel is { } wheel && Current is { } current
        ? System.Math.Abs(current - wheel.Neutral)
        : null;

    public string SourceText { get; }

    public IReadOnlyList<InputTestHallSample> Samples => _samples;

    public IReadOnlyList<InputTestHeldSpan> HeldSpans => _heldSpans;

    public int? Current { get; private set; }

    public int Minimum { get; private set; }

    public int Maximum { get; private set; }

    /// <summary>The unpressed position, used for a button that only crosses one way.</summary>
    public int? RestCounts { get; private set; }

    /// <summary>
    /// Zero until the first sample arrives, since Minimum and Maximum are both zero before then.
    /// </summary>
    public int Travel => Current is null ? 0 : Maximum - Minimum;

    public bool HasTravel => Travel >= Layout.MinimumTravel;

    /// <summary>
    /// A wheel's press lines follow its reported maximum travel from neutral; other buttons need
    /// the observed lane travel to reach the layout's minimum.
    /// </summary>
    public bool HasPressLines => Wheel is { } wheel ? wheel.MaximumTravel >= Layout.MinimumTravel : HasTravel;

    /// <summary>
    /// A wheel is mapped by the direction of its travel from neutral rather than by its accumulated lane.
    /// A wheel first resting high is otherwise indistinguishable from a button descending away
    /// from its unpressed position, which would invert the drawing and leave the bar empty.
    /// </summary>
    public bool IsDescending
        => Wheel is not null
            ? WheelDirection < 0
            : RestCounts is { } rest && Maximum - rest < rest - Minimum;

    /// <summary>
    /// The lane's height in counts, never smaller than <see cref="MinimumLaneSpan"/>.
    /// </summary>
    public int LaneSpan => System.Math.Max(High - Low, MinimumLaneSpan);

    /// <summary>
    /// Where the wheel's neutral position sits across the lane.
    /// </summary>
    public double? NeutralFraction
        => Wheel is { } wheel ? FractionOf(wheel.Neutral) : null;

    /// <summary>
    /// A wheel's neutral defines which side of its lane each direction lies on. Without one,
    /// only the full observed lane direction is meaningful.
    /// </summary>
    private int WheelDirection
        => Wheel is { } wheel && Current is { } current
           && wheel.Neutral - Minimum - (Maximum - wheel.Neutral) >= Layout.MinimumTravel
            ? -1
            : 1;

    /// <summary>The bottom of the lane, including the wheel's measured travel when it has one.</summary>
    private int Low
        => Wheel is { } wheel
           ? System.Math.Min(System.Math.Min(Minimum, wheel.Neutral), WheelTravelEnd(wheel))
           : Minimum;

    /// <summary>The wheel's measured travel plus any excursion beyond it.</summary>
    private int High
        => Wheel is { } wheel
           ? System.Math.Max(System.Math.Max(Maximum, wheel.Neutral), WheelTravelEnd(wheel))
           : Maximum;

    /// <summary>
    /// Held while the newest span has no end; SetHeld keeps at most one open span, always the last.
    /// </summary>
    public bool IsHeld
        => _heldSpans.Count > 0 && _heldSpans[_heldSpans.Count - 1].End is null;

    /// <summary>
    /// A button held since startup with nothing observed after it pressing: either
    /// hardware fault, or a missed release.
    /// </summary>
    public bool IsStuck => IsHeld && Current is not null && !HasTravel;

    public string ReadingText
        => Current is { } current ? string.Format(CultureInfo.CurrentCulture, DeviceInputTestStrings.Hall_ReadingFormat, current) : string.Empty;

    public string WheelStateText
        => Current is not null && Wheel is { } wheel
            ? wheel.Pressed
                ? DeviceInputTestStrings.Hall_WheelPressed
                : DeviceInputTestStrings.Hall_WheelReleased
            : string.Empty;

    public string RangeText
        => Current is null
            ? string.Empty
            : IsStuck
                ? DeviceInputTestStrings.Hall_NoTravel
                : string.Format(CultureInfo.CurrentCulture, DeviceInputTestStrings.Hall_RangeFormat, Minimum, Maximum);

    public string SeenText
        => string.Format(CultureInfo.CurrentCulture, DeviceInputTestStrings.Hall_SeenFormat, Minimum, Maximum);

    /// <summary>Where a counts value falls across this lane.</summary>
    public double FractionOf(double counts)
        => System.Math.Clamp((IsDescending ? High - counts : counts - Low) / LaneSpan, 0d, 1d);

    /// <summary>Where a press at the given percentage of travel falls across this lane.</summary>
    public double ThresholdFraction(int percent)
    {
        if (Wheel is { } wheel)
        {
            return FractionOf(wheel.Neutral
                + WheelDirection * wheel.MaximumTravel * percent / 100d);
        }

        // Without a wheel the threshold is measured from the lane's start, e.g. travel 400, 50
        // percent and span 800 give 0.25.
        return System.Math.Clamp(Travel * percent / 100d / LaneSpan, 0d, 1d);
    }

    public void SetWheelReport(AnalogButtonHealth? wheel)
    {
        // A report whose neutral is not captured yet is dropped, so neutral-based drawing never
        // uses an uncaptured neutral.
        Wheel = wheel is not null && wheel.NeutralCaptured
            ? wheel
            : null;
    }

    public void Record(long timestamp, int counts)
    {
        // The first sample seeds both bounds; otherwise the range would stretch to include the
        // initial zero.
        if (Current is null)
        {
            Minimum = counts;
            Maximum = counts;
        }
        else
        {
            Minimum = System.Math.Min(Minimum, counts);
            Maximum = System.Math.Max(Maximum, counts);
        }

        Current = counts;

        // The rest position follows the reading only while released, so a press never moves the
        // unpressed reference.
        if (!IsHeld)
            RestCounts = counts;

        _samples.Add(new InputTestHallSample(timestamp, counts));
    }

    public void SetHeld(bool isHeld, long timestamp)
    {
        if (isHeld == IsHeld)
            return;

        // Ending indexes the last span; the equality check above ensures one is open whenever a
        // release arrives.
        if (isHeld)
            _heldSpans.Add(new InputTestHeldSpan(timestamp));
        else
            _heldSpans[_heldSpans.Count - 1].End = timestamp;
    }

    /// <summary>
    /// Forget samples and spans that have fallen outside the window, keeping a single
    /// preceding sample so the oldest column still starts somewhere meaningful.
    /// </summary>
    public void Prune(System.Func<long, bool> isStale)
    {
        int stale = 0;

        // The loop stops one short of the end, so at least one sample always survives and the
        // newest is never removed.
        while (stale < _samples.Count - 1 && isStale(_samples[stale + 1].Timestamp))
            stale++;

        _samples.RemoveRange(0, stale);
        // Open spans are kept however old they are, since the held state is read from the last
        // span.
        _heldSpans.RemoveAll(span => span.End is { } end && isStale(end));
    }

    private int WheelTravelEnd(AnalogButtonHealth wheel)
        => wheel.Neutral + WheelDirection * wheel.MaximumTravel;
}
