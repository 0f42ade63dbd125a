using SimOs.Core.Led.Profiles.Defaults;
using SimOs.Models.Enums;

namespace SimOs.Core.Led;

/// <summary>
/// One brightness control per drive-current channel, each clamped to 0-100%.
/// </summary>
public sealed class LedBrightnessLimits
{
  private readonly Dictionary<LedGroupRole, double> _calibration = [];
  private readonly Func<string?> _ledMapKey;
  private readonly Func<string?, IReadOnlyDictionary<LedGroupRole, double>> _balanceFor;
  private LedBrightnessChannel[] _channels = [];
  private LedGroupRole[] _roles = [];
  private double[] _balance = [];
  /// <summary>
  /// Defaults before any Configure: telemetry 80%, button and matrix 30%.
  /// </summary>
  private double _telemetryMultiplier = 0.8;
  private double _buttonMultiplier = 0.3;
  private double _matrixMultiplier = 0.3;

  public LedBrightnessLimits() : this(() => null)
  {
  }

  public LedBrightnessLimits(Func<string?> ledMapKey) : this(ledMapKey, LedRoleBalance.For)
  {
  }

  /// <remarks>Injectable for tests; production code uses <see cref="LedRoleBalance"/>.</remarks>
  internal LedBrightnessLimits(Func<string?> ledMapKey, Func<string?, IReadOnlyDictionary<LedGroupRole, double>> balanceFor)
  {
    ArgumentNullException.ThrowIfNull(ledMapKey);
    // balanceFor must return a dictionary, because GetBalance dereferences its result without a
    // null check.
    ArgumentNullException.ThrowIfNull(balanceFor);
    _ledMapKey = ledMapKey;
    _balanceFor = balanceFor;
  }

  /// <summary>True when the layout has a pit-mode matrix, so three controls are shown.</summary>
  public bool HasMatrix { get; private set; }

  public double TelemetryPercent => _telemetryMultiplier * 100;

  public double ButtonPercent => _buttonMultiplier * 100;

  public double MatrixPercent => _matrixMultiplier * 100;

  /// <summary>
  /// The matrix multiplier only counts when the layout has a matrix.
  /// </summary>
  public double MaxMultiplier => HasMatrix
    ? Math.Max(_telemetryMultiplier, Math.Max(_buttonMultiplier, _matrixMultiplier))
    : Math.Max(_telemetryMultiplier, _buttonMultiplier);

  public event Action? Changed;

  /// <summary>Maps a native-layout role onto its brightness control.</summary>
  public static LedBrightnessChannel Classify(LedGroupRole role) => role switch
  {
    LedGroupRole.Shift or LedGroupRole.Rpm or LedGroupRole.Flag => LedBrightnessChannel.Telemetry,
    LedGroupRole.Matrix or LedGroupRole.GearMatrix => LedBrightnessChannel.Matrix,
    _ => LedBrightnessChannel.Button,
  };

  /// <summary>
  /// Layout-free configuration: the per-LED arrays are emptied, so every index falls back to the
  /// button channel with balance 1. Calibration overrides are kept.
  /// </summary>
  public void Configure(double telemetryPercent, double buttonPercent, double matrixPercent)
  {
    SetMultipliers(telemetryPercent, buttonPercent, matrixPercent);
    HasMatrix = false;
    _channels = [];
    _roles = [];
    _balance = [];
    Changed?.Invoke();
  }

  public void Configure(LedMap map, double telemetryPercent, double buttonPercent, double matrixPercent)
  {
    // LEDs that no group covers keep default values: the Telemetry channel and the default role.
    var channels = new LedBrightnessChannel[map.ProfileLedCount];
    var roles = new LedGroupRole[map.ProfileLedCount];
    var hasMatrix = false;
    foreach (var group in map.GetAllGroups())
    {
      // A group without a role takes the enum default before classification.
      var role = group.Role.GetValueOrDefault();
      var channel = Classify(role);
      if (channel == LedBrightnessChannel.Matrix)
      {
        hasMatrix = true;
      }

      // A group reaching past ProfileLedCount makes AsSpan throw before any field is assigned, so
      // the previous configuration stays in place.
      channels.AsSpan(group.LogicalStart, group.GroupLedCount).Fill(channel);
      roles.AsSpan(group.LogicalStart, group.GroupLedCount).Fill(role);
    }

    SetMultipliers(telemetryPercent, buttonPercent, matrixPercent);
    HasMatrix = hasMatrix;
    _roles = roles;
    // Calibration set earlier survives reconfiguration and is folded into the new balance here.
    _balance = BuildBalance(roles, channels);
    _channels = channels;
    Changed?.Invoke();
  }

