/*
 * Tracks contacts 0 and 1 and, once both are down together, claims every event until both have
 * lifted, letting the mappers suppress single-finger movement and taps for that time. While a tap
 * is still possible nothing is sent. Once a contact has moved past the tap radius and a move
 * arrives with both down, the gesture becomes a scroll along the axis of that contact's larger
 * travel. Lifting both within TwoFingerTapMaxMilliseconds of the first landing, without scrolling
 * or moving past the tap radius, produces a right click.
 */
using SimOs.Display.Contracts;

namespace SimOs.Core.Display.Touchpad;

/// <summary>
/// Turns a two-finger contact into a right click or scroll operation, leaving ordinary
/// single-touch pointer and tap handling otherwise untouched.
/// </summary>
public sealed class TwoFingerGestureDetector
{
    private const int ContactCount = 2;

    private readonly TouchpadTuning _tuning;
    private readonly long _ticksPerSecond;
    private readonly bool[] _down = new bool[ContactCount];
    private readonly int[] _downX = new int[ContactCount];
    private readonly int[] _downY = new int[ContactCount];
    private readonly int[] _lastX = new int[ContactCount];
    private readonly int[] _lastY = new int[ContactCount];
    private long _firstDownTicks;
    private bool _inGesture;
    private bool _tapPossible;
    private bool _scrolling;
    private bool _scrollVertical;
    private double _scrollRemainder;

    public TwoFingerGestureDetector(TouchpadTuning tuning, long ticksPerSecond)
    {
        ArgumentNullException.ThrowIfNull(tuning);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(ticksPerSecond);
        _tuning = tuning;
        _ticksPerSecond = ticksPerSecond;
    }

    /// <summary>Feeds one raw touch event, returning true once it belongs to a two-finger gesture.</summary>
    public bool OnTouch(TouchEvent touch, ICollection<PointerAction> actions)
    {
        ArgumentNullException.ThrowIfNull(actions);

        int id = touch.TouchId;
        // Contacts numbered 2 and up and Cancel events change nothing and only report whether a
        // gesture is under way.
        if (id >= ContactCount || touch.Type == TouchEventType.Cancel)
        {
            return _inGesture;
        }

        // A Move for a contact not marked down is taken as its landing.
        if (touch.Type == TouchEventType.Down ||
            touch.Type == TouchEventType.Move && !_down[id])
        {
            return OnContactDown(id, touch);
        }
        if (touch.Type == TouchEventType.Move)
        {
            return OnContactMove(id, touch, actions);
        }
        return OnContactUp(id, touch, actions);
    }

    public void Reset()
    {
        Array.Clear(_down);
        _inGesture = false;
        _scrolling = false;
    }

    private bool OnContactDown(int id, TouchEvent touch)
    {
        // Timing for the two-finger tap starts at whichever contact landed while none were down.
        if (!_down[0] && !_down[1])
        {
            _firstDownTicks = touch.TimestampTicks;
        }
        _down[id] = true;
        _downX[id] = touch.X;
        _downY[id] = touch.Y;
        _lastX[id] = touch.X;
        _lastY[id] = touch.Y;

        if (!_inGesture && _down[0] && _down[1])
        {
            _inGesture = true;
            _tapPossible = true;
            _scrolling = false;
            _scrollRemainder = 0;
        }
        return _inGesture;
    }

    private bool OnContactMove(int id, TouchEvent touch, ICollection<PointerAction> actions)
    {
        int dx = touch.X - _lastX[id];
        int dy = touch.Y - _lastY[id];
        // Last positions are updated even outside a gesture, so the first scroll delta is measured
        // from the latest point.
        _lastX[id] = touch.X;
        _lastY[id] = touch.Y;

        if (!_inGesture)
        {
            return false;
        }

        if (_tapPossible && IsPastTapDistance(id, touch))
        {
            _tapPossible = false;
        }

        bool bothDown = _down[0] && _down[1];
        if (!_scrolling)
        {
            if (!_tapPossible && bothDown)
            {
                _scrolling = true;
                // Ties go to vertical. The event that starts scrolling sends nothing; scroll
                // output begins on the next move.
                _scrollVertical = Math.Abs(touch.Y - _downY[id]) >=
                    Math.Abs(touch.X - _downX[id]);
            }
            return true;
        }

        if (bothDown)
        {
            int along = _scrollVertical ? dy : dx;
            // Each finger reports its own moves, so halving one contact's delta averages the two
            // fingers' motion; at the default 4 units per pixel, both fingers moving 3 pixels give
            // 6 notches per event, 12 in all. Fractions carry in _scrollRemainder.
            double scrolled = along / 2.0 * _tuning.ScrollWheelUnitsPerTouchPixel +
                _scrollRemainder;
            int notches = (int)Math.Truncate(scrolled);
            _scrollRemainder = scrolled - notches;
            if (notches != 0)
            {
                // Horizontal notches are negated before sending; vertical ones keep their sign.
                actions.Add(_scrollVertical
                    ? PointerAction.Scroll(0, notches)
                    : PointerAction.Scroll(-notches, 0));
            }
        }
        return true;
    }

    private bool OnContactUp(int id, TouchEvent touch, ICollection<PointerAction> actions)
    {
        if (!_down[id])
        {
            return _inGesture;
        }
        _down[id] = false;

        if (!_inGesture)
        {
            return false;
        }

        if (_tapPossible && IsPastTapDistance(id, touch))
        {
            _tapPossible = false;
        }

        // With one finger still down the gesture keeps claiming events, so the remaining finger
        // cannot move the pointer or tap.
        if (_down[0] || _down[1])
        {
            return true;
        }

        _inGesture = false;
        double elapsedMilliseconds =
            (touch.TimestampTicks - _firstDownTicks) * 1000.0 / _ticksPerSecond;
        // Elapsed time runs from the first landing to the last lift, so the whole two-finger
        // contact must fit within the limit.
        if (_tapPossible && !_scrolling &&
            elapsedMilliseconds <= _tuning.TwoFingerTapMaxMilliseconds)
        {
            actions.Add(PointerAction.RightClick);
        }
        _scrolling = false;
        return true;
    }

    private bool IsPastTapDistance(int id, TouchEvent touch)
    {
        long dx = touch.X - _downX[id];
        long dy = touch.Y - _downY[id];
        long maximum = _tuning.TapMaxDistancePixels;
        return dx * dx + dy * dy > maximum * maximum;
    }
}
