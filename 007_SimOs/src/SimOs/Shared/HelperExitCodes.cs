/*
 * Exit codes for helper processes; 6 means server verification was refused.
 */
namespace SimOs.Shared;

public static class HelperExitCodes
{
    public const int ServerVerificationRefused = 6;
}
