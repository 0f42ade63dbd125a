/*
 * Watches only the primary contact and, when it lifts, decides from hold time and farthest travel
 * whether the gesture was a left click, a long-press right click or nothing. A Down, or a Move
 * arriving while idle, starts a gesture and records its landing point and time. Every later Move
 * and the Up widen the largest squared distance seen. The mappers feed it each event after their
 * own tracking and call Reset when a two-finger gesture takes over.
 */
using SimOs.Display.Contracts;

namespace SimOs.Core.Display.Touchpad;

/// <summary>
/// Classifies a complete touch gesture as a left tap, a long-press right tap, or no
/// tap, from the elapsed time between contact down and up and the travel of the contact.
/// Contacts other than the primary finger are ignored.
/// </summary>
public sealed class TouchpadTapDetector
{
    private readonly TouchpadTuning _tuning;
    private readonly long _ticksPerSecond;
    private readonly bool _longPressRightClick;

    private bool _active;
    private int _downX;
    private int _downY;
    private long _downTicks;
    private long _maxDistanceSquared;

    public TouchpadTapDetector(
        TouchpadTuning tuning,
        long ticksPerSecond,
        bool longPressRightClick)
    {
        ArgumentNullException.ThrowIfNull(tuning);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(ticksPerSecond);
        _tuning = tuning;
        _ticksPerSecond = ticksPerSecond;
        _longPressRightClick = longPressRightClick;
    }

    /// <returns>Null until a gesture classifies as a click on its up event.</returns>
    public PointerActionKind? OnTouch(TouchEvent touch)
    {
        // Cancel events and non-primary contacts return null before any state is read or changed.
        if (touch.TouchId != 0 || touch.Type == TouchEventType.Cancel)
        {
            return null;
        }

        switch (touch.Type)
        {
            case TouchEventType.Down:
                Start(touch);
                return null;
            case TouchEventType.Move:
                if (!_active)
                {
                    Start(touch);
                }
                else
                {
                    TrackDistance(touch);
                }
                return null;
            // An Up with no gesture in progress falls through to return null.
            case TouchEventType.Up when _active:
                TrackDistance(touch);
                _active = false;
                return Classify(touch);
        }
        return null;
    }

    public void Reset()
    {
        _active = false;
    }

    private void Start(TouchEvent touch)
    {
        _active = true;
        _downX = touch.X;
        _downY = touch.Y;
        _downTicks = touch.TimestampTicks;
        _maxDistanceSquared = 0;
    }

    private void TrackDistance(TouchEvent touch)
    {
        long dx = touch.X - _downX;
        long dy = touch.Y - _downY;
        // Keeping the maximum means a contact that wanders out and comes back is still not
        // stationary.
        _maxDistanceSquared = Math.Max(_maxDistanceSquared, dx * dx + dy * dy);
    }

    private PointerActionKind? Classify(TouchEvent up)
    {
        // At 10,000,000 ticks per second, a 1,500,000-tick hold is 150 ms, a left click under the
        // default 200 ms limit; stationary holds between 200 and 600 ms give nothing. The
        // left-click test runs first, so it wins if the two limits overlap.
        double elapsedMilliseconds = (up.TimestampTicks - _downTicks) * 1000.0 / _ticksPerSecond;
        bool stationary = _maxDistanceSquared <=
            (long)_tuning.TapMaxDistancePixels * _tuning.TapMaxDistancePixels;
        if (stationary && elapsedMilliseconds <= _tuning.TapMaxMilliseconds)
        {
            return PointerActionKind.LeftClick;
        }
        if (stationary && _longPressRightClick &&
            elapsedMilliseconds >= _tuning.LongPressMilliseconds)
        {
            return PointerActionKind.RightClick;
        }
        return null;
    }
}
