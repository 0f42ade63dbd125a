using SimOs.Models.Data.Commands.Led;
using SimOs.Models.Enums;

namespace SimOs.Core.WheelCheck;

/// <summary>
///     Holds the wheel's SimOs LEDs for one check.
/// </summary>
public interface IWheelCheckLedSession : IAsyncDisposable
{
    /// <summary>
    ///     Writes <paramref name="frame"/> to the wheel's LEDs.
    /// </summary>
    Task<bool> ShowAsync(RgbColor[] frame);
}
