using SimOs.Shared.Devices;

namespace SimOs.Core.Devices.Core;

/// <summary>
/// Read model for the connected UltraLink.
/// </summary>
public interface IUltraLinkStateSource
{
    UltralinkConfig? UltralinkConfig { get; }
    UltralinkStatus? UltralinkStatus { get; }
    UltraLinkNumbering UltraLinkNumbering { get; }

    /// <summary>
    /// Defaults to false so implementations only override it when the wheel reverses the pair.
    /// </summary>
    bool UltraLinkClockwiseIsUpperButton => false;
}
