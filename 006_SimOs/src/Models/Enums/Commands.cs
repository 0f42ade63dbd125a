namespace SimOs.Models.Enums;

/// <summary>
/// Command byte values sent to the wheel; each value must stay unique within the report it travels
/// in, so check for clashes before adding one.
/// </summary>
internal static class Commands
{
    // Debug command
    public const byte DebugLog = 0x60;  // Debug logging command
    
    // Bootloader commands
    public const byte SetEnterBootloader = 0X70;     // CMD_SET_ENTER_BOOTLOADER
    
    // Device settings commands
    public const byte GetBodySerial = 0X72;          // CMD_GET_BODY_SERIAL
    public const byte SetBodySerial = 0X73;          // CMD_SET_BODY_SERIAL
    
    // System commands
    public const byte Reboot = 0x74;                 // CMD_REBOOT
    
    // Firmware and device info commands
    public const byte GetWheelVersion = 0x80;        // CMD_GET_WHEEL_VERSION
    public const byte GetFirmwareVersion = 0x81;     // CMD_GET_FW_VERSION

    // Clutch bite point and mode commands
    public const byte GetClutchBitePoint = 0x82;     // CMD_GET_CLUTCH_BITE_POINT
    public const byte SetClutchBitePoint = 0x83;     // CMD_SET_CLUTCH_BITE_POINT
    public const byte SetClutchMode = 0x84;          // CMD_SET_CLUTCH_MODE
    public const byte GetClutchMode = 0x85;          // CMD_GET_CLUTCH_MODE
    
    // Clutch deadzone commands
    public const byte SetClutch0Deadzone = 0x86;     // CMD_SET_CLUTCH0_DEADZONE
    public const byte GetClutch0Deadzone = 0x87;     // CMD_GET_CLUTCH0_DEADZONE
    public const byte SetClutch1Deadzone = 0x88;     // CMD_SET_CLUTCH1_DEADZONE
    public const byte GetClutch1Deadzone = 0x89;     // CMD_GET_CLUTCH1_DEADZONE
    
    // Runtime clutch commands
    public const byte SetClutchBitePointRuntime = 0x8A; // CMD_SET_CLUTCH_BITE_POINT_RUNTIME
    public const byte SetClutchModeRuntime = 0x8B;      // CMD_SET_CLUTCH_MODE_RUNTIME
    
    // Master Clutch commands
    public const byte GetMasterClutch = 0x8C;        // CMD_GET_MASTER_CLUTCH
    public const byte SetMasterClutch = 0x8D;        // CMD_SET_MASTER_CLUTCH
    
    // Additional clutch commands
    public const byte GetAllClutchDeadzones = 0x8f;  // CMD_GET_ALL_CLUTCH_DEADZONES
    
    // Encoder commands
    public const byte GetEncoderMode = 0x90;         // CMD_GET_ENCODER_MODE
    public const byte SetEncoderMode = 0x91;         // CMD_SET_ENCODER_MODE
    public const byte GetEncoderPulseWidth = 0x92;   // CMD_GET_ENCODER_PULSE_WIDTH
    public const byte SetEncoderPulseWidth = 0x93;   // CMD_SET_ENCODER_PULSE_WIDTH
    /// <summary>
    /// Numbered 0x9E although it is grouped with the encoder commands; the values in this class are
    /// not kept in block order.
    /// </summary>
    public const byte GetWheelSettingsSnapshot = 0x9E; // CMD_GET_WHEEL_SETTINGS_SNAPSHOT
    
    // UltraLink commands
    public const byte GetUltralinkStatus = 0x94;     // CMD_GET_ULTRALINK_STATUS
    public const byte SetUltralinkModes = 0x95;      // CMD_SET_ULTRALINK_MODES
    public const byte GetUltralinkConfig = 0x96;     // CMD_GET_ULTRALINK_CONFIG
    public const byte SetUltralinkConfig = 0x97;     // CMD_SET_ULTRALINK_CONFIG

    // Health diagnostics commands
    public const byte GetIoHealth = 0x98;            // CMD_GET_IO_HEALTH - I/O health diagnostics
    public const byte GetButtonDebug = 0x99;         // CMD_GET_BUTTON_DEBUG - button buffer debug info

    // Test/diagnostic commands
    public const byte UltraLinkCapture = 0x9F;  // CMD_ULTRALINK_CAPTURE - UltraLink test/diagnostic

    // Button mode commands
    public const byte GetButtonModes = 0x9A;         // CMD_GET_BUTTON_MODES - read button behavior modes
    public const byte SetButtonModes = 0x9B;         // CMD_SET_BUTTON_MODES - write button behavior modes

    // UltraLink numbering commands
    public const byte GetUltraLinkNumbering = 0x9C;  // CMD_GET_ULTRALINK_NUMBERING
    public const byte SetUltraLinkNumbering = 0x9D;  // CMD_SET_ULTRALINK_NUMBERING

    // CMD_SET_ULTRALINK_CURRENT_MODE
    public const byte SetUltralinkCurrentMode = 0xC2;

