using System.Globalization;

namespace SimOs.Core.Diagnostics;

/// <summary>
/// Parsing and rewriting of the launcher command line. Safe mode is an explicit,
/// user-directed switch that a deliberate restart strips. When
/// <see cref="AfterProcessSwitch"/> is present the new instance waits for that
/// process to exit before starting heavyweight work.
/// </summary>
public static class SafeStartCommandLine
{
    /// <summary>Starts the directory in its deliberately diminished Safe mode.</summary>
    public const string SafeSwitch = "--safe";

    /// <summary>
    /// Restart handoff: a relaunched instance waits for this process id to exit
    /// before starting heavyweight work.
    /// </summary>
    public const string AfterProcessSwitch = "--after-pid";

    public const string OpenSwitch = "--open";

    public static bool IsSafeRequested(IReadOnlyList<string> args)
    {
        ArgumentNullException.ThrowIfNull(args);
        foreach (string arg in args)
        {
            // Matching is case-insensitive, so "--SAFE" also requests Safe mode.
            if (string.Equals(arg, SafeSwitch, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>The predecessor process id named by <see cref="AfterProcessSwitch"/>, if valid.</summary>
    public static bool TryGetAwaitedProcessId(IReadOnlyList<string> args, out int processId)
    {
        ArgumentNullException.ThrowIfNull(args);
        // The loop stops one short of the end because the switch needs a following value; a
        // trailing "--after-pid" is ignored.
        for (int i = 0; i < args.Count - 1; i++)
        {
            // NumberStyles.None rejects signs and whitespace, and the check after it rejects 0, so
            // only a positive id is accepted; the first valid pair wins.
            if (string.Equals(args[i], AfterProcessSwitch, StringComparison.OrdinalIgnoreCase)
                && int.TryParse(args[i + 1], NumberStyles.None, CultureInfo.InvariantCulture, out processId)
                && processId > 0)
            {
                return true;
            }
        }
        processId = 0;
        return false;
    }

    /// <summary>
    /// A command line with the <see cref="AfterProcessSwitch"/> and
    /// <see cref="OpenSwitch"/> switches and their values removed.
    /// </summary>
    public static string[] WithoutRestartHandoff(IReadOnlyList<string> args)
    {
        ArgumentNullException.ThrowIfNull(args);
        return WithoutSwitches(args, AfterProcessSwitch, OpenSwitch);
    }

    /// <summary>
    /// The successor's command line for a deliberate restart: the current
    /// arguments without any earlier handoff and without <see cref="SafeSwitch"/>,
    /// followed by a handoff waiting for <paramref name="processId"/> to exit.
    /// </summary>
    public static IReadOnlyList<string> BuildNormalRestartArguments(IReadOnlyList<string> args, int processId)
    {
        ArgumentNullException.ThrowIfNull(args);
        var result = new List<string>(args.Count + 2);
        // Only the earlier handoff is stripped here; an "--open" switch and its value carry over
        // to the successor.
        foreach (string arg in WithoutSwitches(args, AfterProcessSwitch))
        {
            // Safe is dropped so a deliberate restart comes back in normal mode.
            if (!string.Equals(arg, SafeSwitch, StringComparison.OrdinalIgnoreCase)) result.Add(arg);
        }
        result.Add(AfterProcessSwitch);
        result.Add(processId.ToString(CultureInfo.InvariantCulture));
        return result;
    }

    /// <summary>
    /// The command line a relaunched successor is invoked with: the running
    /// instance's arguments (element 0 dropped) minus the handoff and open
    /// switches, followed by a handoff to this process.
    /// </summary>
    /// <param name="commandLine">The running instance's full invocation, element 0 included.</param>
    /// <param name="processId">This process's id, handed off as the successor's <see cref="AfterProcessSwitch"/> predecessor.</param>
    public static IReadOnlyList<string> BuildCrashRestartArguments(IReadOnlyList<string> commandLine, int processId)
    {
        ArgumentNullException.ThrowIfNull(commandLine);
        var args = new List<string>(commandLine.Count + 1);
        // Element 0 is the executable itself and is not an argument for the successor.
        for (int i = 1; i < commandLine.Count; i++) args.Add(commandLine[i]);
        args = WithoutRestartHandoff(args).ToList();
        args.Add(AfterProcessSwitch);
        args.Add(processId.ToString(CultureInfo.InvariantCulture));
        return args;
    }

    private static string[] WithoutSwitches(IReadOnlyList<string> args, params string[] switches)
    {
        var result = new List<string>(args.Count);
        for (int i = 0; i < args.Count; i++)
        {
            if (Array.Exists(switches, name => string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase)))
            {
                // The value after a switch is skipped too, whatever it holds; a switch in last
                // place just ends the loop.
                i++; // each switch has one value
                continue;
            }
            result.Add(args[i]);
        }
        return result.ToArray();
    }
}
