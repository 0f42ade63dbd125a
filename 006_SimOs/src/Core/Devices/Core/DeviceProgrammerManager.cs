/*
 * Resolves a programmer name to an IDeviceProgrammer instance. Each programmer class names itself
 * once through DeviceProgrammerNameAttribute, the TypedResolver maps that name to the class type,
 * and the service provider supplies the instance.
 */
using System;
using Microsoft.Extensions.DependencyInjection;

namespace SimOs.Core.Devices.Core;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
public class DeviceProgrammerNameAttribute : Attribute
{
    public DeviceProgrammerNameAttribute(string programmerName)
    {
        ProgrammerName = programmerName;
    }

    public string ProgrammerName { get; set; }
}

public class DeviceProgrammerResolver
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ITypedResolver<IDeviceProgrammer, DeviceProgrammerNameAttribute, string> _typedResolver;

    public DeviceProgrammerResolver(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
        // Each attribute contributes exactly one key, wrapped in a collection to fit the
        // resolver's key selector.
        _typedResolver = new TypedResolver<IDeviceProgrammer, DeviceProgrammerNameAttribute, string>(
            typeof(IDeviceProgrammer).Assembly,
            attribute => [attribute.ProgrammerName]
        );
        _typedResolver.RegisterTypes();
    }

    /// <summary>
    /// An unknown name returns null; a name whose type is not registered with the container makes
    /// GetRequiredService throw.
    /// </summary>
    public IDeviceProgrammer? GetDeviceProgrammerForName(string programmerName)
    {
        Type? type = _typedResolver.GetTypeForKey(programmerName);
        if (type is null)
        {
            return null;
        }

        return (IDeviceProgrammer?)_serviceProvider.GetRequiredService(type);
    }
}
