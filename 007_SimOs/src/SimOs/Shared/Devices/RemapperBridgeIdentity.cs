// Stands in for the SimHub Control Remapper bridge's USB identity, which is not in the repository:
// no vendor/product pair is known, so no device is classified as a bridge.
namespace SimOs.Shared.Devices;

/// <summary>Pure identity of the SimHub Control Remapper bridge, by USB vendor and product id.</summary>
public static class RemapperBridgeIdentity
{
    private static readonly HashSet<(int VendorId, int ProductId)> KnownBridges = [];

    public static bool IsBridge(int vendorId, int productId) => KnownBridges.Contains((vendorId, productId));
}
