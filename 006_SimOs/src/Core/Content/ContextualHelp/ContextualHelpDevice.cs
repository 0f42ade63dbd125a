namespace SimOs.Core.Content.ContextualHelp;

using SimOs.Core.Content.Markdown;
using SimOs.Core.Devices.Core;
using SimOs.Core.Devices.State;
using SimOs.Models.Enums;
using SimOs.ViewModels;

/// <summary>
/// A pluggable device in the state the help reasons about: the
/// <see cref="DeviceViewModel"/> for its wheel, name and firmware, and — when
/// connected in application mode — the live <see cref="IUsbDeviceAdapter"/>
/// carrying its capabilities.
/// </summary>
/// <param name="Model">The device's presentation model.</param>
/// <param name="Adapter">The connected device-mode adapter; <see langword="null"/> when not connected in application mode.</param>
public sealed record ContextualHelpDevice(
  DeviceViewModel Model,
  IUsbDeviceAdapter? Adapter)
{
  /// <summary>
  /// The stable device identifier, or <see langword="null"/> when unavailable.
  /// </summary>
  public string? DeviceId => Model.DeviceId;

  /// <summary>
  /// The steering wheel, as the adapter or the model reports it.
  /// </summary>
  public WheelType? WheelType => Adapter?.Wheel?.WheelType ?? Model.WheelType;

  /// <summary>
  /// The device's display name: the user-assigned name, the device's own, the
  /// adapter's wheel name, the wheel type's name, or the display name —
  /// whichever is not <see langword="null"/>, in that order.
  /// </summary>
  public string? Name
  {
    get
    {
      // The first non-null wins; empty strings are not skipped, only nulls.
      return Model.UserAssignedName
        ?? Model.Name
        ?? Adapter?.Wheel?.Name
        ?? WheelName(WheelType)
        ?? Model.DisplayName;
    }
  }

  /// <summary>
  /// The firmware version the adapter reports, or <see langword="null"/> when
  /// unavailable.
  /// </summary>
  public string? FirmwareVersion
  {
    get
    {
      var version = Adapter?.FirmwareVersion;

      // An empty version string is reported as null.
      return version is { Length: > 0 } ? version : null;
    }
  }

  /// <summary>
  /// True when the device is connected in application mode.
  /// </summary>
  public bool IsConnected =>
    Model.ConnectionState == DeviceConnectionState.ConnectedAppMode
    && (Adapter?.IsConnected ?? true);

  /// <summary>
  /// The display name of a wheel type — <c>SubGT4</c>, <c>SubGT3</c>,
  /// <c>SubSport</c>, <c>Devastator</c> — or <see langword="null"/> when it
  /// has none.
  /// </summary>
  public static string? WheelName(WheelType? wheelType)
  {
    return wheelType is { } type
      && Values.Constants.WheelVersions.Any(wheel => wheel.WheelType == type)
        ? Values.Constants.WheelVersions
          .First(wheel => wheel.WheelType == type)
          .Name
        : null;
  }

  /// <summary>
  /// The display name of a wheel type, matched by name; an unrecognised name
  /// is returned trimmed.
  /// </summary>
  public static string WheelName(string wheelTypeName)
  {
    return Enum.TryParse<WheelType>(wheelTypeName.Trim(), ignoreCase: true, out var type)
      ? WheelName(type) ?? wheelTypeName.Trim()
      : wheelTypeName.Trim();
  }

  /// <summary>
  /// Where a feature stands on this device right now.
  /// </summary>
  internal ContextualHelpFeatureStatus StatusOf(ContextualHelpFeature feature)
  {
    // Without an adapter nothing can be checked, so every feature is reported available.
    if (Adapter == null)
    {
      return ContextualHelpFeatureStatus.Available;
    }

    // Checks run in order: hardware, then firmware support, then configuration; the first failure
    // decides the status.
    if (!feature.HasHardware(Adapter))
    {
      return ContextualHelpFeatureStatus.NoHardware;
    }

    if (!feature.IsSupported(Adapter))
    {
      return ContextualHelpFeatureStatus.NeedsFirmware;
    }

    // A feature with no configuration check counts as available whenever it is supported.
    return feature.IsConfigured == null || feature.IsConfigured(Adapter)
      ? ContextualHelpFeatureStatus.Available
      : ContextualHelpFeatureStatus.SwitchedOff;
  }

  internal ContextualHelpDeviceSnapshot Snapshot()
  {
    // Names are compared case-insensitively here and in the snapshot lookups.
    var capabilities = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    var firmwareNeeded = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    // The adapter's own capability list, verbatim — a feature it offers that
    // the registry does not know is still true.
    var reported = Adapter?.Capabilities.Select(capability => capability.CapabilityName)
      ?? [];
    foreach (var name in reported)
    {
      capabilities.Add(name);
    }

    // Then the registered features, by verdict. A term the device reported,
    // whose requirement it does not meet, would license a promise it cannot
    // keep, so a registered term leaves the set unless the verdict clears it.
    foreach (var feature in ContextualHelpFeature.All)
    {
      switch (StatusOf(feature))
      {
        case ContextualHelpFeatureStatus.Available:
        // A switched-off feature is still hardware the device has, so its name stays in the set.
        case ContextualHelpFeatureStatus.SwitchedOff:
          capabilities.Add(feature.Name);
          break;

        case ContextualHelpFeatureStatus.NeedsFirmware:
          capabilities.Remove(feature.Name);
          // Version formatted to three components, as major.minor.build.
          firmwareNeeded[feature.Name] = feature.MinimumFirmware?.ToString(3)!;
          break;

        default:
          capabilities.Remove(feature.Name);
          break;
      }
    }

    return new ContextualHelpDeviceSnapshot(
      IsConnected,
      WheelType?.ToString(),
      DeviceId,
      Name,
      capabilities,
      firmwareNeeded);
  }
}

