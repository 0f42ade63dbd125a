/*
 * Recognises IXTADOR wheels by USB vendor and product id, using two tables of product names: simOS
 * application firmware, which supports UltraLink commands, and legacy firmware, which does not.
 * TryIdentify checks the vendor and then looks in each table. KnownWheels flattens both tables
 * once into a list.
 */
namespace SimOs.Shared.Devices;

/// <summary>A known IXTADOR USB-HID wheel identity.</summary>
/// <param name="SupportsUltralinkCommands">True for a simOS application personality, not compatibility shadows.</param>
public readonly record struct IxtadorWheel(int ProductId, string Name, bool SupportsUltralinkCommands);

/// <summary>Pure IXTADOR product identity, separated from HID lifecycle and protocol policy.</summary>
public static class IxtadorWheelIdentity
{
    public const int VendorId = 0x35f9;

    /// <summary>
    /// A foreign vendor fails at once. Otherwise the simOS table is checked first and then the
    /// legacy table, and the shown tables share no product id. On failure the out value stays
    /// default.
    /// </summary>
    public static bool TryIdentify(int vendorId, int productId, out IxtadorWheel wheel)
    {
        wheel = default;
        if (vendorId != VendorId) return false;
        if (SimOsWheels.TryGetValue(productId, out var simOsName)) { wheel = new IxtadorWheel(productId, simOsName, true); return true; }
        if (LegacyWheels.TryGetValue(productId, out var legacyName)) { wheel = new IxtadorWheel(productId, legacyName, false); return true; }
        return false;
    }

    /// <summary>
    /// Legacy entries are listed before simOS entries, each tagged with the matching
    /// command-support flag.
    /// </summary>
    private static List<IxtadorWheel> BuildKnownWheels()
    {
        var wheels = new List<IxtadorWheel>(LegacyWheels.Count + SimOsWheels.Count);
        foreach (var (productId, name) in LegacyWheels) wheels.Add(new IxtadorWheel(productId, name, false));
        foreach (var (productId, name) in SimOsWheels) wheels.Add(new IxtadorWheel(productId, name, true));
        return wheels;
    }

    /// <summary>
    /// Both tables are declared above KnownWheels. Static initializers run in text order, so the
    /// tables already exist when BuildKnownWheels runs for that property.
    /// </summary>
    private static readonly Dictionary<int, string> SimOsWheels = new()
    {
        [0x1001] = "IXTADOR GXL V1 simOS", [0x1002] = "IXTADOR Formula Pro Elite v1 simOS", [0x1003] = "IXTADOR Formula Pro Elite v1 simOS",
        [0x1004] = "IXTADOR GT-MAX32 - simOS", [0x1005] = "IXTADOR Hyper P1", [0x1006] = "IXTADOR X-29", [0x1007] = "IXTADOR Hyper SL",
        [0x1008] = "IXTADOR Formula Pro Elite V2", [0x1009] = "IXTADOR GXL Pro V2",
        [0x1010] = "IXTADOR Interlock 01", [0x1011] = "IXTADOR Artemis", [0x1012] = "IXTADOR X-29 Plus+",
    };

    private static readonly Dictionary<int, string> LegacyWheels = new()
    {
        [0x0001] = "IXTADOR GXL Pro", [0x0002] = "IXTADOR Formula Pro Elite", [0x0003] = "IXTADOR Formula Pro Elite - Vocore",
        [0x0004] = "IXTADOR GT-MAX32", [0x0999] = "IXTADOR Formula Pro Elite - OEM LED",
    };

    /// <summary>Known wheel identities.</summary>
    public static IReadOnlyList<IxtadorWheel> KnownWheels { get; } = BuildKnownWheels();
}
