/*
 * Declares ExitReason, the ways the application can end, from user and tray closes through
 * restarts and updates to host shutdown, unhandled exceptions and startup failure.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;
using SimOs.Core.Diagnostics.Devices;
using SimOs.Core.Diagnostics.Models;
using SimOs.Core.Devices.Inventory;
using SimOs.Core.Devices.Persistence;
using SimOs.Core.Display.Profiles;
using SimOs.Services;

namespace SimOs.Core.Diagnostics;

/// <summary>Lifecycle category for general application support diagnostics.</summary>
public enum ExitReason
{
    UserWindowClose,
    TrayExit,
    WalledGardenClose,
    ExpoWindowClose,
    Restart,
    ElevatedRelaunch,
    AppUpdate,
    SessionEnd,
    HostStopping,
    UnhandledException,
    StartupFailure,
}
