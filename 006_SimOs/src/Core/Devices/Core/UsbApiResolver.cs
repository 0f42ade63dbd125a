using System;
using Microsoft.Extensions.DependencyInjection;

namespace SimOs.Core.Devices.Core;

/// <summary>
/// Attribute to associate a type with a IXTADOR device name.
/// </summary>
/// <remarks>
/// Apply to IUsbApi implementations to register them with a specific IXTADOR device.
/// Used by UsbApiResolver to instantiate the correct API for a device.
/// </remarks>
[AttributeUsage(AttributeTargets.Class)]
public class UsbApiAttribute(string name) : Attribute
{
    /// <summary>
    /// Used as the lookup key with the dictionary's default string comparer, so matching is
    /// case-sensitive and exact.
    /// </summary>
    public string Name { get; set; } = name;
}

/// <summary>
/// Resolves IUsbApi implementations by device name at runtime.
/// </summary>
/// <remarks>
/// Uses the generic TypedResolver pattern: scans for [UsbApi("name")] attributes,
/// builds a dictionary of device name → type, and provides GetUsbApiForName to instantiate.
/// </remarks>
public class UsbApiResolver
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ITypedResolver<IUsbApi, UsbApiAttribute, string> _typedResolver;

    public UsbApiResolver(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
        // Only the assembly that declares IUsbApi is scanned, so implementations in other
        // assemblies never resolve by name.
        _typedResolver = new TypedResolver<IUsbApi, UsbApiAttribute, string>(
            typeof(IUsbApi).Assembly,
            attribute => [attribute.Name]
        );
        // Registration runs once in the constructor; this type is registered as a singleton, so
        // the scan happens once per container.
        _typedResolver.RegisterTypes();
    }

    /// <summary>
    /// Resolves the USB API implementation for a given IXTADOR device name.
    /// </summary>
    /// <param name="deviceName">The IXTADOR device name.</param>
    /// <returns>An instance of the matching IUsbApi, or null if not registered.</returns>
    public IUsbApi? GetUsbApiForName(string deviceName)
    {
        // Unknown names return null here and no service lookup is attempted.
        var type = _typedResolver.GetTypeForKey(deviceName);
        // GetRequiredService throws if the type was found by attribute but never added to the
        // container, for example when it lives outside the assembly passed to AddUsbDeviceApis.
        return type == null ? null : (IUsbApi)_serviceProvider.GetRequiredService(type);
    }
}
