namespace SimOs.Core;

using SimOs.Core.DevTools;
using SimOs.Models.Enums;

/// <summary>
/// Decides how the running build labels itself on the titlebar: which prerelease markers - if any -
/// it carries, in display order.
/// </summary>
public static class PreReleaseBuild
{
    /// <summary>
    /// Test seam: spoofs the version and markers that marker resolution reads. Set by
    /// <see cref="Override"/> and cleared when its scope is disposed.
    /// </summary>
    private static volatile OverrideState? overrideState;

    /// <summary>
    /// Held from Override until the scope is disposed, so overrides in parallel tests run one after
    /// another instead of overwriting each other.
    /// </summary>
    private static readonly object OverrideGate = new();

    private sealed record OverrideState(Version? Version, IReadOnlyList<PreReleaseKind>? Markers);

    private sealed class OverrideScope : IDisposable
    {
        public void Dispose()
        {
            // The state is cleared before the gate is released, so the next override never sees
            // the previous test's values.
            overrideState = null;
            // Monitor is thread-affine: Dispose must run on the thread that called Override, or
            // Exit throws SynchronizationLockException.
            Monitor.Exit(OverrideGate);
        }
    }

    /// <summary>
    /// An override version is used only when it is non-null; otherwise the assembly version is
    /// read.
    /// </summary>
    private static Version? ApplicationVersion => overrideState?.Version ?? typeof(PreReleaseBuild).Assembly.GetName().Version;

    private static bool DevToolsCompiled => false;

    /// <summary>Every prerelease marker this build carries; empty for a public release.</summary>
    public static IReadOnlyList<PreReleaseKind> Markers
        => overrideState?.Markers ?? MarkersFor(ApplicationVersion, DevToolCatalog.CurrentScope, DevToolsCompiled);

    /// <summary>The first marker, or None.</summary>
    public static PreReleaseKind Kind => Markers.Count > 0 ? Markers[0] : PreReleaseKind.None;

    /// <summary>The display label for one marker.</summary>
    public static string LabelOf(PreReleaseKind kind) => LabelFor(kind, ApplicationVersion);

    /// <param name="version">The running build's version.</param>
    /// <returns>The titlebar string, e.g. "0.0.8 PARTNER + DEV", or null for a public release.</returns>
    public static string? Describe(string version)
    {
        var markers = Markers;
        return markers.Count > 0 ? $"{version} {string.Join(" + ", markers.Select(LabelOf))}" : null;
    }

    /// <summary>
    /// Test seam: makes the marker logic report <paramref name="version"/> and
    /// <paramref name="markers"/> instead of what this assembly actually carries, until the
    /// returned scope is disposed.
    /// </summary>
    internal static IDisposable Override(Version version, IReadOnlyList<PreReleaseKind> markers)
    {
        // Blocks while another override is active. The lock is released only by disposing the
        // returned scope.
        Monitor.Enter(OverrideGate);
        overrideState = new OverrideState(version, markers);
        return new OverrideScope();
    }

    /// <summary>The full marker set for a version and tool scope - the core of <see cref="Markers"/>.</summary>
    internal static IReadOnlyList<PreReleaseKind> MarkersFor(Version? version, DevToolsScope scope, bool devToolsCompiled)
    {
        var markers = new List<PreReleaseKind>();
        // The order added here is the display order: Partner, then Dev, then the release stage.
        if (scope == DevToolsScope.Partner)
        {
            markers.Add(PreReleaseKind.Partner);
        }

        var releaseType = ApplicationCore.ReleaseTypeOf(version);
        // Dev is added for a Dev release or for a full-scope build with dev tools compiled in,
        // at most once.
        if (releaseType == ReleaseType.Dev || (devToolsCompiled && scope == DevToolsScope.Full))
        {
            markers.Add(PreReleaseKind.Dev);
        }

        var stage = releaseType switch
        {
            ReleaseType.Alpha => PreReleaseKind.Alpha,
            ReleaseType.Beta => PreReleaseKind.Beta,
            ReleaseType.ReleaseCandidate => PreReleaseKind.ReleaseCandidate,
            _ => PreReleaseKind.None,
        };
        if (stage != PreReleaseKind.None)
        {
            markers.Add(stage);
        }

        return markers;
    }

    internal static string LabelFor(PreReleaseKind kind, Version? version)
    {
        var buildNumber = ApplicationCore.SplitRevision((version ?? new Version(0, 0, 0, 0)).Revision).BuildNumber;
        var isDev = ApplicationCore.ReleaseTypeOf(version) == ReleaseType.Dev;

        return kind switch
        {
            PreReleaseKind.Dev => isDev ? $"DEV {buildNumber}" : "DEV",
            PreReleaseKind.None => string.Empty,
            _ when kind == PreReleaseKind.Partner => "PARTNER",
            _ => ApplicationCore.FormatBuildType((int)ApplicationCore.ReleaseTypeOf(version), buildNumber, true).ToUpperInvariant(),
        };
    }
}
