namespace SimOs.Services;

/// <summary>
/// Opens folders and reveals files in the OS shell.
/// </summary>
public interface IFolderOpener
{
    /// <summary>
    /// Opens the directory itself. ShowFileInFolder opens the parent folder instead.
    /// </summary>
    void OpenFolder(string directory);
    void OpenFile(string path);
    void ShowFileInFolder(string path);
}
