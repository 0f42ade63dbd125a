/*
 * CollectAsync returns a nullable bundle, so callers must handle a null result.
 */
using System.Threading;
using System.Threading.Tasks;

namespace SimOs.Core.Devices.LegacySettings;

public interface ILegacyEepromDumpCollector
{
    Task<LegacyEepromBundle?> CollectAsync(CancellationToken cancellationToken = default);
}
