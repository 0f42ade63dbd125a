namespace SimOs.Core.Devices.Adapters;

/// <summary>
/// What a snapshot demands of the force presenter. Part of the deprecated Launch guard.
/// </summary>
internal enum LaunchGuardAction { None, EngageButtonMode, RestoreClutchMode, DisengageSilently, StandDown }
