/*
 * Sets whether a LED group runs in forward or reversed order.
 */
namespace SimOs.Core.Led;

public enum LedGroupDirection
{
    Forward,
    Reversed,
}
