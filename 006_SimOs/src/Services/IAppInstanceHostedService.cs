using System.IO.Pipes;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.Hosting;

namespace SimOs.Services;

/// <summary>
/// What the second launch has to say once the first is found to be still running.
/// </summary>
public enum AppInstanceMessageType
{
    /// <summary>Nothing to hand over; just bring this window forward.</summary>
    BringToFront,
    /// <summary>One image or package for the library to open.</summary>
    OpenImportCandidate,
}

/// <summary>
/// Keeps one copy of the app per windows session and turns a second launch into messages to the
/// first.
/// </summary>
public interface IAppInstanceHostedService
{
    /// <summary>True once this process owns the session-wide name.</summary>
    bool IsListening { get; }

    /// <summary>
    /// It tries to take the session-wide name, and IsListening reports whether it got it.
    /// </summary>
    Task StartAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Releases the name, so a later launch can take it.
    /// </summary>
    Task StopAsync(CancellationToken cancellationToken);
}
