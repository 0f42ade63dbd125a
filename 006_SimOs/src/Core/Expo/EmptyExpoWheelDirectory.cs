using System;
using System.Collections.Generic;

using Microsoft.Extensions.DependencyInjection;

namespace SimOs.Core.Expo;

/// <summary>
/// The Expo directory used on a normal launch, where nothing is wired to an Expo folder.
/// </summary>
[ServiceRegistration(Lifetime.Transient, false, ServiceType = typeof(IExpoWheelDirectory))]
public sealed class EmptyExpoWheelDirectory : IExpoWheelDirectory
{
    /// <inheritdoc />
    public event EventHandler? Changed
    {
        // Accessors are empty because this directory never changes; handlers are dropped rather
        // than held, so subscribers are not kept alive.
        add
        {
        }

        remove
        {
        }
    }

    /// <inheritdoc />
    public bool IsActive => false;

    /// <inheritdoc />
    public string Folder => string.Empty;

    /// <inheritdoc />
    public IReadOnlyList<ExpoWheelState> Wheels => Array.Empty<ExpoWheelState>();

    /// <inheritdoc />
    public IReadOnlyList<ExpoWheelEvent> Events => Array.Empty<ExpoWheelEvent>();

    /// <inheritdoc />
    public IExpoBoothControl Control => EmptyExpoBoothControl.Instance;
}
