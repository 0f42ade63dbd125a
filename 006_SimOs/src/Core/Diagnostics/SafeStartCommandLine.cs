using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SimOs.Core.Diagnostics;

/// <summary>
/// Parses the startup switches this feature defines and rewrites argument lists for crash and user relaunches.
/// </summary>
public static class SafeStartCommandLine
{
    /// <summary>
    /// Starts the simulator in safe mode.
    /// </summary>
    public const string SafeSwitch = "--safe";

    /// <summary>
    /// Makes a launch wait until the named process has exited.
    /// </summary>
    public const string AfterProcessSwitch = "--after-pid";

    /// <summary>
    /// The switch a launch uses to ask for a surface to open.
    /// </summary>
    public const string OpenSwitch = "--open";

    public static bool IsSafeRequested(IReadOnlyList<string> args)
    {
        ArgumentNullException.ThrowIfNull(args);
        foreach (string arg in args)
        {
            // Matches anywhere in the list and ignores case, so "--SAFE" also counts.
            if (string.Equals(arg, SafeSwitch, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The process this launch is waiting on before it will start, when it was given a valid id.
    /// </summary>
    public static bool TryGetAwaitedProcessId(IReadOnlyList<string> args, out int processId)
    {
        ArgumentNullException.ThrowIfNull(args);
        // Stops one short of the end so the switch always has a value after it; a trailing
        // "--after-pid" is ignored. The first valid pair wins. A bad value does not stop the scan.
        for (int index = 0; index < args.Count - 1; index++)
        {
            // NumberStyles.None allows digits only, so "-5", "+5" and " 12" are rejected. Zero
            // fails the positive check.
            if (string.Equals(args[index], AfterProcessSwitch, StringComparison.OrdinalIgnoreCase)
                && int.TryParse(args[index + 1], NumberStyles.None, CultureInfo.InvariantCulture, out processId)
                && processId > 0)
            {
                return true;
            }
        }

        processId = 0;
        return false;
    }

    /// <summary>
    /// The arguments with the handoff switches and their values removed.
    /// </summary>
    public static string[] WithoutRestartHandoff(IReadOnlyList<string> args)
    {
        ArgumentNullException.ThrowIfNull(args);
        return WithoutSwitches(args, AfterProcessSwitch, OpenSwitch);
    }

    /// <summary>
    /// The arguments for a normal relaunch: the current ones minus a stale ordering switch, minus <c>--safe</c>, then the new handoff.
    /// </summary>
    /// <remarks>
    /// Safe mode stays one relaunch deep: a user restart returns to a normal start.
    /// </remarks>
    public static IReadOnlyList<string> BuildNormalRestartArguments(IReadOnlyList<string> args, int processId)
    {
        ArgumentNullException.ThrowIfNull(args);
        List<string> rebuilt = new(args.Count + 2);
        // Only the stale ordering switch is stripped here. "--open" and its value survive, so a
        // requested surface is reopened after a normal restart.
        foreach (string arg in WithoutSwitches(args, AfterProcessSwitch))
        {
            if (!string.Equals(arg, SafeSwitch, StringComparison.OrdinalIgnoreCase))
            {
                rebuilt.Add(arg);
            }
        }

        rebuilt.Add(AfterProcessSwitch);
        rebuilt.Add(processId.ToString(CultureInfo.InvariantCulture));
        return rebuilt;
    }

    /// <summary>
    /// Arguments for a crash relaunch: the current command line minus the executable path and with the handoff switches
    /// removed, then the new handoff.
    /// </summary>
    public static IReadOnlyList<string> BuildCrashRestartArguments(IReadOnlyList<string> commandLine, int processId)
    {
        ArgumentNullException.ThrowIfNull(commandLine);
        List<string> rebuilt = new(commandLine.Count + 1);
        // Starts at 1 to drop the executable path. A command line holding only that path yields
        // just the new handoff.
        for (int index = 1; index < commandLine.Count; index++)
        {
            rebuilt.Add(commandLine[index]);
        }

        rebuilt = WithoutRestartHandoff(rebuilt).ToList();
        rebuilt.Add(AfterProcessSwitch);
        rebuilt.Add(processId.ToString(CultureInfo.InvariantCulture));
        return rebuilt;
    }

    private static string[] WithoutSwitches(IReadOnlyList<string> args, params string[] switches)
    {
        List<string> rebuilt = new(args.Count);
        for (int index = 0; index < args.Count; index++)
        {
            if (Array.Exists(switches, name => string.Equals(args[index], name, StringComparison.OrdinalIgnoreCase)))
            {
                // Also skips the item after the switch, whatever it is. For example, ["a",
                // "--after-pid", "42", "b"] becomes ["a", "b"]. A switch in last place just drops
                // itself.
                index++;
                continue;
            }

            rebuilt.Add(args[index]);
        }

        return rebuilt.ToArray();
    }
}
