/*
 * Declares internal enums for LED frame send outcomes and LED write roles.
 */
namespace SimOs.Core.Led;

internal enum LedFrameSendOutcome
{
    Skipped,
    Success,
    Failed
}

internal enum LedWriteRole
{
    Startup,
    Teardown
}
