/*
 * Registers one shared ReportImporterResolver and the IReportImporter types the reflection helper
 * finds in the given assembly with the dependency injection container.
 */
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace SimOs.Core.Importer;

internal static class ReportImporterExtensions
{
    public static void AddReportImporters(this IServiceCollection services, Assembly assembly)
    {
        services.TryAddSingleton<ReportImporterResolver>();
        // enumerate all IReportImporter and register as transient
        foreach (var type in ReflectionHelper.GetAssignableTypesForAssembly<IReportImporter>(assembly))
        {
            // Each type is registered under its concrete type rather than as IReportImporter, and
            // TryAdd skips types already registered, so repeated calls add no duplicates.
            services.TryAddTransient(type);
        }
    }
}
