// TEMPORARY, supp helper's private try builds only; stays pending and is deleted before the stop.
namespace SimOs.Core.Dashboard.Triggers { public sealed class OnWheelConfigurationOverlayDetector { public OnWheelConfigurationOverlayDetector(params object?[] a) { } } }
