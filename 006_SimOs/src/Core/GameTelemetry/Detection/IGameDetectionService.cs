using System.Collections.Generic;
using System.Threading.Tasks;

namespace SimOs.Core.GameTelemetry.Detection;

/// <summary>
/// Probes the known install locations for every supported sim
/// and surfaces the results to sims and the UI.
///
/// Usage:
/// <list type="number">
///   <item><description><c>await DetectAllAsync()</c> — run at startup or on Settings open.</description></item>
///   <item><description>Bind to <see cref="GameDetected"/> to react to any rescans.</description></item>
///   <item><description>Call <see cref="SetManualPath"/> when the user browses to a custom path.</description></item>
/// </list>
/// </summary>
public interface IGameDetectionService
{
    /// <summary>Raised after each individual game finishes probing.</summary>
    event Action<GameInstallInfo>? GameDetected;

    /// <summary>
    /// All install roots known from the most recent probe.
    /// Empty until <see cref="DetectAllAsync"/> has been awaited at least once.
    /// </summary>
    IReadOnlyList<GameInstallInfo> CachedResults { get; }

    /// <summary>Probes every supported game.</summary>
    Task<IReadOnlyList<GameInstallInfo>> DetectAllAsync();

    /// <summary>Probes a single game by its <c>gameKey</c>.</summary>
    Task<GameInstallInfo> DetectAsync(string gameKey);

    /// <summary>
    /// Records a user-supplied path for <paramref name="gameKey"/>.
    /// </summary>
    void SetManualPath(string gameKey, string path);
}
