using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace SimOs.Core.Devices;

/// <summary>Finds connected remapper bridge devices and reports when their presence changes.</summary>
public interface IRemapperBridgePresence
{
    /// <summary>
    /// Raised after NotifyChanged; listeners call FindAsync again to refresh their device list.
    /// </summary>
    event EventHandler? Changed;
    void NotifyChanged();
    /// <summary>
    /// Returns the bridge devices found at call time; an empty list means none.
    /// </summary>
    Task<IReadOnlyList<RemapperBridgeDevice>> FindAsync(CancellationToken cancellationToken = default);
}
