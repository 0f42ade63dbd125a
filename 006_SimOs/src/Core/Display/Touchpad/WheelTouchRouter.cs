using SimOs.Core.GameTelemetry;
using SimOs.Display.Contracts;

namespace SimOs.Core.Display.Touchpad;

/// <summary>Routes the wheel touch stream between simOS and the dashboard.</summary>
/// <remarks>
/// When the touchpad is active, sliding a finger over the wheel's touch-sensitive area moves the mouse
/// cursor instead of interacting with the dashboard — either as a quiet pointer (Touchpad) or with
/// click feedback (Mouse). When the touchpad is inactive all touches go to the scene.
///
/// A contact's destination is fixed from its touch-down. If the touchpad state changes while the contact
/// is still down, the rest of that contact is dropped. The touchpad becomes active only when the game is
/// paused or the vehicle is stopped.
/// </remarks>
public sealed class WheelTouchRouter
{
    /// <summary>
    /// Keyed by touch id; each entry holds the destination fixed at touch-down, or None once the
    /// touchpad state changed mid-contact so later moves and the up are dropped.
    /// </summary>
    private readonly Dictionary<byte, TouchDestination> _contacts = new();

    /// <summary>The pointer style the wheel controls drive. Off / Touchpad / Mouse.</summary>
    public TouchpadMode Mode { get; private set; } = TouchpadMode.Off;

    /// <summary>Whether the wheel's touch-sensitive area reports contacts at all.</summary>
    public bool IsTouchEnabled { get; private set; } = true;

    /// <summary>Selects the pointer style. Returns false (and keeps the current style) when touch is
    /// disabled; <see cref="TouchpadMode.Off"/> is always selectable, so the pointer can be handed back
    /// to the dashboard even while touches are off.</summary>
    public bool SetMode(TouchpadMode mode)
    {
        if (!IsTouchEnabled && mode != TouchpadMode.Off)
        {
            return false;
        }

        Mode = mode;
        return true;
    }

    /// <summary>Enables or disables the wheel touch contacts as a whole. Disabling forgets the contacts
    /// in progress and drops the pointer style back to Off; re-enabling leaves the style at Off.</summary>
    public void SetTouchEnabled(bool enabled)
    {
        IsTouchEnabled = enabled;
        if (!enabled)
        {
            Mode = TouchpadMode.Off;
            _contacts.Clear();
        }
    }

    /// <summary>True when the device's state says wheel touches should currently move the cursor.</summary>
    public bool IsTouchpadActive(CarMotion motion) =>
        IsTouchEnabled && Mode != TouchpadMode.Off && motion is CarMotion.Stale or CarMotion.Stopped;

    /// <summary>
    /// Returns None whenever touch is disabled, so no contact reaches either side while the area is
    /// off.
    /// </summary>
    public TouchDestination Route(TouchEvent touch, CarMotion motion)
    {
        if (!IsTouchEnabled)
        {
            return TouchDestination.None;
        }

        // The destination the state would pick right now; Down, Move and Up compare against the
        // value stored for the contact.
        TouchDestination current = IsTouchpadActive(motion) ? TouchDestination.Touchpad : TouchDestination.Dashboard;
        byte id = touch.TouchId;
        switch (touch.Type)
        {
            case TouchEventType.Cancel:
                // A cancelled contact reaches the scene only while the touchpad is inactive.
                return current == TouchDestination.Touchpad ? TouchDestination.None : TouchDestination.Dashboard;

            case TouchEventType.Down:
                // A repeated down for a live id overwrites the earlier owner rather than being
                // rejected.
                _contacts[id] = current;
                return current;

            case TouchEventType.Move:
                return RouteMove(id, current);

            case TouchEventType.Up:
                // The entry is removed even when the up is dropped, so a dropped contact never
                // lingers in the table.
                if (!_contacts.Remove(id, out TouchDestination owner) || owner != current)
                {
                    return TouchDestination.None;
                }

                return owner;

            default:
                return TouchDestination.None;
        }
    }

    private TouchDestination RouteMove(byte id, TouchDestination current)
    {
        if (!_contacts.TryGetValue(id, out TouchDestination owner))
        {
            // A move with no known contact (missed down): adopt it at its current spot rather than
            // teleporting the cursor across to where the finger happens to be.
            _contacts[id] = current;
            return current;
        }

        // Once marked None the entry can never match current again, so every later move of this
        // contact is dropped too.
        if (owner != current)
        {
            _contacts[id] = TouchDestination.None;
            return TouchDestination.None;
        }

        return owner;
    }
}
