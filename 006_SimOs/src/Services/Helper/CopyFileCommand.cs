namespace SimOs.Services;

/// <summary>
/// Helper command: copies a file into a folder the app cannot write. The helper accepts only a
/// source from its signed plugin manifest, and a target with the source's file name.
/// </summary>
/// <remarks>
/// <para>Request line contract: <c>ExePath = absolute source path, Args = absolute target path</c>.</para>
/// </remarks>
internal sealed class CopyFileCommand : HelperCommand
{
    public CopyFileCommand(string sourcePath, string targetPath)
    {
        SourcePath = sourcePath;
        TargetPath = targetPath;
    }

    public string SourcePath { get; }

    public string TargetPath { get; }

    public override string CommandName => "copy-file";

    internal override HelperPipeRequest ToRequest() =>
        new()
        {
            Command = CommandName,
            ExePath = SourcePath,
            Args = TargetPath
        };
}
