using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace SimOs.Core
{
    /// <summary>
    /// Sleeps for sub-millisecond-accurate spans on a high-resolution waitable timer, waking early
    /// when the token is cancelled.
    /// </summary>
    public sealed class HighResolutionWaitTimer : IDisposable
    {
        private const uint CreateWaitableTimerHighResolution = 0x00000002;
        private const uint TimerAllAccess = 0x1F0003;

        private readonly SafeWaitHandle _timer;
        private readonly EventWaitHandle _handle;

        public HighResolutionWaitTimer()
        {
            _timer = CreateWaitableTimerExW(IntPtr.Zero, null, CreateWaitableTimerHighResolution, TimerAllAccess);
            if (_timer.IsInvalid)
            {
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            }

            _handle = new EventWaitHandle(false, EventResetMode.AutoReset) { SafeWaitHandle = _timer };
        }

        /// <summary>
        /// Returns false when the token was cancelled before or during the wait.
        /// </summary>
        public bool Wait(TimeSpan duration, CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested) return false;
            if (duration <= TimeSpan.Zero) return true;

            // A negative due time is relative, in 100 ns units.
            long dueTime = -duration.Ticks;
            if (!SetWaitableTimer(_timer, ref dueTime, 0, IntPtr.Zero, IntPtr.Zero, false))
            {
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            }

            return WaitHandle.WaitAny([_handle, cancellationToken.WaitHandle]) == 0;
        }

        public void Dispose() => _handle.Dispose();

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern SafeWaitHandle CreateWaitableTimerExW(IntPtr attributes, string? name, uint flags, uint desiredAccess);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetWaitableTimer(SafeWaitHandle timer, ref long dueTime, int period, IntPtr completionRoutine, IntPtr completionArgument, bool resume);
    }
}
