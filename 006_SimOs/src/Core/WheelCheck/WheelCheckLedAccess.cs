namespace SimOs.Core.WheelCheck;

/// <summary>Who may light the wheel's SimOs LEDs right now.</summary>
public enum WheelCheckLedAccess
{
    /// <summary>Wheel Check may take the LEDs.</summary>
    Available,

    /// <summary>SimHub owns the LEDs.</summary>
    SimHubOwns,

    /// <summary>SimHub is running.</summary>
    SimHubRunning
}
