using SimOs.Core.Devices.Capabilities;

namespace SimOs.ViewModels;

/// <summary>
/// A display type offered for selection together with its label.
/// </summary>
public sealed record DeclaredDisplayOption(DisplayType Value, string Label);