  public double GetMultiplier(int logicalIndex)
  {
    // Out-of-range indexes, including every index after the layout-free Configure, use the button
    // channel at balance 1.
    var channel = (uint)logicalIndex < (uint)_channels.Length ? _channels[logicalIndex] : LedBrightnessChannel.Button;
    var balance = (uint)logicalIndex < (uint)_balance.Length ? _balance[logicalIndex] : 1;
    // Example: a 30% button cap with balance 0.5 gives 0.15; a telemetry LED at 80% gives 0.8.
    return balance * channel switch
    {
      LedBrightnessChannel.Telemetry => _telemetryMultiplier,
      LedBrightnessChannel.Matrix => _matrixMultiplier,
      _ => _buttonMultiplier,
    };
  }

  /// <summary>True when the layout has at least one group of <paramref name="role"/>.</summary>
  public bool HasRole(LedGroupRole role) => Array.IndexOf(_roles, role) >= 0;

  /// <summary>
  /// The balancing factor (0-1) applied to a role: the per-device calibration override when
  /// one is set, otherwise the static default from <see cref="LedRoleBalance"/>,
  /// otherwise 1.
  /// </summary>
  public double GetBalance(LedGroupRole role) =>
    _calibration.TryGetValue(role, out var calibrated)
      ? calibrated
      : _balanceFor(_ledMapKey())!.TryGetValue(role, out var configured) ? configured : 1;

  /// <summary>
  /// Sets (<paramref name="factor"/> non-null) or clears (<paramref name="factor"/> null)
  /// the per-device calibration for a role. Not persisted.
  /// </summary>
  public void SetCalibration(LedGroupRole role, double? factor)
  {
    if (factor is { } value)
    {
      // Factors are clamped to 0-1, so calibration can only dim a role.
      _calibration[role] = Math.Clamp(value, 0, 1);
    }
    else
    {
      _calibration.Remove(role);
    }

    // Rebuilt over the current layout; only button-channel LEDs pick up the new factor.
    _balance = BuildBalance(_roles, _channels);
    Changed?.Invoke();
  }

  /// <summary>
  /// True when a manual setting at this device's maximum cap would reach a drive level whose
  /// power draw is high enough to warrant the donation note.
  /// </summary>
  public bool ReachesHighPowerDraw(LedBrightness cap) => (byte)cap * MaxMultiplier > 8;

  private void SetMultipliers(double telemetryPercent, double buttonPercent, double matrixPercent)
  {
    _telemetryMultiplier = ToMultiplier(telemetryPercent);
    _buttonMultiplier = ToMultiplier(buttonPercent);
    _matrixMultiplier = ToMultiplier(matrixPercent);
  }

  /// <summary>
  /// Balancing factors only multiply buttons: telemetry and matrix outputs keep their own
  /// brightness controls exactly as intended.
  /// </summary>
  private double[] BuildBalance(LedGroupRole[] roles, LedBrightnessChannel[] channels)
  {
    // Indexed like roles; the roles and channels arrays are always built together in Configure or
    // emptied together, so they share a length.
    var balance = new double[roles.Length];
    for (var index = 0; index < balance.Length; index++)
    {
      balance[index] = channels[index] == LedBrightnessChannel.Button ? GetBalance(roles[index]) : 1;
    }

    return balance;
  }

  /// <summary>
  /// 150 gives 1.0 and -5 gives 0.
  /// </summary>
  private static double ToMultiplier(double percent) => Math.Clamp(percent, 0, 100) / 100;
}
