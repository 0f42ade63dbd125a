using SimOs.Services;

namespace SimOs.Core.Installer.Services;

/// <summary>
/// Helper command: moves a single existing file into the quarantine folder.
/// </summary>
/// <remarks>
/// <para>Request line contract: <c>Args = absolute file path to quarantine</c>.</para>
/// </remarks>
internal sealed class QuarantineFileCommand : HelperCommand
{
    public QuarantineFileCommand(string targetPath)
    {
        TargetPath = targetPath;
    }

    public string TargetPath { get; }

    public override string CommandName => "quarantine-file";

    /// <summary>
    /// Args carries the raw path, which the contract expects to be absolute.
    /// </summary>
    internal override HelperPipeRequest ToRequest() =>
        new()
        {
            Command = CommandName,
            Args = TargetPath
        };
}
