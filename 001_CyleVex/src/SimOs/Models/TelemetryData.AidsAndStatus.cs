/*
 * Holds pit, driver-aid, energy, session, engine and warning values on the shared telemetry object
 * for views to bind to. Each private field marked ObservableProperty gets a generated public
 * property (for example, _inPitBox becomes InPitBox), whose setter raises change notifications.
 * Nothing here computes or checks values; the code that sets them decides their range and meaning.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace SimOs.Models;

public sealed partial class TelemetryData : ObservableObject
{
    /// <summary>
    /// Assigning the value it already holds raises no notification, because the generated setter
    /// compares old and new values first.
    /// </summary>
    [ObservableProperty]
    private bool _inPitBox;

    [ObservableProperty]
    private int _pitStopCount;

    [ObservableProperty]
    private bool _pitWindowOpen;

    [ObservableProperty]
    private bool _pitStopRequired;

    [ObservableProperty]
    private bool _absActive;

    [ObservableProperty]
    private bool _tractionControlActive;

    [ObservableProperty]
    private bool _absEnabled;

    [ObservableProperty]
    private bool _tractionControlEnabled;

    [ObservableProperty]
    private int _tractionControlLevel;

    [ObservableProperty]
    private int _tractionControlLevel2;

    [ObservableProperty]
    private int _tractionControlLevel3;

    [ObservableProperty]
    private int _absLevel;

    [ObservableProperty]
    private bool _drsAvailable;

    [ObservableProperty]
    private bool _drsActive;

    [ObservableProperty]
    private bool _escActive;

    [ObservableProperty]
    private bool _launchControlActive;

    [ObservableProperty]
    private bool _autoShifterEngaged;

    [ObservableProperty]
    private int _ersDeployMode;

    /// <summary>
    /// Floats are compared exactly, so even a change in the last digit raises a notification.
    /// </summary>
    [ObservableProperty]
    private float _ersBatteryPercent;

    [ObservableProperty]
    private int _energyDeployState;

    [ObservableProperty]
    private float _energyLapsRemaining;

    [ObservableProperty]
    private float _energyPerLapPercent;

    [ObservableProperty]
    private float _virtualEnergyLevel;

    [ObservableProperty]
    private float _virtualEnergyLapsRemaining;

    [ObservableProperty]
    private float _virtualEnergyPerLapPercent;

    [ObservableProperty]
    private int _engineMap;

    [ObservableProperty]
    private int _incidentCount;

    [ObservableProperty]
    private int _incidentLimit;

    [ObservableProperty]
    private int _penalties;

    /// <summary>
    /// Nothing here ties this integer to the two spotter flags below; each is set and notified on
    /// its own.
    /// </summary>
    [ObservableProperty]
    private int _carLeftRight;

    [ObservableProperty]
    private bool _spotterCarLeft;

    [ObservableProperty]
    private bool _spotterCarRight;

    [ObservableProperty]
    private int _sessionState;

    [ObservableProperty]
    private int _sessionLapsRemaining;

    [ObservableProperty]
    private bool _isOnTrack;

    [ObservableProperty]
    private bool _isInGarage;

    [ObservableProperty]
    private float _manifoldPressure;

    [ObservableProperty]
    private float _waterTemp;

    [ObservableProperty]
    private float _oilTemp;

    [ObservableProperty]
    private float _oilPressure;

    [ObservableProperty]
    private float _voltage;

    [ObservableProperty]
    private bool _engineWarning;

    [ObservableProperty]
    private bool _lowFuelWarning;

    [ObservableProperty]
    private bool _headlightsOn;

    /// <summary>
    /// Renaming a field renames its generated property, which breaks any binding that refers to the
    /// old name as a string.
    /// </summary>
    [ObservableProperty]
    private bool _ignitionOn;
}
