/*
 * Arms the .NET runtime's crash-dump settings by relaunching the current executable with the dump
 * environment variables set, and deletes old dumps afterwards. TryRelaunchWithDumpsArmed starts a
 * child with the same arguments, working directory and a timestamped dump path, and returns true
 * only when that child started. CaptureArmingState records whether the enable variable is present
 * in this process, so it must run before ClearInheritedDumpSettings removes that variable.
 * PruneCrashDumps lists matching dumps newest first and deletes those the retention policy
 * selects.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;

using SimOs.Core.Diagnostics;

namespace SimOs.Core.CrashHandling
{
    public static class CrashDumpBootstrap
    {
        public const string EnableVariable = "DOTNET_DbgEnableMiniDump";
        public const string DumpTypeVariable = "DOTNET_DbgMiniDumpType";
        public const string DumpNameVariable = "DOTNET_DbgMiniDumpName";
        public const string TriageDumpType = "3";
        public static string CrashDumpDirectory { get; } =
            Path.Combine(UserDocuments.Folder, "IXTADOR simOS", "CrashDumps");
        public static bool DumpsArmed { get; private set; }
        public static string? ArmingFailure { get; private set; }

        public static bool ShouldRelaunch(
            string? enableVariableValue,
            bool debuggerAttached,
            string? processPath)
        {
            // The relaunched child receives "1" in the enable variable, so this returns false
            // there and the relaunch happens only once; a debugger or a non-.exe host also blocks
            // it.
            return !debuggerAttached &&
                   string.IsNullOrEmpty(enableVariableValue) &&
                   !string.IsNullOrEmpty(processPath) &&
                   processPath!.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
        }

        public static string BuildDumpPathTemplate(string directory, DateTimeOffset launchedAt)
        {
            // Uses the invariant culture so the stamp's digits and separators do not depend on the
            // user's locale; %p is left in for the runtime to expand.
            var stamp = launchedAt.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture);
            return Path.Combine(directory, "crash-" + stamp + "-%p.dmp");
        }

        public static string BuildDumpNameVariableValue(string directory, DateTimeOffset launchedAt)
            => "\"" + BuildDumpPathTemplate(directory, launchedAt) + "\"";

        public static void CaptureArmingState()
        {
            DumpsArmed = !string.IsNullOrEmpty(
                Environment.GetEnvironmentVariable(EnableVariable));
        }

        public static bool TryRelaunchWithDumpsArmed()
        {
            var processPath = Environment.ProcessPath;
            if (!ShouldRelaunch(
                    Environment.GetEnvironmentVariable(EnableVariable),
                    Debugger.IsAttached,
                    processPath))
            {
                return false;
            }

            try
            {
                // The directory must exist before the child starts so the runtime has somewhere to
                // write a dump.
                Directory.CreateDirectory(CrashDumpDirectory);
                var startInfo = new ProcessStartInfo(processPath!)
                {
                    UseShellExecute = false,
                    WorkingDirectory = Environment.CurrentDirectory,
                };
                // Element zero of GetCommandLineArgs is the program itself, so only the user's
                // arguments are forwarded.
                foreach (var arg in Environment.GetCommandLineArgs().Skip(1))
                {
                    startInfo.ArgumentList.Add(arg);
                }

                startInfo.Environment[EnableVariable] = "1";
                startInfo.Environment[DumpTypeVariable] = TriageDumpType;
                startInfo.Environment[DumpNameVariable] =
                    BuildDumpNameVariableValue(CrashDumpDirectory, DateTimeOffset.Now);

                if (Process.Start(startInfo) is not null)
                {
                    return true;
                }

                // Process.Start can return null without throwing, and this records that case the
                // same way as an exception.
                ArmingFailure = "the relaunched process did not start";
                return false;
            }
            catch (Exception ex)
            {
                // Any failure is kept as type name plus message and reported as false, so the
                // caller carries on unarmed.
                ArmingFailure = ex.GetType().Name + ": " + ex.Message;
                return false;
            }
        }

        public static void ClearInheritedDumpSettings()
        {
            try
            {
                Environment.SetEnvironmentVariable(EnableVariable, null);
                Environment.SetEnvironmentVariable(DumpTypeVariable, null);
                Environment.SetEnvironmentVariable(DumpNameVariable, null);
            }
            catch (ArgumentException)
            {
            }
        }

        public static void PruneCrashDumps(string directory, DateTimeOffset utcNow)
        {
            var dumps = EnumerateCrashDumps(directory);
            if (dumps.Count == 0)
            {
                return;
            }

            // Failed deletions are ignored one by one, so a single locked dump does not stop the
            // rest from being removed.
            foreach (var doomed in Diagnostics.DiagnosticRetentionPolicy.SelectCrashDumpsToDelete(dumps, utcNow))
            {
                try
                {
                    File.Delete(doomed.Path);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }

        public static IReadOnlyList<DiagnosticFileEntry> EnumerateCrashDumps(string directory)
        {
            // Returns an empty list for a null, empty or missing directory, which makes
            // PruneCrashDumps return early.
            if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
            {
                return Array.Empty<DiagnosticFileEntry>();
            }

            try
            {
                var entries = new List<DiagnosticFileEntry>();
                // The Exists check drops files removed between enumeration and the FileInfo
                // lookup, and the ordering puts the newest write time first.
                entries.AddRange(
                    Directory.EnumerateFiles(directory, "crash-*.dmp", SearchOption.TopDirectoryOnly)
                        .Select(path => new FileInfo(path))
                        .Where(info => info.Exists)
                        .Select(info => new DiagnosticFileEntry(info.FullName, info.LastWriteTimeUtc, info.Length))
                        .OrderByDescending(entry => entry.WrittenUtc));
                return entries;
            }
            catch (Exception)
            {
                // Any enumeration failure also yields an empty list, so nothing is deleted.
                return Array.Empty<DiagnosticFileEntry>();
            }
        }
    }

}
