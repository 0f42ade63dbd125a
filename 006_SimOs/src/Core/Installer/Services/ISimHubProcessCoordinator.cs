/*
 * Declares a coordinator that checks whether SimHub is running, closes, restarts or starts it, and
 * brackets work between BeginRunAsync and EndRunAsync. It also declares a lower-level host whose
 * CloseAll outputs a nullable executable path of the string type Start accepts.
 */
using System.Text.Json;
using SimOs.BrabeTec;
using SimOs.Core.Installer;
using SimOs.Core.Installer.Services;
using SimOs.Models.Enums;
using SimOs.Models;
using SimOs.Core.Led;
using SimOs.Core.Led.Profiles;
using SimOs.Core.Led.Templates;

namespace SimOs.Core.Installer.Services;

public interface ISimHubProcessCoordinator
{
    bool IsSimHubRunning();
    Task<bool> RequestCloseAsync();
    Task<bool> TryRestartAsync();
    Task<bool> TryStartAsync();
    Task BeginRunAsync();
    Task<bool> EndRunAsync();
}

internal interface ISimHubProcessHost
{
    bool IsRunning();
    bool CloseAll(out string? executablePath);
    bool Start(string executablePath);
}
