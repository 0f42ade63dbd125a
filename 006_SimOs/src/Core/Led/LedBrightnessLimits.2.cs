using SimOs.Core.Led.Profiles.Defaults;
using SimOs.Models.Enums;

namespace SimOs.Core.Led;

/// <summary>
/// Display/output brightness per LED group.
/// <para>
/// Channels: telemetry, buttons, and matrices each get their own multiplier. Within a
/// channel, role balance apportions that channel's level across physical roles.
/// Only the button channel is re-balanced by calibration; telemetry and matrix
/// LEDs keep a neutral balance.
/// </para>
/// </summary>
public sealed class LedBrightnessLimits
{
    private readonly Func<string?> _ledMapKey;
    private readonly Func<string?, IReadOnlyDictionary<LedGroupRole, double>> _balanceFor;

    // Per-wheel role factors set by calibration, in [0,1]. Empty (the default) leaves
    // every role at its map default.
    private readonly Dictionary<LedGroupRole, double> _calibration = new();

    /// <summary>
    /// No map key: balance lookups receive a null key.
    /// </summary>
    public LedBrightnessLimits()
        : this(() => null)
    {
    }

    public LedBrightnessLimits(Func<string?> ledMapKey)
        : this(ledMapKey, LedRoleBalance.For)
    {
    }

    /// <summary>
    /// Lets callers supply per-map balances in place of <see cref="LedRoleBalance"/>.
    /// </summary>
    internal LedBrightnessLimits(
        Func<string?> ledMapKey,
        Func<string?, IReadOnlyDictionary<LedGroupRole, double>> balanceFor)
    {
        ArgumentNullException.ThrowIfNull(ledMapKey);
        ArgumentNullException.ThrowIfNull(balanceFor);
        _ledMapKey = ledMapKey;
        _balanceFor = balanceFor;
    }

    /// <summary>
    /// Fires after any channel, map, or calibration change so subscribers can reconcile.
    /// </summary>
    public event Action? Changed;

    /// <summary>
    /// Defaults are 80% telemetry, 30% buttons and 30% matrix until Configure is called.
    /// </summary>
    private double _telemetryMultiplier = 0.8;
    private double _buttonMultiplier = 0.3;

    // Matrix has its own level, independent of the wheel default.
    private double _matrixMultiplier = 0.3;

    /// <summary>Per logical LED channel, aligned with <see cref="_roles"/>.</summary>
    private LedBrightnessChannel[] _channels = Array.Empty<LedBrightnessChannel>();

    /// <summary>Per logical LED group role (calibration lookup), aligned with <see cref="_channels"/>.</summary>
    private LedGroupRole[] _roles = Array.Empty<LedGroupRole>();

    /// <summary>Per-logical role balance factor, aligned with <see cref="_channels"/>.</summary>
    private double[] _balance = Array.Empty<double>();

    /// <summary>True once map geometry classified any logical LED as matrix.</summary>
    public bool HasMatrix { get; private set; }

    public double TelemetryPercent => (double)_telemetryMultiplier * 100.0;

    public double ButtonPercent => (double)_buttonMultiplier * 100.0;

    /// <summary>The matrix channel level; never follows the wheel default.</summary>
    public double MatrixPercent => (double)_matrixMultiplier * 100.0;

    /// <summary>
    /// The highest channel level; the matrix level counts only when the map has matrix LEDs.
    /// </summary>
    public double MaxMultiplier => HasMatrix ? Math.Max(_telemetryMultiplier, Math.Max(_buttonMultiplier, _matrixMultiplier)) : Math.Max(_telemetryMultiplier, _buttonMultiplier);

    /// <summary>
    /// The single classification authority: roles absent from every list are Button.
    /// </summary>
    public static LedBrightnessChannel Classify(LedGroupRole role) => role switch
    {
        LedGroupRole.Rim or
        LedGroupRole.Spoke or
        LedGroupRole.SpokeBase or
        LedGroupRole.HubEdge or
        LedGroupRole.HubAccent or
        LedGroupRole.HubInner => LedBrightnessChannel.Telemetry,
        LedGroupRole.Matrix or
        LedGroupRole.MatrixCell => LedBrightnessChannel.Matrix,
        _ => LedBrightnessChannel.Button,
    };

    /// <summary>Wheel-level / no-map configuration: all logical LEDs use the wheel defaults.</summary>
    public void Configure(double telemetryPercent, double buttonPercent, double matrixPercent)
    {
        // Clears per-LED data, so every index falls back to the button level with balance 1.0 in
        // GetMultiplier.
        SetMultipliers(telemetryPercent, buttonPercent, matrixPercent);
        HasMatrix = false;
        _channels = Array.Empty<LedBrightnessChannel>();
        _roles = Array.Empty<LedGroupRole>();
        _balance = Array.Empty<double>();
        Changed?.Invoke();
    }

