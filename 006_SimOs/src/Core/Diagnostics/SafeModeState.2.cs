using System.Threading;

namespace SimOs.Core.Diagnostics;

/// <summary>
/// Mutable Safe-mode state shared across the startup pipeline. Volatile access makes
/// the flag visible between pipeline steps without introducing locks.
/// </summary>
public sealed class SafeModeState
{
    /// <summary>
    /// An int rather than a bool so Volatile.Read and Volatile.Write can be used on it.
    /// </summary>
    private int _isActive;

    public SafeModeState(bool isActive = false)
    {
        // Only a fresh instance can start active; afterwards the flag can only move from 0 to 1.
        _isActive = isActive ? 1 : 0;
    }

    /// <summary>
    /// True once startup is running in deliberately diminished Safe mode.
    /// </summary>
    public bool IsActive => Volatile.Read(ref _isActive) == 1;

    /// <summary>
    /// Marks the session as Safe-mode only. There is deliberately no public reverse
    /// operation: a diminished session can prove health, but cannot silently restore
    /// normal operation and overwrite the user's choice.
    /// </summary>
    internal void Activate() => Volatile.Write(ref _isActive, 1);
}
