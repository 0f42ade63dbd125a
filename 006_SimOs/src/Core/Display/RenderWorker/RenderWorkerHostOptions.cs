namespace SimOs.Core.Display.RenderWorker;

/// <summary>
/// Configures the render-worker hosted service.
/// </summary>
public sealed record RenderWorkerHostOptions() {

    /// <summary> Path of SimOS.RenderWorker.exe inside the app-base renderworker folder. </summary>
    public required string WorkerPath       { get; init; }

    /// <summary> Folder containing the fonts. </summary>
    public required string FontDirectory    { get; init; }

    /// <summary> App-base directory. </summary>
    public required string AppBaseDirectory { get; init; }

    /// <summary> Documents dashboards directory. </summary>
    public required string DocumentsDashboardsDirectory { get; init; }

    /// <summary> Profile name used by the host. </summary>
    public string ProfileName { get; init; } = "IXTADOR.simOS.RenderWorker";

    /// <summary> Delete the profile (<see cref="ProfileName"/>) on orderly dispose. </summary>
    public bool DeleteProfileOnDispose { get; init; }

    /// <summary> Clock used by the host. </summary>
    public TimeProvider TimeProvider { get; init; } = TimeProvider.System;

    /// <summary>
    /// Only settable from this assembly or its friends. It defaults to false, so the host keeps its
    /// normal behaviour unless a test turns this on. The confinement check below defaults to null,
    /// which also leaves the host on its normal path.
    /// </summary>
    internal bool OmitAppContainerAceForTest { get; init; }

    /// <summary>
    /// Optional confinement check used by tests.
    /// </summary>
    internal Func<Microsoft.Win32.SafeHandles.SafeProcessHandle, bool>? ConfinementCheckForTest { get; init; }
}