    /// <summary>Applies the channel levels and establishes each group's channel by role.</summary>
    public void Configure(LedMap map, double telemetryPercent, double buttonPercent, double matrixPercent)
    {
        // Indices not covered by any group keep the default enum values for channel and role.
        var channels = new LedBrightnessChannel[map.ProfileLedCount];
        var roles = new LedGroupRole[map.ProfileLedCount];
        var hasMatrix = false;
        foreach (var group in map.GetAllGroups())
        {
            // A group without a role uses the role's default value, which is then classified like
            // any other role.
            var role = group.Role.GetValueOrDefault();
            var channel = Classify(role);
            hasMatrix |= channel == LedBrightnessChannel.Matrix;
            // AsSpan throws if a group extends past ProfileLedCount.
            channels.AsSpan(group.LogicalStart, group.GroupLedCount).Fill(channel);
            roles.AsSpan(group.LogicalStart, group.GroupLedCount).Fill(role);
        }

        SetMultipliers(telemetryPercent, buttonPercent, matrixPercent);
        HasMatrix = hasMatrix;
        _roles = roles;
        // Balance is built from the new roles and channels before the fields swap, so readers
        // never pair new channels with an old balance of another length.
        _balance = BuildBalance(roles, channels);
        _channels = channels;
        Changed?.Invoke();
    }

    /// <summary>Output multiplier for a logical LED index: channel level x role balance.</summary>
    public double GetMultiplier(int logicalIndex)
    {
        // Out-of-range indices read the button level with a neutral balance, never an exception.
        var channels = _channels;
        // The unsigned cast also rejects negative indices in one comparison.
        var channel = (uint)logicalIndex < (uint)channels.Length ? channels[logicalIndex] : LedBrightnessChannel.Button;
        var balance = _balance;
        var balanceFactor = (uint)logicalIndex < (uint)balance.Length ? balance[logicalIndex] : 1.0;
        var channelFactor = channel switch
        {
            LedBrightnessChannel.Telemetry => _telemetryMultiplier,
            LedBrightnessChannel.Matrix => _matrixMultiplier,
            _ => _buttonMultiplier,
        };
        // Example: a button LED at 30% with role balance 0.5 gives 0.15.
        return balanceFactor * channelFactor;
    }

    /// <summary>True when any logical LED belongs to <paramref name="role"/>'s group.</summary>
    public bool HasRole(LedGroupRole role) => Array.IndexOf(_roles, role) >= 0;

    /// <summary>Calibrated role factor: the per-wheel calibration if set, else the map default (1.0 for unknown roles).</summary>
    public double GetBalance(LedGroupRole role)
    {
        if (_calibration.TryGetValue(role, out var calibrated))
        {
            return calibrated;
        }

        // The map key is read on every call, so a map key change is picked up without
        // reconfiguring.
        return _balanceFor(_ledMapKey()).TryGetValue(role, out var value) ? value : 1.0;
    }

    /// <summary>
    /// Sets (or, with null, clears) a role's calibration factor, clamped to [0,1].
    /// Recomputes per-LED balance factors immediately.
    /// </summary>
    public void SetCalibration(LedGroupRole role, double? factor)
    {
        if (factor is { } value)
        {
            // Example: a factor of 1.4 is stored as 1.0 and -0.2 as 0.0.
            _calibration[role] = Math.Clamp(value, 0.0, 1.0);
        }
        else
        {
            _calibration.Remove(role);
        }

        // Rebuilt against the current roles; with no map configured this yields an empty balance.
        _balance = BuildBalance(_roles, _channels);
        Changed?.Invoke();
    }

    /// <summary>
    /// True when the brightness cap scaled by the highest channel level exceeds the
    /// high-power threshold.
    /// </summary>
    public bool ReachesHighPowerDraw(LedBrightness cap)
        => (byte)cap * MaxMultiplier > 8.0;

    private void SetMultipliers(double telemetryPercent, double buttonPercent, double matrixPercent)
    {
        _telemetryMultiplier = ToMultiplier(telemetryPercent);
        _buttonMultiplier = ToMultiplier(buttonPercent);
        _matrixMultiplier = ToMultiplier(matrixPercent);
    }

    /// <summary>
    /// Only the button channel is re-balanced by role; telemetry and matrix LEDs keep 1.0.
    /// </summary>
    private double[] BuildBalance(LedGroupRole[] roles, LedBrightnessChannel[] channels)
    {
        var balance = new double[roles.Length];
        for (var i = 0; i < balance.Length; i++)
        {
            // Telemetry and matrix LEDs ignore calibration and map balance entirely.
            balance[i] = channels[i] == LedBrightnessChannel.Button ? GetBalance(roles[i]) : 1.0;
        }

        return balance;
    }

    /// <summary>
    /// Percent is clamped first, so 120 gives 1.0.
    /// </summary>
    private static double ToMultiplier(double percent) => Math.Clamp(percent, 0.0, 100.0) / 100.0;
}
