/*
 * Holds the most recent telemetry frame and a graph: AddFrame stores a frame as CurrentFrame and
 * appends it to the graph, while SyncGraphWithFrames hands a whole set of frames to the graph
 * without changing CurrentFrame.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.Generic;
using SimOs.Models;

namespace SimOs.ViewModels;

public sealed partial class TelemetryTimelineViewModel : ViewModelBase
{
    [ObservableProperty]
    private TelemetryGraphViewModel _graph = new();

    [ObservableProperty]
    private TelemetryData? _currentFrame;

    public void AddFrame(TelemetryData data)
    {
        CurrentFrame = data;
        Graph.AddFrame(data);
    }

    /// <summary>
    /// Applies a new frame window to the graph.
    /// See <see cref="TelemetryGraphViewModel.SyncWithFrames"/>.
    /// </summary>
    public void SyncGraphWithFrames(IEnumerable<TelemetryData> frames)
        => Graph.SyncWithFrames(frames);
}
