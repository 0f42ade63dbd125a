using SimOs.Models.Enums;

namespace SimOs.Models.Events;

/// <summary>
/// Event args for playback state changes.
/// </summary>
public class PlaybackStateChangedEventArgs : System.EventArgs
{
    /// <summary>
    /// The current state of the playback session.
    /// </summary>
    public PlaybackState State { get; }

    /// <summary>
    /// Creates a new instance of <see cref="PlaybackStateChangedEventArgs"/>
    /// </summary>
    public PlaybackStateChangedEventArgs(PlaybackState state)
    {
        // The state is fixed at construction and cannot change while handlers run.
        State = state;
    }
}
