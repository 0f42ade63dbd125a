/*
 * Immutable expo mode settings pairing a folder string with its ExpoConfig.
 */
namespace SimOs.Core.Expo;

public sealed record ExpoModeOptions
{
    public required string Folder { get; init; }
    public required ExpoConfig Config { get; init; }
}
