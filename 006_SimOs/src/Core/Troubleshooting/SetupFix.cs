using SimOs.Core.Installer;

namespace SimOs.Core.Troubleshooting;

/// <summary>
/// A repair offered against a finding.
/// </summary>
public abstract record SetupFix(string Label);

/// <summary>
/// Flags may combine several installer components.
/// </summary>
public sealed record InstallerFix(string Label, InstallerComponentFlags Flags) : SetupFix(Label)
{
    /// <summary>
    /// True whenever the firmware-update flag is set, even alongside other components.
    /// </summary>
    public bool IsFirmware => Flags.HasFlag(InstallerComponentFlags.FirmwareUpdate);
}

/// <param name="ApplyAsync">
/// Performs the fix against the wheel.
/// </param>
public sealed record DeviceFix(string Label, Func<CancellationToken, Task> ApplyAsync) : SetupFix(Label);

/// <param name="Parameter">
/// The navigation parameter passed to the receiving page.
/// </param>
public sealed record NavigateFix(string Label, Type PageType, object Parameter) : SetupFix(Label);
