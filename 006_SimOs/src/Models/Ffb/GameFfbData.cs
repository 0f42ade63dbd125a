namespace SimOs.Models.Ffb;

/// <summary>
/// FFB forces, physics, and surface data emitted by games that expose their 
/// internal physics simulation.
/// </summary>
public record GameFfbData
{
    // ===== Core FFB (all games with FFB support) =====
    public float SteeringTorque { get; init; }  // Steering torque (Nm) at the steering wheel.
    public float SteeringTorquePercent { get; init; }  // Steering torque as percentage of max.
    /// <summary>
    /// Units may be game-native, so angles and rates from different games are not directly
    /// comparable unless the caller converts them.
    /// </summary>
    public float SteeringAngle { get; init; }  // Steering angle in radians (or game-native unit).
    public float SteeringRate { get; init; }  // Steering angular velocity (rad/s or game-native).
    public float SteeringShaftTorque { get; init; }  // Torque at the steering shaft (before wheel chassis).

    // ===== Wheel Physics =====
    public WheelData FrontLeft { get; init; } = WheelData.Empty;  // Front-left wheel physics.
    /// <summary>
    /// Each wheel defaults to WheelData.Empty, so a game without per-wheel data still gives
    /// non-null wheels that callers can read without null checks.
    /// </summary>
    public WheelData FrontRight { get; init; } = WheelData.Empty;  // Front-right wheel physics.
    public WheelData RearLeft { get; init; } = WheelData.Empty;  // Rear-left wheel physics.
    public WheelData RearRight { get; init; } = WheelData.Empty;  // Rear-right wheel physics.

    // ===== Chassis Dynamics =====
    public float LateralAccel { get; init; }  // Lateral acceleration (m/s²).
    public float LongitudinalAccel { get; init; }  // Longitudinal acceleration (m/s²).
    public float VerticalAccel { get; init; }  // Vertical acceleration (m/s²).
    public float Yaw { get; init; }  // Yaw angle: rotation around Z axis (rad).
    public float YawRate { get; init; }  // Yaw rate: rotation speed around Z (rad/s).
    public float Roll { get; init; }  // Roll angle: tilt around X axis (rad).
    public float RollRate { get; init; }  // Roll rate: tilt speed around X (rad/s).
    public float Pitch { get; init; }  // Pitch angle: rotation around Y axis (rad).
    public float PitchRate { get; init; }  // Pitch rate: rotation speed around Y (rad/s).

    // ===== Velocity (multiple axes) =====
    public float Speed { get; init; }  // Magnitude of velocity (m/s).
    /// <summary>
    /// Nothing here keeps these components consistent with Speed. For example, X = 3, Y = 4 and Z =
    /// 0 imply a Speed of 5 only if the source reports it that way.
    /// </summary>
    public float VelocityX { get; init; }  // X component of velocity (m/s).
    public float VelocityY { get; init; }  // Y component of velocity (m/s).
    public float VelocityZ { get; init; }  // Z component of velocity (m/s).

    // ===== Understeer/Oversteer =====
    public float UndersteerAngle { get; init; }  // Understeer angle in radians.
    public float OversteerAngle { get; init; }  // Oversteer angle in radians.
    /// <summary>
    /// The [0..1] range is not enforced by the float type, so out-of-range values pass through
    /// unchanged.
    /// </summary>
    public float FrontGrip { get; init; }  // Average front grip [0..1].
    public float RearGrip { get; init; }  // Average rear grip [0..1].

    // ===== Surface/Track Effects =====
    public SurfaceType SurfaceType { get; init; }  // Current surface type.
    public float RoadBumpAmplitude { get; init; }  // Suspension bump amplitude in m.
    public float RoadBumpFrequency { get; init; }  // Suspension bump frequency in Hz.
    public float TrackWetness { get; init; }  // Track wetness [0..1].

    // ===== Wheel States =====
    public bool IsWheelLocked { get; init; }  // Any wheel locked state.
    /// <summary>
    /// These flags cover all four wheels together, so they do not say which wheel is locked or
    /// spinning.
    /// </summary>
    public bool IsWheelSpinning { get; init; }  // Any wheel spinning state.
    public bool IsAbsActive { get; init; }  // ABS currently active.
    public bool IsTractionControlActive { get; init; }  // Traction control currently active.

    // ===== Collision/Contact =====
    public float CollisionForce { get; init; }  // Collision/contact force in m/s².
    public float CollisionDirection { get; init; }  // Direction of collision force (radians).

    // ===== Metadata =====
    public long TimestampTicks { get; init; }  // Timestamp in ticks (DateTime.Ticks).
    /// <summary>
    /// Each DateTime tick is 100 ns. SessionTime and GameTickCount are separate game clocks and
    /// need not advance in step with TimestampTicks.
    /// </summary>
    public double SessionTime { get; init; }  // Session time in seconds.
    public int GameTickCount { get; init; }  // Game simulation tick count.

    /// <summary>Gets an empty <see cref="GameFfbData"/> instance.</summary>
    public static GameFfbData Empty => new();
}
