using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using System.Reflection;

namespace SimOs.Core.Devices.Core;

/// <summary>
/// Base interface for device resolvers that map attribute keys (such as device names) to types.
/// </summary>
/// <typeparam name="TBaseType">The base type that candidate classes must implement or inherit from.</typeparam>
/// <typeparam name="TAttributeType">The attribute type used for filtering and keying (must derive from System.Attribute).</typeparam>
/// <typeparam name="TKey">The type of the lookup key extracted from the attribute.</typeparam>
public interface ITypedResolver<in TBaseType, TAttributeType, TKey>
    where TAttributeType : Attribute
{
    /// <summary>
    /// Looks up the registered type associated with a given key.
    /// </summary>
    /// <param name="key">The key to resolve to a type.</param>
    /// <returns>The registered type if found; otherwise null.</returns>
    Type? GetTypeForKey(TKey key);

    /// <summary>
    /// Scans for candidate types and registers them by key.
    /// </summary>
    void RegisterTypes();
}

/// <summary>
/// Generic resolver that registers types implementing a base type and annotated with a specific attribute,
/// mapping attribute properties to lookup keys.
/// </summary>
/// <typeparam name="TBaseType">The base type that candidate classes must implement or inherit from.</typeparam>
/// <typeparam name="TAttributeType">The attribute type that candidate classes must declare (must derive from Attribute).</typeparam>
/// <typeparam name="TKey">The type of the key extracted from attribute properties (e.g., string, Guid, int).</typeparam>
/// <remarks>
/// <para>It uses reflection to scan a target assembly for classes that:</para>
/// <list type="bullet">
///  <item>Are assignable to `TBaseType`</item>
///  <item>Have the `TAttributeType` attribute applied</item>
/// </list>
/// <para>Extracted keys from the attribute are registered in a dictionary for fast O(1) type resolution by key.</para>
/// </remarks>
public class TypedResolver<TBaseType, TAttributeType, TKey>(
    Assembly assembly,
    Func<TAttributeType, IEnumerable<TKey>> keySelector
) : ITypedResolver<TBaseType, TAttributeType, TKey>
    where TAttributeType : Attribute
{
    /// <summary>
    /// Keyed by attribute value; a later type with the same key overwrites the earlier one, so the
    /// last registered type wins.
    /// </summary>
    private readonly Dictionary<TKey, Type> _typeDictionary = new();

    /// <summary>
    /// A null key returns null instead of throwing, since Dictionary lookups reject null keys.
    /// </summary>
    public Type? GetTypeForKey(TKey key) => 
        key is null ? null : _typeDictionary.GetValueOrDefault(key);

    /// <summary>
    /// Scans the assembly and registers all types that match the criteria:
    /// - Type is assignable to TBaseType
    /// - Type has the TAttributeType attribute
    /// Then maps attribute properties to keys using the keySelector.
    /// </summary>
    /// <remarks>
    /// After this call, use GetTypeForKey to resolve types.
    /// </remarks>
    public void RegisterTypes()
    {
        // The filter checks assignability and the attribute; abstract types and interfaces that
        // carry the attribute are not excluded here.
        var candidateTypes = GetLoadableTypes(assembly)
            .Where(t => typeof(TBaseType).IsAssignableFrom(t) && t.GetCustomAttribute<TAttributeType>() != null);
        foreach (var type in candidateTypes)
        {
            var attribute = type.GetCustomAttribute<TAttributeType>();
            // The attribute is never null here because the Where clause already required it.
            var keys = keySelector(attribute!);

            // One attribute may yield several keys, each mapped to the same type; an empty key
            // list registers nothing.
            foreach (var key in keys)
            {
                // The indexer is used instead of Add so duplicate keys overwrite rather than
                // throw. Calling RegisterTypes twice is therefore harmless.
                _typeDictionary[key] = type;
            }
        }
    }

    private static IEnumerable<Type> GetLoadableTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            // When some types fail to load, the ones that did load are still scanned; null entries
            // mark the failures and are dropped.
            return ex.Types.Where(t => t != null)!;
        }
    }
}
