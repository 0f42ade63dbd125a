using System;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace SimOs.Core.Devices.Core;

/// <summary>
/// Attribute to associate a type with a IXTADOR device adapter name.
/// </summary>
/// <remarks>
/// Apply to IUsbDeviceAdapter implementations to register them with specific IXTADOR devices.
/// </remarks>
[AttributeUsage(AttributeTargets.Class)]
internal class UsbDeviceApiAttribute(string name) : Attribute
{
    public string Name { get; set; } = name;
}

/// <summary>
/// Extension methods for registering USB device services in dependency injection container.
/// </summary>
/// <remarks>
/// Scans an assembly for USB API and device adapter types and registers them as transient services,
/// alongside the resolvers used for lookup at runtime.
/// </remarks>
internal static class UsbDeviceExtensions
{
    /// <summary>
    /// Scans assembly for USB API and Adapter types and registers resolvers.
    /// </summary>
    /// <param name="services">The service collection to configure.</param>
    /// <param name="assembly">The assembly to scan.</param>
    /// <remarks>
    /// Finds all types assignable to IUsbApi or IUsbDeviceAdapter.
    /// Registers them as transient services and registers the resolvers.
    /// </remarks>
    public static void AddUsbDeviceApis(this IServiceCollection services, Assembly assembly)
    {
        // Resolvers for dynamic service lookup
        services.TryAddSingleton<UsbApiResolver>();
        // Try-variants keep any resolver registration made earlier, so calling this for several
        // assemblies adds only one resolver of each kind.
        services.TryAddSingleton<DeviceAdapterResolver>();

        // Register USB API implementations (HID communication layers)
        foreach (var type in ReflectionHelper.GetAssignableTypesForAssembly<IUsbApi>(assembly))
        {
            // Registered as its concrete type, not as IUsbApi, because the resolver requests
            // services by the concrete type it found. Transient lifetime gives each device its own
            // instance.
            services.TryAddTransient(type);
        }

        // Register device adapter implementations (high-level lifecycle management)
        foreach (var type in ReflectionHelper.GetAssignableTypesForAssembly<IUsbDeviceAdapter>(assembly))
        {
            // Adapters hold per-device connection state, so each resolve yields a new instance;
            // TryAdd skips types already registered by an earlier scan.
            services.TryAddTransient(type);
        }
    }

    /// <summary>
    /// Registers device programmers (firmware flashing implementations).
    /// </summary>
    /// <param name="services">The service collection to configure.</param>
    /// <param name="assembly">The assembly to scan for IDeviceProgrammer implementations.</param>
    public static void AddDeviceProgrammers(this IServiceCollection services, Assembly assembly)
    {
        // A singleton resolver is shared across all programmer types registered below.
        services.TryAddSingleton<DeviceProgrammerResolver>();

        // Every assignable type is registered, including ones without a name attribute, so those
        // can be built by type but never found by name.
        foreach (var type in ReflectionHelper.GetAssignableTypesForAssembly<IDeviceProgrammer>(assembly))
        {
            services.TryAddTransient(type);
        }
    }
}
