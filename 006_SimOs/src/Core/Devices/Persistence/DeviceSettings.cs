/*
 * Holds one device's settings as they are stored in JSON. Several brightness values use nullable
 * backing fields, so the code can tell a saved value from a default. Getters fill in defaults when
 * nothing was saved, while only the saved button value is written out. An older single
 * "ledBrightnessPercent" value is read but never written. After deserialization it is turned into
 * the telemetry, button and matrix values, and the record is flagged so it can be saved again. New
 * instances come from CreateDefault with only a device id set.
 */
using System.Text.Json.Serialization;
using SimOs.Core.Devices.Capabilities;
using SimOs.Core.Led.Effects;
using SimOs.Models.Data.Commands.Led;
using SimOs.Models.Enums;

namespace SimOs.Core.Devices.Persistence
{
    public record DeviceSettings : System.Text.Json.Serialization.IJsonOnDeserialized
    {
        /// <summary>
        /// Scale applied to a clamped legacy percent during migration. For example, a legacy 50
        /// becomes 50 * 0.30 = 15 for each channel.
        /// </summary>
        private const double SingleChannelMaximumOutput = 0.30d;
        private const double DefaultButtonLedBrightnessPercent = 30d;
        /// <summary>
        /// A null backing field means no value was saved, and the matching getter returns its
        /// default instead.
        /// </summary>
        private double? _buttonLedBrightnessPercent;
        /// <summary>
        /// Filled only by the LedBrightnessPercent init accessor, then consumed and cleared in
        /// OnDeserialized.
        /// </summary>
        private double? _legacyLedBrightnessPercent;
        private double? _matrixLedBrightnessPercent;
        private double? _telemetryLedBrightnessPercent;

        public required Guid DeviceId { get; init; }

