/*
 * Lists the outcomes of resolving LED identities against a map. Resolved is zero, so a default
 * value reads as resolved.
 */
using SimOs.Core.Led;

namespace SimOs.Core.Led;

public enum LedIdentityResolutionStatus
{
    Resolved,
    MapNotFound,
    MissingMapIdentity,
    DuplicateMapIdentity,
    MapIdentityMismatch,
    MissingLedIdentity,
    DuplicateLedIdentity,
    DuplicateHardwareAddress,
    LedIdentityNotFound,
    InvalidLedIdentityData,
}
