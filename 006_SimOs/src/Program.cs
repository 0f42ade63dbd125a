/*
 * Runs crash-dump setup and pruning, then creates, initializes and runs the App, unless the first
 * setup call returns true.
 */
using System;
using SimOs.Core.CrashHandling;

namespace SimOs;

public static class Program
{
    [STAThread]
    public static void Main()
    {
        // On true, Main exits here, skipping all later setup and the App.
        if (CrashDumpBootstrap.TryRelaunchWithDumpsArmed())
        {
            return;
        }

        CrashDumpBootstrap.CaptureArmingState();
        CrashDumpBootstrap.ClearInheritedDumpSettings();
        CrashDumpBootstrap.PruneCrashDumps(CrashDumpBootstrap.CrashDumpDirectory, DateTimeOffset.UtcNow);

        var app = new App();
        app.InitializeComponent();
        app.Run();
    }
}
