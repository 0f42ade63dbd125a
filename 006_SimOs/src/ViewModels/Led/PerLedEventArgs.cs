using System;

namespace SimOs.ViewModels.Led
{
    /// <summary>
    /// Args raised on <see cref="LedPerLedGridViewModel.PerLedEdited"/> when a row's color
    /// changes via user edit (per-LED color picker, gradient Apply, etc.). Identifies the
    /// group context and the affected row so the parent can fan a single per-LED command
    /// out to the wire.
    ///
    /// Programmatic state updates from <c>LoadFromProfile</c>/<c>ResetToUniform</c> bypass
    /// this event — by design, to avoid command-send-storms on profile load and to keep a
    /// clean separation between user-driven mutation and external state sync.
    /// </summary>
    public sealed class PerLedEditedEventArgs : EventArgs
    {
        /// <summary>
        /// The event carries only the group key and the row position. Handlers read the new colour
        /// from the grid themselves.
        /// </summary>
        public PerLedEditedEventArgs(string groupId, int ledIndex)
        {
            GroupId = groupId;
            LedIndex = ledIndex;
        }

        public string GroupId { get; }

        public int LedIndex { get; }
    }

    public sealed class ProbeLedRequestedEventArgs : EventArgs
    {
        /// <summary>
        /// ledIndex is the position within the group, and hardwareIndex is the group.Indices entry
        /// for that position.
        /// </summary>
        public ProbeLedRequestedEventArgs(string groupId, int ledIndex, int hardwareIndex)
        {
            GroupId = groupId;
            LedIndex = ledIndex;
            HardwareIndex = hardwareIndex;
        }

        public string GroupId { get; }

        public int LedIndex { get; }

        public int HardwareIndex { get; }
    }
}
