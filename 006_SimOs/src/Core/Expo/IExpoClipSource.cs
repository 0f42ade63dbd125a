using SimOs.Core.GameTelemetry;
using SimOs.Core.GameTelemetry.Feeds;
using SimOs.Models;

namespace SimOs.Core.Expo;

/// <summary>
/// Expo recording feed source; RecordingFolder reports the folder as it was given, even when the
/// data was extracted from a zip into another folder.
/// </summary>
public interface IExpoClipSource : ITelemetryFeedSource, IAsyncDisposable
{
    /// <summary>
    /// The folder this source reads from, as given. Not necessarily where the bytes came
    /// from: a zip inside it is cached locally and every query delegates to that underlying
    /// source, whose FolderPath is the extracted directory. The area reads this back, so it
    /// must stay the pick the employee made.
    /// </summary>
    string RecordingFolder { get; }
}
