using System.Threading;

namespace SimOs.Core.Diagnostics;

/// <summary>
/// Whether this process runs in safe mode.
/// </summary>
public sealed class SafeModeState
{
    /// <summary>
    /// 1 means active and 0 inactive. Volatile access lets other threads see Activate.
    /// </summary>
    private int _isActive;

    public SafeModeState(bool isActive = false)
    {
        _isActive = isActive ? 1 : 0;
    }

    public bool IsActive => Volatile.Read(ref _isActive) == 1;

    internal void Activate()
    {
        Volatile.Write(ref _isActive, 1);
    }
}
