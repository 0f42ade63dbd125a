using System.Collections.Generic;

namespace SimOs.Core.GameTelemetry.Detection;

/// <summary>
/// Checks which supported sims are currently running so the
/// UI can show or hide the game-specific settings panel.
///
/// Usage:
/// <list type="bullet">
///   <item><description><c>IsRunning(gameKey)</c> — poll for a single sim.</description></item>
///   <item><description><c>FindFirstRunning(gameKeys)</c> — returns the first live key from the list.</description></item>
/// </list>
/// </summary>
public interface IGameProcessDetector
{
    /// <summary>Returns true if the exe for <paramref name="gameKey"/> has a live OS process.</summary>
    bool IsRunning(string gameKey);

    /// <summary>Returns the first <c>gameKey</c> in <paramref name="gameKeys"/> that has a running process, or <c>null</c>.</summary>
    string? FindFirstRunning(IReadOnlyList<string> gameKeys);
}
