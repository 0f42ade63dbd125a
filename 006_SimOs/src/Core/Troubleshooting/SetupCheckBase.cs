/*
 * Supplies the common shape of a setup check: an Id, a display Name, a DependsOn list that
 * defaults to empty, an AppliesTo filter that defaults to true, and RunAsync. Derived checks build
 * their results through the protected helpers. Each helper stamps the check's own Id and the
 * matching CheckStatus onto a new SetupFinding. The static mappings turn an LedOwner into its app
 * name or its forced LED source mode.
 */
using SimOs.Core.Installer;
using SimOs.Models.Enums;

namespace SimOs.Core.Troubleshooting;

/// <summary>
/// Shared immutable finding construction and app-name/source-mode mapping.
/// </summary>
public abstract class SetupCheckBase : ISetupCheck
{
    public abstract SetupCheckId Id { get; }
    public abstract string Name { get; }
    public virtual System.Collections.Generic.IReadOnlyList<SetupCheckId> DependsOn { get; } = System.Array.Empty<SetupCheckId>();

    public abstract System.Threading.Tasks.Task<SetupFinding> RunAsync(SetupCheckContext context,
        System.Threading.CancellationToken cancellationToken);

    /// <summary>Whether this check measures or concerns the given target at all.</summary>
    public virtual bool AppliesTo(SetupCheckContext context) => true;

    internal static string AppName(LedOwner owner) => owner == LedOwner.SimHub
        ? Resources.Strings.TroubleshooterStrings.App_SimHub
        : Resources.Strings.TroubleshooterStrings.App_SimOs;

    /// <summary>
    /// Any owner other than SimHub maps to ForceSimOs. Callers compare a mode read back from the
    /// device against this value to tell which app forced the source.
    /// </summary>
    internal static SimOs.Models.Enums.LedSourceMode ForceModeFor(LedOwner owner) => owner == LedOwner.SimHub
        ? SimOs.Models.Enums.LedSourceMode.ForceSimHub
        : SimOs.Models.Enums.LedSourceMode.ForceSimOs;

    protected SetupFinding Pass(string title, string? detail = null)
        => new(Id, CheckStatus.Pass, title, detail);

    /// <summary>
    /// Warn takes a fix as a non-nullable argument while Fail accepts null, and CantCheck and Pass
    /// carry no fix at all.
    /// </summary>
    protected SetupFinding Warn(string title, SetupFix fix, string? detail = null)
        => new(Id, CheckStatus.Warn, title, detail, fix);

    protected SetupFinding Fail(string title, SetupFix? fix, string? detail = null)
        => new(Id, CheckStatus.Fail, title, detail, fix);

    protected SetupFinding CantCheck(string title, string detail)
        => new(Id, CheckStatus.CantCheck, title, detail);

    /// <summary>This component is not relevant in the current state — not applicable,
    /// not ignored.</summary>
    protected internal SetupFinding Skipped(string? detail = null)
        => new(Id, CheckStatus.Skipped, Name, detail ?? Resources.Strings.TroubleshooterStrings.Skipped_Detail);
}
