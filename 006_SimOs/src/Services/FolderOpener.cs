using System.Diagnostics;

namespace SimOs.Services;

/// <summary>
/// Opens folders and files through the Windows shell (Explorer and the file's associated program).
/// </summary>
public sealed class FolderOpener : IFolderOpener
{
    public void OpenFolder(string directory) =>
        Process.Start(new ProcessStartInfo("explorer.exe", $"\"{directory}\"") { UseShellExecute = true });

    public void OpenFile(string path) =>
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });

    public void ShowFileInFolder(string path) =>
        Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true });
}
