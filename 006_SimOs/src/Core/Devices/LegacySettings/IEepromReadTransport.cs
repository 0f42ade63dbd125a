using System.Threading;
using System.Threading.Tasks;

namespace SimOs.Core.Devices.LegacySettings;

/// <summary>
/// The request payload goes out as given and only the reply payload comes back.
/// </summary>
public interface IEepromReadTransport
{
    /// <summary>
    /// One EEPROM read exchange. Returns the payload bytes of the reply.
    /// </summary>
    Task<byte[]> RequestEepromReadAsync(byte[] payload, CancellationToken cancellationToken);
}
