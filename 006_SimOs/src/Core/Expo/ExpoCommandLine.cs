using System;
using System.Collections.Generic;
using System.IO;

namespace SimOs.Core.Expo;

/// <summary>
/// What the command line asked of the Expo Mode, before anything is built.
/// </summary>
public sealed record ExpoStartup
{
    /// <summary>
    /// Gets the request when the command line asked for no Expo Mode at all.
    /// </summary>
    public static readonly ExpoStartup NotRequested = new();

    /// <summary>
    /// Gets a value indicating whether the command line asked for the Expo Mode.
    /// </summary>
    public bool Requested { get; init; }

    /// <summary>
    /// Gets the mode to start under, present only when the folder resolved.
    /// </summary>
    public ExpoModeOptions? Options { get; init; }

    /// <summary>
    /// Gets the problem that stopped the Expo Mode from starting, when it was asked for
    /// and could not start.
    /// </summary>
    public string? Error { get; init; }

    /// <summary>
    /// Gets a notice passed up to the first screen even though the Expo Mode did start,
    /// such as a missing <c>expo.json</c> left to its defaults.
    /// </summary>
    public string? Warning { get; init; }
}

/// <summary>
/// Reads the Expo Mode's command-line switch.
/// </summary>
/// <remarks>
/// Kept apart from <see cref="TaskbarStartup"/> so the grammar can be tested without a
/// main window, a tray icon or a device manager behind it.
/// </remarks>
public static class ExpoCommandLine
{
    /// <summary>
    /// The switch that starts the Expo Mode.
    /// </summary>
    public const string Switch = "--expo";

    /// <summary>
    /// Resolves the command line with no default folder.
    /// </summary>
    public static ExpoStartup Resolve(IReadOnlyList<string> args)
    {
        return Resolve(args, null);
    }

    /// <summary>
    /// Resolves the command line into the mode's startup request.
    /// </summary>
    /// <param name="args">The application's command-line arguments.</param>
    /// <param name="defaultFolder">The folder to use, created when missing, when the command line
    /// has no <c>--expo</c> switch; or null to leave the mode off.</param>
    /// <remarks>
    /// <para>
    /// <c>--expo</c> without a following folder, and a folder that does not exist, end as an
    /// <see cref="ExpoStartup.Error"/> the first screen shows. A folder that exists but holds
    /// no <c>expo.json</c> does not: running on built-in defaults leaves no way to fix the
    /// missing file in place, so it starts and says what it assumed.
    /// </para>
    /// <para>
    /// <paramref name="defaultFolder"/> starts the mode for a launch that cannot pass an
    /// argument; a switch on the command line always wins.
    /// </para>
    /// </remarks>
    public static ExpoStartup Resolve(IReadOnlyList<string> args, string? defaultFolder)
    {
        ArgumentNullException.ThrowIfNull(args);

        // A switch on the command line takes precedence; the default folder is used only when no
        // switch is present.
        if (!TryFindFolder(args, out var folder))
        {
            if (string.IsNullOrWhiteSpace(defaultFolder))
            {
                return ExpoStartup.NotRequested;
            }

            folder = defaultFolder;
            // The default folder is created so the launch can start on built-in settings the first
            // time instead of failing on a missing folder.
            Directory.CreateDirectory(folder);
        }

        // Reached when --expo had no folder after it, or --expo= had nothing after the equals
        // sign.
        if (string.IsNullOrWhiteSpace(folder))
        {
            return new ExpoStartup { Requested = true, Error = "--expo needs the path of a folder." };
        }

        if (!Directory.Exists(folder))
        {
            return new ExpoStartup { Requested = true, Error = $"The Expo folder {folder} does not exist." };
        }

        // A missing expo.json still starts with defaults and a warning; any other read failure
        // stops the mode with an error.
        var read = ExpoConfigReader.Read(folder);
        return read.Status switch
        {
            ExpoConfigReadStatus.Loaded => new ExpoStartup
            {
                Requested = true,
                Options = new ExpoModeOptions { Folder = folder, Config = read.Config },
            },
            ExpoConfigReadStatus.FileMissing => new ExpoStartup
            {
                Requested = true,
                Options = new ExpoModeOptions { Folder = folder, Config = new ExpoConfig() },
                Warning =
                    $"The Expo folder {folder} holds no expo.json; every layout rotates every "
                    + $"{Expo.ExpoConfig.DefaultRotationMinutes} minutes.",
            },
            _ => new ExpoStartup { Requested = true, Error = $"The expo.json in {folder} could not be read: {read.ErrorMessage}" },
        };
    }

    private static bool TryFindFolder(IReadOnlyList<string> args, out string? folder)
    {
        folder = null;
        for (var i = 0; i < args.Count; i++)
        {
            var argument = args[i];
            // Accepts the --expo=path form; surrounding quotes are stripped in case the shell left
            // them in.
            if (argument.StartsWith(Switch + "=", StringComparison.OrdinalIgnoreCase))
            {
                folder = argument[(Switch.Length + 1)..].Trim('"');
                return true;
            }

            if (!argument.Equals(Switch, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // A following argument that starts with a dash is taken as another switch, so the
            // folder stays null and Resolve reports it as missing. The first --expo found wins.
            if (i + 1 < args.Count && !args[i + 1].StartsWith('-'))
            {
                folder = args[i + 1].Trim('"');
            }

            return true;
        }

        return false;
    }
}
