namespace SimOs.Models.Ffb;

/// <summary>
/// Force feedback as the wheel controller measures it.
/// </summary>
public record ControllerFfbData
{
    public float MeasuredTorque { get; init; }  // Torque measured at the controller (Nm).
}
