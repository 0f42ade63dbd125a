namespace SimOs.Core.Devices.Desktop;

/// <summary>The circumstance under which one flat binding was derived, or why it did not exist.</summary>
public enum DesktopBindingReach
{
    /// <summary>
    /// Reachable is the only value under which a flat binding was derived; every other value means
    /// none exists.
    /// </summary>
    Reachable,
    /// <summary>No device resolved, or the card's own device was absent — nothing was captured and nothing may be
    /// derived.</summary>
    Unknown,
    /// <summary>Ultra-Link mode off while the card is a current wheel.</summary>
    UltraLinkOff,
    /// <summary>The source physically lives on an encoder the observed firmware exposes no capture for.</summary>
    EncoderOff,
    /// <summary>Dual Paddle mode off, leaving a dual main switch with no dedicated paddle pair.</summary>
    ModeOff
}
