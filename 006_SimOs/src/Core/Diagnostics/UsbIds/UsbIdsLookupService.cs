using Microsoft.Extensions.Logging;

namespace SimOs.Core.Diagnostics.UsbIds;

/// <summary>
/// Maps USB vendor IDs to the registered vendor's name, using the embedded
/// vendor table in <c>UsbIds/usb-vendor-ids.tsv</c>.
///
/// Registered as a singleton so the embedded resource is parsed once at first
/// use and cached for the session; later lookups are a dictionary read.
/// </summary>
[ServiceRegistration(Lifetime.Singleton)]
public sealed class UsbIdsLookupService
{
    private const string ResourceName = "SimOs.Core.Diagnostics.UsbIds.usb-vendor-ids.tsv";

    /// <summary>
    /// ExecutionAndPublication runs LoadVendors at most once even with concurrent first lookups.
    /// </summary>
    private readonly Lazy<Dictionary<ushort, string>> _vendors;
    private readonly ILogger<UsbIdsLookupService> _logger;

    public UsbIdsLookupService(ILogger<UsbIdsLookupService> logger)
    {
        _logger = logger;
        _vendors = new Lazy<Dictionary<ushort, string>>(LoadVendors, LazyThreadSafetyMode.ExecutionAndPublication);
    }

    /// <summary>
    /// Returns the registered vendor name for <paramref name="vendorId"/>, or
    /// null for an unrecognized ID or when the table could not be loaded.
    /// </summary>
    public string? Lookup(ushort vendorId) =>
        _vendors.Value.TryGetValue(vendorId, out var name) ? name : null;

    /// <summary>
    /// Never throws: a missing resource or parse failure is logged and leaves an empty table for
    /// the rest of the session, because Lazy caches that result.
    /// </summary>
    private Dictionary<ushort, string> LoadVendors()
    {
        try
        {
            using var stream = typeof(UsbIdsLookupService).Assembly.GetManifestResourceStream(ResourceName);
            if (stream is null)
            {
                _logger.LogWarning("USB vendor ID embedded resource not found; lookups will return null");
                return new Dictionary<ushort, string>();
            }

            return UsbIdsParser.Parse(stream);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load USB vendor IDs; lookups will return null");
            return new Dictionary<ushort, string>();
        }
    }
}
