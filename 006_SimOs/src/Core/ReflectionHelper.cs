/*
 * Finds the concrete, non-interface types in an assembly that are assignable to a given type,
 * skipping types that fail to load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace SimOs.Core
{
    internal static class ReflectionHelper
    {
        public static IEnumerable<TypeInfo> GetAssignableTypesForAssembly<TType>(Assembly assembly)
        {
            if (assembly == null) throw new ArgumentNullException(nameof(assembly));
            return from typeInfo in GetLoadableDefinedTypes(assembly)
                   where typeInfo != null && !typeInfo.IsInterface && !typeInfo.IsAbstract && typeof(TType).IsAssignableFrom(typeInfo)
                   select typeInfo;
        }

        private static IEnumerable<TypeInfo> GetLoadableDefinedTypes(Assembly assembly)
        {
            try
            {
                return assembly.DefinedTypes;
            }
            catch (ReflectionTypeLoadException ex)
            {
                // The exception's Types array holds null for each type that failed to load; those
                // are dropped and the rest are kept.
                return from t in ex.Types where t != null select t.GetTypeInfo();
            }
        }
    }
}
