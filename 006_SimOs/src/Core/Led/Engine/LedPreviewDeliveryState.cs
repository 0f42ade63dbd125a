/*
 * Declares three LED preview delivery stages; the default value is Computed.
 */
using SimOs.Core.Devices.Core;
using SimOs.Core.Led.Profiles;
using SimOs.Models.Data.Commands.Led;

namespace SimOs.Core.Led.Engine;

public enum LedPreviewDeliveryState
{
    Computed,
    Submitted,
    ConfirmedSend
}
