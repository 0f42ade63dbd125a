/*
 * Maps a device name to an adapter instance. Adapter classes carry DeviceAdapterForAttribute with
 * one or more names, and a TypedResolver built over the assembly of IUsbDeviceAdapter turns a name
 * into a class type. The service provider then supplies an instance of that type.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.DependencyInjection;

namespace SimOs.Core.Devices.Core;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
public class DeviceAdapterForAttribute : Attribute
{
    /// <summary>
    /// Every name passed is added to the list, so several names can point at the same adapter
    /// class.
    /// </summary>
    public DeviceAdapterForAttribute(params string[] names)
    {
        Names = new List<string>();
        Names.AddRange(names);
    }

    public List<string> Names { get; }
}

public class DeviceAdapterResolver
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ITypedResolver<IUsbDeviceAdapter, DeviceAdapterForAttribute, string> _typedResolver;

    public DeviceAdapterResolver(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
        _typedResolver = new TypedResolver<IUsbDeviceAdapter, DeviceAdapterForAttribute, string>(
            typeof(IUsbDeviceAdapter).Assembly,
            attribute => attribute.Names
        );
        _typedResolver.RegisterTypes();
    }

    public IUsbDeviceAdapter? GetDeviceAdapterForName(string? deviceName)
    {
        // A null or empty name returns null before the type lookup is consulted.
        if (string.IsNullOrEmpty(deviceName))
        {
            return null;
        }

        Type? type = _typedResolver.GetTypeForKey(deviceName);
        if (type is null)
        {
            return null;
        }

        // A name with no matching type returns null above; a matched type that is not registered
        // with the container makes GetRequiredService throw instead.
        return (IUsbDeviceAdapter?)_serviceProvider.GetRequiredService(type);
    }
}
