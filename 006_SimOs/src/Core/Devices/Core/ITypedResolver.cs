using System;

namespace SimOs.Core.Devices.Core;

/// <summary>
/// Core resolver contract for device subtype discovery: resolves an instance type for a key via an
/// attribute-bearing registration.
/// </summary>
public interface ITypedResolver<TBaseType, TAttributeType, in TKey>
where TAttributeType : Attribute
{
    /// <summary>
    /// Returns the type registered for the key; registrations come from RegisterTypes.
    /// </summary>
    Type GetTypeForKey(TKey key);
    void RegisterTypes();
}
