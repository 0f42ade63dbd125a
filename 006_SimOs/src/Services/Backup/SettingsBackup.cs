using System.Text.Json;
using System.Text.Json.Serialization;
using SimOs.Models;
using SimOs.Values;

namespace SimOs.Services.Backup;

/// <summary>
/// The settings a SimOS user carries from one installation to the next — startup, tray,
/// navigation, telemetry and unit choices — as they are written into the account and read back
/// out of it.
/// </summary>
public sealed record SettingsBackup
{
    /// <summary>The largest JSON body SimOS wraps.</summary>
    public const int MaxJsonBytes = 65_536;

    /// <summary>Written as the <c>schemaVersion</c> field and compared on the way back in.</summary>
    public const int CurrentSchemaVersion = 1;

    /// <summary>
    /// Enums travel as camelCase names and a numeric enum value is refused, so a renumbered
    /// MeasurementUnit cannot silently restore the wrong unit. Reading and writing share these
    /// options, which keeps ToJson and TryParse symmetric.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: false) },
    };

    /// <summary>
    /// The settings wrapped into an account, named as the configuration names them.
    /// </summary>
    public static IReadOnlyList<string> IncludedSettings { get; } =
    [
        "StartMinimized",
        "CloseToTray",
        "AutoNavigateToDevice",
        "TelemetryEnabled",
        "SelectedTelemetryApi",
        "TemperatureUnit",
        "DistanceUnit",
        "VolumeUnit",
        "SpeedUnit",
    ];

    /// <summary>
    /// The settings a backup leaves behind and why.
    /// </summary>
    public static IReadOnlyList<ExcludedSetting> ExcludedSettings { get; } =
    [
        // Paths — stored with the machine they were written on.
        new("LastAccessedFirmwareFile", SettingClass.Path),
        new("LastAccessedLedMapEditorFile", SettingClass.Path),
        new("LastAccessedRegionEditorFile", SettingClass.Path),
        new("GameInstallPaths", SettingClass.Path),

        // Updater sourcing.
        new("FirmwareReleaseChannel", SettingClass.UpdaterSource),
        new("FirmwarePreferReleaseChannel", SettingClass.UpdaterSource),
        new("AppReleaseChannel", SettingClass.UpdaterSource),
        new("AppPreferReleaseChannel", SettingClass.UpdaterSource),

        // PC safety, driver, and diagnostics choices.
        new("IsolateDashboardRendering", SettingClass.SecurityCapability),
        new("EnableDeveloperMode", SettingClass.SecurityCapability),
        new("EnableThirdPartyDriverMitigation", SettingClass.SecurityCapability),
        new("FirmwareGateDevBypass", SettingClass.SecurityCapability),
        new("CrashReportsEnabled", SettingClass.SecurityCapability),

        // This PC's window and first-run state.
        new("IsNavigationRailOpen", SettingClass.PerPcState),
        new("CloseToTrayPrompted", SettingClass.PerPcState),
        new("LedSourceSetupCheckEnabled", SettingClass.PerPcState),
        new("RFactor2PluginPromptEnabled", SettingClass.PerPcState),
        new("LedSourceOnboardingMode", SettingClass.PerPcState),
        new("LedSourceOnboardingAppliedWheels", SettingClass.PerPcState),
        new("NewWheelSetupCompletedWheels", SettingClass.PerPcState),
        new("AutoNavigateToDeviceMigrationCompleted", SettingClass.PerPcState),
        new("ThirdPartyDriverMitigationMigrationCompleted", SettingClass.PerPcState),
        new("TelemetrySourceAutoMigrationCompleted", SettingClass.PerPcState),
        new("DesignerSettings", SettingClass.PerPcState),

        // Derived from the release channel the updater sources.
        new("AppReleaseChannelPreferenceIsVisible", SettingClass.Derived),
        new("FirmwareReleaseChannelPreferenceIsVisible", SettingClass.Derived),
        new("IsAppNotStableReleaseType", SettingClass.Derived),
        new("IsFirmwareNotStableReleaseType", SettingClass.Derived),
    ];

    /// <summary>The schema version the backup was written with.</summary>
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;

    /// <summary>Restores whether SimOS starts minimized.</summary>
    public bool StartMinimized { get; init; }

    /// <summary>Restores whether closing the window keeps SimOS running in the tray.</summary>
    public bool CloseToTray { get; init; }

    /// <summary>Returns an opted-in SimOS to the selected wheel after it has been away from it.</summary>
    public bool AutoNavigateToDevice { get; init; } = true;

    /// <summary>Restores whether telemetry is enabled.</summary>
    public bool TelemetryEnabled { get; init; }

    /// <summary>Restores a chosen game (<c>"F1_25"</c>) or <c>"Auto"</c> detection.</summary>
    public string SelectedTelemetryApi { get; init; } = "Auto";

    /// <summary>Restores the temperature unit to report.</summary>
    public MeasurementUnit TemperatureUnit { get; init; } = MeasurementUnit.Celsius;

    /// <summary>Restores the distance unit to report.</summary>
    public MeasurementUnit DistanceUnit { get; init; } = MeasurementUnit.Kilometres;

    /// <summary>Restores the volume unit to report.</summary>
    public MeasurementUnit VolumeUnit { get; init; } = MeasurementUnit.Litres;

    /// <summary>Restores the speed unit to report.</summary>
    public MeasurementUnit SpeedUnit { get; init; } = MeasurementUnit.KilometresPerHour;

    /// <summary>
    /// Every field of a backup carries a default, so a header that lacks a field still restores
    /// with that field at its default rather than failing to deserialise.
    /// </summary>
    public SettingsBackup()
    {
    }

    /// <summary>
    /// Builds the backup of a running SimOS from its persisted configuration.
    /// </summary>
    public static SettingsBackup FromConfiguration(AppConfiguration configuration)
    {
        // A null configuration throws at once rather than producing a backup of defaults.
        ArgumentNullException.ThrowIfNull(configuration);

        // Each field here must match IncludedSettings and ApplyTo; a setting added to one list but
        // not the others is either never saved or never restored.
        return new SettingsBackup
        {
            StartMinimized = configuration.StartMinimized,
            CloseToTray = configuration.CloseToTray,
            AutoNavigateToDevice = configuration.AutoNavigateToDevice,
            TelemetryEnabled = configuration.TelemetryEnabled,
            SelectedTelemetryApi = configuration.SelectedTelemetryApi,
            TemperatureUnit = configuration.TemperatureUnit,
            DistanceUnit = configuration.DistanceUnit,
            VolumeUnit = configuration.VolumeUnit,
            SpeedUnit = configuration.SpeedUnit,
        };
    }

    /// <summary>
    /// Reads a backup out of an account profile's <c>settings</c> blob.
    /// </summary>
    /// <param name="json">The blob's UTF-8 form.</param>
    /// <param name="backup">The restored settings, or <see langword="null"/> when the document
    /// is not one of this schema.</param>
    /// <returns>True when the document is a <see cref="CurrentSchemaVersion"/> backup naming a
    /// telemetry API this build knows; false for malformed JSON, an unknown schema version, an
    /// unknown enum value, one over <see cref="MaxJsonBytes"/>, an empty document, or a trailing
    /// document.</returns>
    public static bool TryParse(ReadOnlySpan<byte> json, out SettingsBackup? backup)
    {
        // Set first so that every false return leaves backup null.
        backup = null;
        // The size cap is checked before any parsing, so an oversized body is never deserialised.
        // An empty span is rejected here too; the serializer would otherwise throw on it.
        if (json.Length is > MaxJsonBytes or 0)
        {
            return false;
        }

        // Malformed JSON, a trailing second document, and an integer or unknown enum name all
        // surface as JsonException and end as false.
        try
        {
            // A bare JSON null deserialises to a null record, and the next check rejects it.
            SettingsBackup? parsed = JsonSerializer.Deserialize<SettingsBackup>(json, Options);
            // A document with no schemaVersion field takes the property default,
            // CurrentSchemaVersion, so it passes this check. A telemetry API name this build does
            // not list is rejected rather than restored.
            if (parsed is null || parsed.SchemaVersion != CurrentSchemaVersion ||
                !GameTelemetryApis.All.Contains(parsed.SelectedTelemetryApi))
            {
                return false;
            }

            // The parsed record is handed out only after every check has passed.
            backup = parsed;
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Copies every included setting onto the running configuration.
    /// </summary>
    public void ApplyTo(AppConfiguration configuration)
    {
        // A null target throws before any setting is copied, so a configuration is never
        // half-updated by that failure.
        ArgumentNullException.ThrowIfNull(configuration);

        configuration.StartMinimized = StartMinimized;
        configuration.CloseToTray = CloseToTray;
        configuration.AutoNavigateToDevice = AutoNavigateToDevice;
        configuration.TelemetryEnabled = TelemetryEnabled;
        configuration.SelectedTelemetryApi = SelectedTelemetryApi;
        configuration.TemperatureUnit = TemperatureUnit;
        configuration.DistanceUnit = DistanceUnit;
        configuration.VolumeUnit = VolumeUnit;
        configuration.SpeedUnit = SpeedUnit;
    }

    /// <summary>
    /// Writes the backup as the UTF-8 JSON <see cref="TryParse"/> reads back.
    /// </summary>
    public byte[] ToJson() => JsonSerializer.SerializeToUtf8Bytes(this, Options);
}
