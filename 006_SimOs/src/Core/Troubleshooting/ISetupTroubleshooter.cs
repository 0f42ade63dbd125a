/*
 * Declares the troubleshooter: it lists eligible wheels, reports when busy, runs checks for one
 * adapter toward a target LED owner with optional progress, and applies fixes for selected
 * findings.
 */
namespace SimOs.Core.Troubleshooting;

public enum LedOwner
{
    SimOs,
    SimHub
}

public interface ISetupTroubleshooter
{
    IReadOnlyList<ISetupWheel> GetEligibleWheels();
    bool IsBusy { get; }
    Task<IReadOnlyList<SetupFinding>> RunAsync(Guid adapterId, LedOwner target, IProgress<SetupFinding>? progress, CancellationToken cancellationToken);
    Task<IReadOnlyList<SetupFinding>> FixAsync(Guid adapterId, LedOwner target, IReadOnlyList<SetupFinding> selected, CancellationToken cancellationToken);
}
