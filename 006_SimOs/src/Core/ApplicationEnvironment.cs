/*
 * Exposes a single static, writable environment-type field shared process-wide.
 */
using SimOs.Core;

namespace SimOs.Core;

public static class ApplicationEnvironment
{
    public static SimOs.Models.Enums.ApplicationEnvironmentType Config;
}
