using System;
using System.Threading.Tasks;

namespace SimOs.Core.Devices.Adapters;

/// <summary>
/// The presenter operations LaunchGuardLifecycleCoordinator touches, split out as an interface so the
/// coordinator's stop/restart ordering is testable against a fake presenter.
/// </summary>
internal interface ILaunchGuardLifecyclePresenter
{
    /// <summary>
    /// Forces button mode for the duration; the result reports whether the force took.
    /// </summary>
    Task<bool> ForceButtonModeAsync(TimeSpan duration);
    Task StopForceAsync();
    Task DisablePresenterAsync();
    /// <summary>
    /// Synchronous final teardown, separate from the asynchronous stop and disable steps.
    /// </summary>
    void Shutdown();
}
