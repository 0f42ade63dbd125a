/*
 * Pairs a font family name with why it is unavailable.
 */
namespace SimOs.Core.Fonts;

internal sealed record UnavailableFontFamily(string Name, string Reason);
