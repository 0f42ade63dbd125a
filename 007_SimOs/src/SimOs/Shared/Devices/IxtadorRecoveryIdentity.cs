namespace SimOs.Shared.Devices;

/// <summary>Identity exposed by SimOS firmware only while its RP2040 ROM bootloader is active.</summary>
public static class IxtadorRecoveryIdentity
{
    public const string ProductString = "IXTADOR simOS Recovery";
    public const int ProductId = 4111;

    public static bool MatchesProductString(string? productString) =>
        productString is not null && string.Equals(productString.Trim(), ProductString, StringComparison.OrdinalIgnoreCase);
}
