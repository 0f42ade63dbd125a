/*
 * Declares the rF2SharedMemoryReader class, which has no members.
 */
namespace SimOs.Core.GameTelemetry;

public class rF2SharedMemoryReader
{
}
