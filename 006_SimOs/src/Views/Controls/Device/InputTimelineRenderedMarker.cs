using SimOs.ViewModels;

namespace SimOs.Views.Controls.Device;

/// <summary>A marker known to be composed into the last-rendered timeline bitmap.</summary>
internal sealed record InputTimelineRenderedMarker(InputTestLane Lane, string Label, double X);
