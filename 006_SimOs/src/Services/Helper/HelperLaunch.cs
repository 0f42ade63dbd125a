using System.Diagnostics;
using System.IO;
using SimOs.Core;

namespace SimOs.Services.Helper;

/// <summary>
/// Where the elevated helper lies and how it is started: SimOS.Helper.exe in the "helper" folder
/// beside the app, whose parent folder it treats as the install folder.
/// </summary>
internal static class HelperLaunch
{
    public static string ExecutablePath => Path.Combine(AppContext.BaseDirectory, "helper", "SimOS.Helper.exe");

    /// <summary>
    /// The shell's "runas" verb shows the one UAC prompt per helper start; it cannot redirect
    /// standard streams, so the pipe name and the app user's Documents folder go on the command
    /// line.
    /// </summary>
    public static ProcessStartInfo StartInfo(string pipeName) =>
        new(ExecutablePath, $"--pipe {pipeName} --documents \"{UserDocuments.Folder}\"")
        {
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Hidden
        };
}
