namespace SimOs.Core.Devices.Adapters;

/// <summary>
/// The guard's desired force state handed to the lighting owner; None means no change. Part of the deprecated
/// Launch guard.
/// </summary>
internal enum LaunchGuardForce { None, Hold, Release }
