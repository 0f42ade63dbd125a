/*
 * Converts the primary contact into relative MoveBy actions scaled by a pointer gain and
 * speed-based acceleration, while a TouchpadTapDetector adds clicks and an optional
 * TwoFingerGestureDetector takes over two-finger contacts. A landing only anchors the contact. The
 * pointer stays still until the contact moves DeadZonePixels from that anchor, and from then each
 * Move sends the scaled delta from the previous event. Fractional pixels are carried between
 * events per axis, so slow movement still adds up. When the two-finger detector claims an event,
 * single-finger state and the tap in progress are dropped.
 */
using SimOs.Display.Contracts;

namespace SimOs.Core.Display.Touchpad;

/// <summary>
/// Maps touch contacts into relative mouse actions. The original contact moves the
/// pointer only after leaving its dead zone; new contacts never jump the pointer.
/// </summary>
public sealed class RelativeTouchpadMapper
{
    private readonly TouchpadTuning _tuning;
    private readonly long _ticksPerSecond;
    private readonly double _baseGain;
    private readonly TouchpadTapDetector _taps;
    private readonly TwoFingerGestureDetector? _twoFingers;

    private bool _isDown;
    private bool _isMoving;
    private int _originX;
    private int _originY;
    private int _lastX;
    private int _lastY;
    private long _lastTicks;
    private double _remainderX;
    private double _remainderY;

    public RelativeTouchpadMapper(
        TouchpadTuning tuning,
        long ticksPerSecond,
        double baseGain,
        bool longPressRightClick,
        bool twoFingerGestures = false)
    {
        ArgumentNullException.ThrowIfNull(tuning);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(ticksPerSecond);
        _tuning = tuning;
        _ticksPerSecond = ticksPerSecond;
        _baseGain = baseGain;
        _taps = new TouchpadTapDetector(tuning, ticksPerSecond, longPressRightClick);
        _twoFingers = twoFingerGestures
            ? new TwoFingerGestureDetector(tuning, ticksPerSecond)
            : null;
    }

    /// <summary>
    /// Converts the desktop traversal of one full touch-panel width at unity speed into a
    /// pointer gain: the desktop width times
    /// <see cref="TouchpadTuning.DesktopFractionPerTouchWidth"/> over the supplied touch width.
    /// </summary>
    public static double BaseGainFor(int desktopWidth, int touchWidth, TouchpadTuning tuning)
    {
        ArgumentNullException.ThrowIfNull(tuning);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(touchWidth);
        // With desktop width 1920, touch width 960 and the default fraction 0.25, gain is 0.5, so
        // a full-width swipe at unity speed moves 480 desktop pixels, a quarter of the desktop.
        return desktopWidth / (double)touchWidth * tuning.DesktopFractionPerTouchWidth;
    }

    public void Map(TouchEvent touch, ICollection<PointerAction> actions)
    {
        ArgumentNullException.ThrowIfNull(actions);

        if (_twoFingers is not null && _twoFingers.OnTouch(touch, actions))
        {
            // Clearing _isDown makes the next primary Move re-anchor and pass through the dead
            // zone again instead of continuing from stale last positions.
            _isDown = false;
            _isMoving = false;
            _taps.Reset();
            return;
        }

        if (touch.TouchId == 0)
        {
            Track(touch, actions);
        }

        switch (_taps.OnTouch(touch))
        {
            case PointerActionKind.LeftClick:
                actions.Add(PointerAction.LeftClick);
                break;
            case PointerActionKind.RightClick:
                actions.Add(PointerAction.RightClick);
                break;
        }
    }

    public void Reset()
    {
        _isDown = false;
        _isMoving = false;
        _taps.Reset();
        _twoFingers?.Reset();
    }

    private void Track(TouchEvent touch, ICollection<PointerAction> actions)
    {
        switch (touch.Type)
        {
            case TouchEventType.Down:
                // Landing never moves the pointer; it only records the anchor.
                Anchor(touch);
                break;
            case TouchEventType.Move:
                if (!_isDown)
                {
                    Anchor(touch);
                }
                else if (!_isMoving)
                {
                    LeaveDeadZone(touch);
                }
                else
                {
                    MovePointer(touch, actions);
                }
                break;
            case TouchEventType.Up:
                _isDown = false;
                _isMoving = false;
                break;
        }
    }

    private void Anchor(TouchEvent touch)
    {
        _isDown = true;
        _isMoving = false;
        _originX = touch.X;
        _originY = touch.Y;
        // Remainders are cleared on each landing so fractions from an earlier contact never leak
        // into the next.
        _remainderX = 0;
        _remainderY = 0;
    }

    private void LeaveDeadZone(TouchEvent touch)
    {
        long dx = touch.X - _originX;
        long dy = touch.Y - _originY;
        // The crossing event only records a starting point and emits nothing, so travel inside the
        // dead zone never reaches the pointer; this threshold is inclusive, unlike the strict tap
        // radius.
        if (dx * dx + dy * dy >= (long)_tuning.DeadZonePixels * _tuning.DeadZonePixels)
        {
            _isMoving = true;
            _lastX = touch.X;
            _lastY = touch.Y;
            _lastTicks = touch.TimestampTicks;
        }
    }

    private void MovePointer(TouchEvent touch, ICollection<PointerAction> actions)
    {
        int dx = touch.X - _lastX;
        int dy = touch.Y - _lastY;
        long ticks = touch.TimestampTicks - _lastTicks;
        double distance = Math.Sqrt(dx * (double)dx + dy * (double)dy);
        // Speed is in touch pixels per second; a zero or negative tick gap gives speed 0, which
        // leaves acceleration at 1 instead of dividing by zero.
        double speed = ticks > 0 ? distance * _ticksPerSecond / ticks : 0;
        double gain = _baseGain * _tuning.Speed * Acceleration(speed);

        double x = dx * gain + _remainderX;
        double y = dy * gain + _remainderY;
        // Truncation rounds toward zero, so the kept remainder has the sign of the motion. With
        // gain 0.6, two one-pixel moves give 0.6 (no action) then 1.2, sending 1 and keeping 0.2.
        int moveX = (int)Math.Truncate(x);
        int moveY = (int)Math.Truncate(y);
        _remainderX = x - moveX;
        _remainderY = y - moveY;

        if (moveX != 0 || moveY != 0)
        {
            actions.Add(PointerAction.MoveBy(moveX, moveY));
        }

        _lastX = touch.X;
        _lastY = touch.Y;
        _lastTicks = touch.TimestampTicks;
    }

    private double Acceleration(double speed)
    {
        double slow = _tuning.AccelerationSlowPixelsPerSecond;
        double fast = _tuning.AccelerationFastPixelsPerSecond;
        double maximum = _tuning.AccelerationMaximum;
        // Acceleration is 1 at or below the slow speed, the maximum at or above the fast speed,
        // and linear between; with defaults 200, 1200 and 2.5, speed 700 gives 1 + 1.5 × 500 /
        // 1000 = 1.75.
        if (speed <= slow)
        {
            return 1;
        }
        if (speed >= fast)
        {
            return maximum;
        }
        return 1 + (maximum - 1) * (speed - slow) / (fast - slow);
    }
}
