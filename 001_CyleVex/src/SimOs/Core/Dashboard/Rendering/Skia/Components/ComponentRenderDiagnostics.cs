using System.Globalization;
using System.Threading;

namespace SimOs.Core.Dashboard.Rendering.Skia.Components;

/// <summary>
/// Reports dashboard render-tree faults through a single installable sink.
///
/// The default sink writes a trace error and never throws. Hosts may install their own sink.
/// </summary>
public static class ComponentRenderDiagnostics
{
    /// <summary>
    /// The default sink is the trace error output.
    /// </summary>
    private static readonly Action<string> DefaultSink = static message =>
        System.Diagnostics.Trace.TraceError(message);

    private static Action<string> sink = DefaultSink;

    /// <summary>
    /// Installs the process fault sink. Pass null to restore the trace default.
    /// Installing a sink forgets the messages already reported.
    /// </summary>
    public static void SetFaultSink(Action<string>? faultSink)
    {
        // The sink swap and the history clear happen under one lock, so no report can interleave
        // between them.
        using (ReportLock.EnterScope())
        {
            sink = faultSink ?? DefaultSink;
            ReportedMessages.Clear();
        }
    }

    internal static void ReportNestingLimitExceeded(string? componentId, int depth, int limit)
    {
        Report($"Component render walk refused component '{componentId ?? "(unnamed)"}' at "
            + $"nesting depth {depth.ToString(CultureInfo.InvariantCulture)}, beyond the limit of "
            + $"{limit.ToString(CultureInfo.InvariantCulture)}. Its children were not rendered.");
    }

    internal static void ReportLedEffectNestingLimitExceeded(
        string? flagName,
        int depth,
        int limit)
    {
        Report("LED effect render refused the flag color map presentation for "
            + $"'{flagName ?? "(none)"}' at nesting depth "
            + $"{depth.ToString(CultureInfo.InvariantCulture)}, beyond the limit of "
            + $"{limit.ToString(CultureInfo.InvariantCulture)}. It was not rendered.");
    }

    internal static void ReportWalkerReentered(string? componentId, int depth)
    {
        Report($"Component render walk re-entered the walker of container '{componentId ?? "(unnamed)"}' at "
            + $"nesting depth {depth.ToString(CultureInfo.InvariantCulture)}. A separate walker rendered "
            + "the nested children.");
    }

    // Distinct messages are reported at most once; the sink is invoked outside the lock.
    // The set is cleared at a fixed capacity rather than growing.
    private const int MaxDistinctReports = 64;
    private static readonly HashSet<string> ReportedMessages = new(StringComparer.Ordinal);
    private static readonly System.Threading.Lock ReportLock = new();

    private static void Report(string message)
    {
        Action<string> reporter;
        using (ReportLock.EnterScope())
        {
            // Deduplication uses the full message text. The same fault at a different depth or
            // with a different id is reported again.
            if (!ReportedMessages.Add(message))
            {
                return;
            }

            // The set is cleared on reaching 64 entries, including the message just added, so
            // earlier messages can be reported again afterward.
            if (ReportedMessages.Count >= MaxDistinctReports)
            {
                ReportedMessages.Clear();
            }

            // The sink is captured under the lock but invoked outside it. A slow or reentrant sink
            // therefore cannot block other reporters, and a sink replaced concurrently may still
            // receive this message.
            reporter = sink;
        }

        reporter(message);
    }
}
