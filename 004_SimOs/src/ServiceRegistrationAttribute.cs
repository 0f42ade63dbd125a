namespace SimOs;

using System;

/// <summary>
/// This attribute is used to mark a class for service registration
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
public sealed class ServiceRegistrationAttribute : Attribute
{
    /// <summary>
    /// The type of service registration to be performed
    /// This is used to determine the lifetime of the service
    /// </summary>
    public Lifetime ServiceRegistrationType { get; }

    /// <summary>
    /// Whether or not to register the interfaces of the service
    /// </summary>
    public bool RegisterInterfaces { get; }

    /// <summary>
    /// The type of the service.
    /// </summary>
    public Type? ServiceType { get; set; }

    /// <summary>
    /// Registration key for the service.
    /// </summary>
    public string? Key { get; set; }

    /// <summary>
    /// Every parameter is optional, so a bare [ServiceRegistration] means Transient, no interface
    /// registration, no explicit service type and no key.
    /// </summary>
    public ServiceRegistrationAttribute(Lifetime serviceRegistrationType = Lifetime.Transient, bool registerInterfaces = false,
                                        Type? serviceType = null, string? key = null)
    {
        ServiceRegistrationType = serviceRegistrationType;
        RegisterInterfaces      = registerInterfaces;
        // ServiceType and Key keep public setters, so a named argument can replace the value given
        // to the constructor.
        ServiceType             = serviceType;
        Key = key;
    }
}