    // Diagnostic query commands
    public const byte GetDiagnosticBuild = 0xD0;     // CMD_GET_DIAGNOSTIC_BUILD
    /// <summary>
    /// The diagnostic queries run from 0xD0 to 0xD7 but are declared out of order; 0xD6 and 0xD7
    /// come before 0xD1.
    /// </summary>
    public const byte GetDiagnosticWatchdog = 0xD6;  // CMD_GET_DIAGNOSTIC_WATCHDOG
    public const byte GetDiagnosticCrash = 0xD7;     // CMD_GET_DIAGNOSTIC_CRASH
    public const byte GetDiagnosticTiming = 0xD1;    // CMD_GET_DIAGNOSTIC_TIMING

    public const byte GetDiagnosticI2c = 0xD2;       // CMD_GET_DIAGNOSTIC_I2C
    public const byte GetDiagnosticUsb = 0xD3;       // CMD_GET_DIAGNOSTIC_USB
    public const byte GetDiagnosticLed = 0xD4;       // CMD_GET_DIAGNOSTIC_LED
    public const byte GetDiagnosticStack = 0xD5;     // CMD_GET_DIAGNOSTIC_STACK

    public const byte SetHealthReportInterval = 0xD8;   // CMD_SET_HEALTH_REPORT_INTERVAL
    public const byte HealthReportFrame = 0xD9;         // CMD_HEALTH_REPORT_FRAME

    public const byte SetInputCaptureInterval = 0xDA;   // CMD_SET_INPUT_CAPTURE_INTERVAL
    public const byte RawInputFrame = 0xDB;             // CMD_RAW_INPUT_FRAME

    public const byte ReadEeprom = 0xE1;             // CMD_READ_EEPROM

    // Input transaction commands
    public const byte GetProtocolCaps = 0xA3;        // CMD_GET_PROTOCOL_CAPS
    /// <summary>
    /// The input transaction commands cover 0xA2 to 0xA5; SetCurrentProfile is 0xA2 even though it
    /// is declared last.
    /// </summary>
    public const byte Transaction = 0xA4;            // CMD_TRANSACTION
    public const byte GetDesktopInputs = 0xA5;       // CMD_GET_DESKTOP_INPUTS
    public const byte SetCurrentProfile = 0xA2;      // CMD_SET_CURRENT_PROFILE

    // Desktop commands
    public const byte SetDesktopConfig = 0xA6;       // CMD_SET_DESKTOP_CONFIG
    public const byte GetPowerEstimate = 0xA7;       // CMD_GET_POWER_ESTIMATE

    // Power calibration and test-pattern commands
    public const byte GetPowerCalibration = 0xA8;    // CMD_GET_POWER_CALIBRATION
    public const byte SetPowerCalibration = 0xA9;    // CMD_SET_POWER_CALIBRATION
    public const byte SetPowerTestPattern = 0xAA;    // CMD_SET_POWER_TEST_PATTERN
    public const byte GetPowerLimit = 0xAB;          // CMD_GET_POWER_LIMIT
    public const byte SetPowerLimit = 0xAC;          // CMD_SET_POWER_LIMIT

    // Smart controls commands
    public const byte GetSmartControls = 0xAE;       // CMD_GET_SMART_CONTROLS
    public const byte SetSmartControls = 0xAF;       // CMD_SET_SMART_CONTROLS

    // LED commands
    public const byte GetLedBrightness = 0xB0;       // CMD_GET_LED_BRIGHTNESS
    public const byte SetLedBrightness = 0xB1;       // CMD_SET_LED_BRIGHTNESS
    public const byte GetLedAnimationColor = 0xB2;   // CMD_GET_LED_ANIMATION_COLOR
    public const byte SetLedAnimationColor = 0xB3;   // CMD_SET_LED_ANIMATION_COLOR
    public const byte PlayLedAnimation = 0xB4;       // CMD_PLAY_LED_ANIMATION
    public const byte GetLedAnimationEnabled = 0xB5; // CMD_GET_LED_ANIMATION_ENABLED
    public const byte SetLedAnimationEnabled = 0xB6; // CMD_SET_LED_ANIMATION_ENABLED
    public const byte GetLedSourceMode = 0xB7;       // CMD_GET_LED_SOURCE_MODE
    public const byte SetLedSourceMode = 0xB8;       // CMD_SET_LED_SOURCE_MODE
    public const byte GetLedActiveSource = 0xB9;     // CMD_GET_LED_ACTIVE_SOURCE

    // Firmware idle animation and color settings
    public const byte GetFirmwareIdleConfiguration = 0xBD;
    public const byte SetFirmwareIdleConfiguration = 0xBE;
    public const byte PreviewFirmwareIdleConfiguration = 0xBF;

    // Settings container
    public const byte GetSettings = 0xC0;            // CMD_GET_SETTINGS
    public const byte SetSettings = 0xC1;            // CMD_SET_SETTINGS

    /// <summary>
    /// SetWheelType is the only command at 0xF0 or above.
    /// </summary>
    public const byte SetWheelType = 0xF0;           // CMD_SET_WHEEL_TYPE
}
