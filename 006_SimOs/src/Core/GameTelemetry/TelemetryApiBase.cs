/*
 * Abstract base for telemetry integrations: it keeps an identifier and the frame queue given at
 * construction, leaves initializing, starting and reading frames to subclasses, and implements the
 * dispose pattern with a guard so disposing twice does nothing.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using SimOs.Core;
using SimOs.Models;

namespace SimOs.Core.GameTelemetry;

/// <summary>
/// Base class for telemetry integrations.
/// </summary>
public abstract class TelemetryApiBase : ObservableRecipient, IGameTelemetryApi, IDisposable
{
    private bool _disposed;

    protected TelemetryApiBase(IAsyncFrameAwareQueue<TelemetryData> telemetryQueue)
    {
        TelemetryQueue = telemetryQueue;
    }

    /// <summary>
    /// Starts as null despite the non-nullable type; subclasses assign it through the protected
    /// setter.
    /// </summary>
    public string Id { get; protected set; } = null!;

    public IAsyncFrameAwareQueue<TelemetryData> TelemetryQueue { get; }

    /// <summary>
    /// Falls back to Id unless a subclass overrides it.
    /// </summary>
    public virtual string GetDisplayName() => Id;

    public abstract Task InitializeAsync();
    public abstract Task StartListing();
    public abstract Task<TelemetryData> ReadTelemetryDataAsync();

    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
    }
}
