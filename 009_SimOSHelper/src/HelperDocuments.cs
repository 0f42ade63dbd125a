namespace SimOs.Helper;

/// <summary>
/// The app user's Documents folder. The app passes it as "--documents", because under an
/// over-the-shoulder elevation the helper's own Documents folder belongs to another account.
/// </summary>
internal static class HelperDocuments
{
    public static string Folder { get; } = Read(Environment.GetCommandLineArgs());

    private static string Read(string[] args)
    {
        var index = Array.IndexOf(args, "--documents");
        return index >= 0 && index + 1 < args.Length
            ? args[index + 1]
            : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
    }
}
