/*
 * Lists check outcomes, including states for checks that could not run or were skipped.
 */
namespace SimOs.Core.Troubleshooting;

public enum CheckStatus
{
    Pass,
    Warn,
    Fail,
    CantCheck,
    Skipped
}