/// <summary>
/// The device state an answer was written against, fixed beside it so a cached
/// answer's banner cannot speak of another device.
/// </summary>
internal sealed class ContextualHelpDeviceSnapshot : IMarkdownDeviceContext
{
  private readonly IReadOnlySet<string> _capabilities;
  private readonly IReadOnlyDictionary<string, string> _firmwareNeeded;

  internal ContextualHelpDeviceSnapshot(
    bool isConnected,
    string? wheelType,
    string? deviceId,
    string? displayName,
    IReadOnlySet<string> capabilities,
    IReadOnlyDictionary<string, string> firmwareNeeded)
  {
    IsConnected = isConnected;
    WheelType = wheelType;
    DeviceId = deviceId;
    DisplayName = displayName;
    _capabilities = capabilities;
    _firmwareNeeded = firmwareNeeded;

    // Sorted capabilities and firmware entries make the key independent of insertion order, so
    // equal device states give equal keys.
    Key = string.Join(
        '|',
        isConnected,
        wheelType,
        deviceId,
        displayName,
        string.Join(',', capabilities.Order(StringComparer.OrdinalIgnoreCase)),
        string.Join(
          ',',
          firmwareNeeded
            .OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)
            .Select(pair => $"{pair.Key}={pair.Value}")));
  }

  /// <inheritdoc/>
  public bool IsConnected { get; }

  /// <inheritdoc/>
  public string? WheelType { get; }

  /// <inheritdoc/>
  public string? DeviceId { get; }

  /// <inheritdoc/>
  public string? DisplayName { get; }

  internal string Key { get; }

  /// <inheritdoc/>
  public bool HasCapability(string capabilityName)
  {
    // The queried name is trimmed; lookup case is governed by the comparer of the set passed in.
    return _capabilities.Contains(capabilityName.Trim());
  }

  /// <inheritdoc/>
  public bool NeedsFirmwareFor(string capabilityName, out string? minimumFirmware)
  {
    return _firmwareNeeded.TryGetValue(capabilityName.Trim(), out minimumFirmware);
  }
}