        public ClutchMode? ClutchMode { get; set; }
        public Clutch? MasterClutch { get; set; }
        public double? BitePoint { get; set; }
        public byte? EncoderPushButtonActivationMode { get; set; }
        public double? PulseWidth { get; set; }
        public LedBrightness? LedBrightness { get; set; }
        [JsonPropertyName("ledBrightnessPercent")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public double? LedBrightnessPercent
        {
            // The getter always returns null, and WhenWritingNull omits null on write, so this
            // legacy key is never written back. The init accessor still lets the deserializer read
            // it.
            get => null;
            init => _legacyLedBrightnessPercent = value;
        }

        [JsonPropertyName("telemetryLedBrightnessPercent")]
        public double TelemetryLedBrightnessPercent
        {
            // Falls back to 80 when nothing was saved. With no ignore condition, the fallback 80
            // is serialized as if it were saved.
            get => _telemetryLedBrightnessPercent ?? 80d;
            set => _telemetryLedBrightnessPercent = value;
        }

        /// <summary>
        /// Excluded from JSON so its default of 30 is not persisted.
        /// SavedButtonLedBrightnessPercent serializes the same backing field instead.
        /// </summary>
        [JsonIgnore]
        public double ButtonLedBrightnessPercent
        {
            get => _buttonLedBrightnessPercent ?? DefaultButtonLedBrightnessPercent;
            set => _buttonLedBrightnessPercent = value;
        }

        [JsonPropertyName("buttonLedBrightnessPercent")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public double? SavedButtonLedBrightnessPercent
        {
            // Exposes the raw field, so an unsaved value stays null and is left out on write.
            // Assigning null makes ButtonLedBrightnessPercent fall back to its default again.
            get => _buttonLedBrightnessPercent;
            set => _buttonLedBrightnessPercent = value;
        }

        public double GetButtonLedBrightnessPercent(WheelType? wheelType)
        {
            // A saved value wins for any wheel. When nothing is saved, Artemis gets 100 and every
            // other wheel type, including null, gets 30.
            return _buttonLedBrightnessPercent ??
                   (wheelType == WheelType.Artemis ? 100d : DefaultButtonLedBrightnessPercent);
        }

        [JsonPropertyName("matrixLedBrightnessPercent")]
        public double MatrixLedBrightnessPercent
        {
            // Uses the same default of 30 as the button brightness, and its fallback value is
            // serialized.
            get => _matrixLedBrightnessPercent ?? DefaultButtonLedBrightnessPercent;
            set => _matrixLedBrightnessPercent = value;
        }

        [JsonIgnore]
        internal bool RequiresBrightnessSettingsRewrite { get; private set; }

        [JsonPropertyName("ledSourceMode")]
        public LedSourceMode LedSourceMode { get; set; }

        [JsonPropertyName("launchGuardEnabled")]
        public bool LaunchGuardEnabled { get; set; }

        /// <summary>
        /// 35 applies to new instances and to JSON that lacks this key.
        /// </summary>
        [JsonPropertyName("launchGuardSpeedKmh")]
        public int LaunchGuardSpeedKmh { get; set; } = 35;

        [JsonPropertyName("parkedLedAnimation")]
        public ParkedLedAnimationMode ParkedLedAnimation { get; set; }

        [JsonPropertyName("rawLedCount")]
        public int? RawLedCount { get; set; }

        public Guid? SelectedLedProfileId { get; set; }
        [JsonPropertyName("ledProfileSelectionCleared")]
        public bool LedProfileSelectionCleared { get; set; }
        public string? SelectedDashboardProfile { get; set; }
        public bool? DisplayEnabled { get; set; }
        public DisplayType DeclaredDisplayType { get; set; }
        public byte? DisplayBrightness { get; set; }
        public int? DisplayTargetFps { get; set; }
        public bool? DisplayMjpegEnabled { get; set; }
        public bool? DisplayPartialUpdatesEnabled { get; set; }
        public bool? TouchEnabled { get; set; }
        public string? SelectedDashboardLayoutId { get; set; }
            [JsonPropertyName("selectedDashboardColorwayId")]
            [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
            public string? SelectedDashboardColorwayId { get; set; }
            [JsonPropertyName("idleScreen")]
            [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
            public SimOs.Core.Display.IdleScreens.IdleScreenChoice? IdleScreen { get; set; }
            [JsonPropertyName("customIdleScreenId")]
            [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
            public Guid? CustomIdleScreenId { get; set; }
        public List<SimOs.Core.Display.Profiles.DisplayProfile>? DisplayProfiles { get; set; }
        public Guid? ActiveDisplayProfileId { get; set; }

        [JsonPropertyName("expoParticipationEnabled")]
        public bool ExpoParticipationEnabled { get; set; } = true;

        [JsonPropertyName("ledSidebarWidth")]
        public double LedSidebarWidth { get; set; } = 420d;

        [JsonPropertyName("ledSidebarTabIndex")]
        public int LedSidebarTabIndex { get; set; }

        [JsonPropertyName("ledSidebarCollapsed")]
        public bool LedSidebarCollapsed { get; set; }

        [JsonPropertyName("ledExpressMode")]
        public bool ExpressMode { get; set; } = true;

        [JsonPropertyName("inputTestBasicMode")]
        public bool InputTestBasicMode { get; set; } = true;

        [JsonPropertyName("basicLedPaletteId")]
        public Guid? BasicLedPaletteId { get; set; }

        [JsonPropertyName("basicLedUseSolidColor")]
        public bool BasicLedUseSolidColor { get; set; }

        [JsonIgnore]
        public RgbColor BasicLedSolidColor
        {
            // Built from the three serialized byte properties. The composite itself is not stored,
            // so new settings default to components 0x00, 0xa0, 0xa0.
            get => new(BasicLedSolidColorR, BasicLedSolidColorG, BasicLedSolidColorB);
            set
            {
                // Writes each channel to its own serialized property so the composite and the
                // stored bytes stay in step.
                BasicLedSolidColorR = value.R;
                BasicLedSolidColorG = value.G;
                BasicLedSolidColorB = value.B;
            }
        }

        [JsonPropertyName("basicLedSolidColorR")]
        public byte BasicLedSolidColorR { get; set; }

        [JsonPropertyName("basicLedSolidColorG")]
        public byte BasicLedSolidColorG { get; set; } = 0xa0;

        [JsonPropertyName("basicLedSolidColorB")]
        public byte BasicLedSolidColorB { get; set; } = 0xa0;

        [JsonPropertyName("basicLedSpotterEnabled")]
        public bool BasicLedSpotterEnabled { get; set; } = true;

        [JsonPropertyName("basicLedPitLimiterEnabled")]
        public bool BasicLedPitLimiterEnabled { get; set; } = true;

        [JsonPropertyName("basicLedAbsEnabled")]
        public bool BasicLedAbsEnabled { get; set; } = true;

        [JsonPropertyName("basicLedTractionControlEnabled")]
        public bool BasicLedTractionControlEnabled { get; set; } = true;

        [JsonPropertyName("basicLedLowFuelEnabled")]
        public bool BasicLedLowFuelEnabled { get; set; } = true;

        [JsonPropertyName("basicLedDrsEnabled")]
        public bool BasicLedDrsEnabled { get; set; } = true;

        [JsonPropertyName("basicLedFlagsEnabled")]
        public bool BasicLedFlagsEnabled { get; set; } = true;

        [JsonPropertyName("ledQuickPaletteColors")]
        public List<RgbColor>? QuickPaletteColors { get; set; }

        [JsonPropertyName("ledSidebarLastSolidColor")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public RgbColor? LedSidebarLastSolidColor { get; set; }

        [JsonPropertyName("ledSidebarLastGradient")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public GradientEffect? LedSidebarLastGradient { get; set; }

        /// <summary>
        /// Starts as an empty list. A JSON null replaces it with null, so readers must handle both
        /// empty and null.
        /// </summary>
        [JsonPropertyName("ultraLinkModeNames")]
        public List<List<string>>? UltraLinkModeNames { get; set; } = new();

        [JsonPropertyName("ultraLinkModeValueLinks")]
        public List<List<string>>? UltraLinkModeValueLinks { get; set; } = new();

        [JsonPropertyName("ultraLinkModeNamesShared")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public bool UltraLinkModeNamesShared { get; set; }

        /// <summary>
        /// Starts empty, like the mode lists, and can likewise become null from JSON.
        /// </summary>
        [JsonPropertyName("desktopInputLabels")]
        public Dictionary<int, string>? DesktopInputLabels { get; set; } = new();

        [JsonPropertyName("ultraLinkLighting")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public UltraLinkLightingSettings? UltraLinkLighting { get; set; }

        [JsonPropertyName("ultraLinkInvertedMask")]
        public byte? UltraLinkInvertedMask { get; set; }

        [JsonPropertyName("ultraLinkInversionMigrationApplied")]
        public bool? UltraLinkInversionMigrationApplied { get; set; }

        [JsonPropertyName("ultraLinkSlotsInLabelOrder")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public bool UltraLinkSlotsInLabelOrder { get; set; }

        /// <summary>
        /// Only DeviceId is set here, so every other member takes its initializer value or its type
        /// default.
        /// </summary>
        public static DeviceSettings CreateDefault(Guid deviceId) => new()
        {
            DeviceId = deviceId
        };

        /// <summary>
        /// A shared, read-only palette. It is not assigned to QuickPaletteColors here, and that
        /// property stays null until something sets it.
        /// </summary>
        public static IReadOnlyList<RgbColor> DefaultQuickPaletteColors { get; } = new[]
        {
            new RgbColor(0xff, 0xff, 0xff),
            new RgbColor(0xff, 0x00, 0x00),
            new RgbColor(0xff, 0x80, 0x00),
            new RgbColor(0xff, 0xff, 0x00),
            new RgbColor(0x00, 0xff, 0x00),
            new RgbColor(0x00, 0xff, 0xff),
            new RgbColor(0x00, 0x00, 0xff),
            new RgbColor(0xff, 0x00, 0xff)
        };

        void System.Text.Json.Serialization.IJsonOnDeserialized.OnDeserialized()
        {
            // System.Text.Json calls this after all properties are populated. The method returns
            // at once when the JSON had no legacy key.
            if (_legacyLedBrightnessPercent is not { } legacyPercent)
            {
                return;
            }

            // The value is clamped before scaling. For example, 150 gives 100 * 0.30 = 30, and -5
            // gives 0.
            var legacyOutput = Math.Clamp(legacyPercent, 0d, 100d) * SingleChannelMaximumOutput;
            // ??= keeps any per-channel value that the same JSON already supplied, so only missing
            // channels take the migrated value.
            _telemetryLedBrightnessPercent ??= legacyOutput;
            _buttonLedBrightnessPercent ??= legacyOutput;
            _matrixLedBrightnessPercent ??= legacyOutput;
            // Clearing the legacy field and raising the flag lets a caller save the record in the
            // per-channel format, and the legacy key will not be written again.
            _legacyLedBrightnessPercent = null;
            RequiresBrightnessSettingsRewrite = true;
        }
    }
}
