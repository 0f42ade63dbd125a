/*
 * Lists the three possible results of a firmware download attempt.
 */
using System.Net.Http;

namespace SimOs.Core;

internal enum FirmwareDownloadOutcome
{
    Succeeded,
    DownloadFailed,
    ChecksumMismatch
}
