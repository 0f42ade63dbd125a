namespace SimOs.Core.Devices.State;

/// <summary>
/// Strongly typed, UI-independent answer to what a Device Details section
/// should draw. <see cref="Ready"/> is the shared instance for the state that
/// draws plain contents.
/// </summary>
public sealed record DeviceSectionStatus(DeviceSectionDataState State, string Title, string Description)
{
    /// <summary>
    /// Contents are drawn only in the ready state; every other state draws a
    /// notice and, except <see cref="DeviceSectionDataState.NotApplicable"/>,
    /// offers a retry.
    /// </summary>
    public bool RendersContent => State == DeviceSectionDataState.Ready;

    /// <summary>
    /// Always the opposite of RendersContent, so exactly one of the two is true.
    /// </summary>
    public bool RendersNotice => State != DeviceSectionDataState.Ready;

    /// <summary>
    /// NotApplicable is left out because a retry cannot make the section apply to the device.
    /// </summary>
    public bool AllowsRetry => State is DeviceSectionDataState.Waiting or DeviceSectionDataState.Failed;

    public static DeviceSectionStatus Ready { get; } =
        new(DeviceSectionDataState.Ready, string.Empty, string.Empty);

    /// <summary>
    /// Order matters: applicability wins over data, and data that arrived wins over load status.
    /// For example (false, true, true) gives NotApplicable, and (true, false, true) gives Failed.
    /// </summary>
    public static DeviceSectionDataState Resolve(bool appliesToDevice, bool dataArrived, bool loadFinished)
    {
        if (!appliesToDevice)
        {
            return DeviceSectionDataState.NotApplicable;
        }

        if (dataArrived)
        {
            return DeviceSectionDataState.Ready;
        }

        return !loadFinished ? DeviceSectionDataState.Waiting : DeviceSectionDataState.Failed;
    }

    public static DeviceSectionStatus Create(
        bool appliesToDevice,
        bool dataArrived,
        bool loadFinished,
        (string Title, string Description) notApplicable,
        (string Title, string Description) waiting,
        (string Title, string Description) failed)
    {
        var state = Resolve(appliesToDevice, dataArrived, loadFinished);
        // Ready reuses the shared instance with empty texts; the discard arm can only be Failed,
        // given what Resolve returns.
        return state switch
        {
            DeviceSectionDataState.Ready => Ready,
            DeviceSectionDataState.NotApplicable => new(state, notApplicable.Title, notApplicable.Description),
            DeviceSectionDataState.Waiting => new(state, waiting.Title, waiting.Description),
            _ => new(state, failed.Title, failed.Description),
        };
    }
}
