using System.Threading;
using Microsoft.Extensions.Hosting;
using SimOs.Core.Logging;

namespace SimOs.Core.Devices.Drivers;

/// <summary>
/// Restores conflicting driver services that a prior, interrupted run left stopped.
/// </summary>
/// <remarks>
/// A run that ends without releasing its service suspension - the host loses power, the machine
/// reboots, or the application is killed - leaves the conflicting driver services stopped.
/// </remarks>
public sealed class DriverServiceRecoveryHostedService : IHostedService
{
    private readonly IDriverMitigationService _driverMitigation;
    private readonly ILoggerAdapter<DriverServiceRecoveryHostedService> _logger;

    public DriverServiceRecoveryHostedService(
        IDriverMitigationService driverMitigation,
        ILoggerAdapter<DriverServiceRecoveryHostedService> logger)
    {
        _driverMitigation = driverMitigation;
        _logger = logger;
    }

    /// <inheritdoc/>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        if (!_driverMitigation.HasInterruptedSuspension)
        {
            return Task.CompletedTask;
        }

        // Fire and forget: recovery involves an elevation prompt and must never delay host
        // startup, and any failure is logged rather than allowed to escape.
        _ = Task.Run(() => RecoverAsync(cancellationToken), CancellationToken.None);

        return Task.CompletedTask;
    }

    /// <inheritdoc/>
    public Task StopAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    private async Task RecoverAsync(CancellationToken cancellationToken)
    {
        try
        {
            await _driverMitigation.RecoverInterruptedSuspensionAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Only the exception message is logged; the stack trace is dropped.
            _logger.LogError("Could not restore driver services from a prior session: {Error}", ex.Message);
        }
    }
}
