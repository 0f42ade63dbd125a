namespace SimOs.Core.WheelCheck;

/// <summary>Who a record is read by.</summary>
public enum WheelCheckAudience
{
    /// <summary>A driver's own device.</summary>
    NewUser,

    /// <summary>A person checking a returned wheel.</summary>
    Qc
}
