/*
 * Converts the primary contact (TouchId 0) into absolute MoveTo actions normalized to 0..1, and
 * adds the left or right clicks a TouchpadTapDetector reports for each unclaimed event. When
 * two-finger gestures are enabled, each event goes first to a TwoFingerGestureDetector. While that
 * detector claims events, single-finger tracking and tap state are cleared and nothing else is
 * emitted here. A landing always jumps the pointer, but later moves are held back until the
 * contact leaves the tap radius, so a tap does not drag the pointer.
 */
using SimOs.Display.Contracts;

namespace SimOs.Core.Display.Touchpad;

/// <summary>
/// Maps touch contacts into absolute mouse actions over an external surface.
/// The first contact moves the pointer to its position; later contacts follow only when
/// they are not stationary tap marks.
/// </summary>
public sealed class AbsoluteTouchpadMapper
{
    private readonly TouchpadTuning _tuning;
    private readonly int _touchWidth;
    private readonly int _touchHeight;
    private readonly TouchpadTapDetector _taps;
    private readonly TwoFingerGestureDetector? _twoFingers;

    private bool _isDown;
    private bool _isFollowing;
    private int _downX;
    private int _downY;
    private int _sentX;
    private int _sentY;

    public AbsoluteTouchpadMapper(
        TouchpadTuning tuning,
        long ticksPerSecond,
        int touchWidth,
        int touchHeight,
        bool longPressRightClick,
        bool twoFingerGestures = false)
    {
        ArgumentNullException.ThrowIfNull(tuning);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(ticksPerSecond);
        // Widths and heights below 2 are rejected because AddMove divides by the size minus one.
        ArgumentOutOfRangeException.ThrowIfLessThan(touchWidth, 2);
        ArgumentOutOfRangeException.ThrowIfLessThan(touchHeight, 2);
        _tuning = tuning;
        _touchWidth = touchWidth;
        _touchHeight = touchHeight;
        _taps = new TouchpadTapDetector(tuning, ticksPerSecond, longPressRightClick);
        _twoFingers = twoFingerGestures
            ? new TwoFingerGestureDetector(tuning, ticksPerSecond)
            : null;
    }

    public void Map(TouchEvent touch, ICollection<PointerAction> actions)
    {
        ArgumentNullException.ThrowIfNull(actions);

        if (_twoFingers is not null && _twoFingers.OnTouch(touch, actions))
        {
            // Clearing _isDown makes the next primary Move after the gesture land afresh, jumping
            // the pointer rather than continuing an older contact.
            _isDown = false;
            _isFollowing = false;
            _taps.Reset();
            return;
        }

        // Tracking runs before tap classification, so a tap's landing MoveTo is appended ahead of
        // its click and the click happens where the finger touched.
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
        _isFollowing = false;
        _taps.Reset();
        _twoFingers?.Reset();
    }

    private void Track(TouchEvent touch, ICollection<PointerAction> actions)
    {
        switch (touch.Type)
        {
            case TouchEventType.Down:
                Land(touch, actions);
                break;
            case TouchEventType.Move:
                // A Move with no preceding Down is treated as the landing.
                if (!_isDown)
                {
                    Land(touch, actions);
                }
                else if (!_isFollowing)
                {
                    // Moves are swallowed until the contact travels strictly more than
                    // TapMaxDistancePixels from its landing point; the tap detector uses the same
                    // radius, so jitter inside it can still classify as a tap.
                    if (ExceedsTapDistance(touch))
                    {
                        _isFollowing = true;
                        AddMove(touch, actions);
                    }
                }
                else if (touch.X != _sentX || touch.Y != _sentY)
                {
                    AddMove(touch, actions);
                }
                break;
            case TouchEventType.Up:
                _isDown = false;
                _isFollowing = false;
                break;
        }
    }

    private void Land(TouchEvent touch, ICollection<PointerAction> actions)
    {
        _isDown = true;
        _isFollowing = false;
        _downX = touch.X;
        _downY = touch.Y;
        AddMove(touch, actions);
    }

    private bool ExceedsTapDistance(TouchEvent touch)
    {
        long dx = touch.X - _downX;
        long dy = touch.Y - _downY;
        return dx * dx + dy * dy >
            (long)_tuning.TapMaxDistancePixels * _tuning.TapMaxDistancePixels;
    }

    private void AddMove(TouchEvent touch, ICollection<PointerAction> actions)
    {
        // Dividing by size minus one maps the first pixel to 0.0 and the last to 1.0; with width
        // 1001, X 500 gives 0.5. Clamping keeps coordinates outside the panel on its edge.
        actions.Add(PointerAction.MoveTo(
            Math.Clamp(touch.X / (double)(_touchWidth - 1), 0.0, 1.0),
            Math.Clamp(touch.Y / (double)(_touchHeight - 1), 0.0, 1.0)));
        _sentX = touch.X;
        _sentY = touch.Y;
    }
}
