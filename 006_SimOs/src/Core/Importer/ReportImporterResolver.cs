/*
 * Maps file extensions to report importer types found by reflection and resolves an importer for a
 * given extension. The constructor scans every assembly loaded at that moment for IReportImporter
 * types that carry ReportImporterNameAttribute. GetReportImporterForExtension then resolves the
 * matching type from a new service scope.
 */
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using SimOs.Core.Installer.Api;

namespace SimOs.Core.Importer;

[ServiceRegistration(Lifetime.Scoped)]
public class ReportImporterResolver
{
    private readonly IServiceScopeFactory _serviceScopeFactory;
    /// <summary>
    /// Keys are compared case-sensitively with the default comparer, so "csv", ".csv" and "CSV" are
    /// different entries.
    /// </summary>
    private readonly Dictionary<string, Type> _reportImporterTypes = new();

    public ReportImporterResolver(IServiceScopeFactory serviceScopeFactory)
    {
        _serviceScopeFactory = serviceScopeFactory;
        RegisterReportImporters();
    }

    public IReportImporter GetReportImporterForExtension(string fileExtension)
    {
        // The match must be exact, and an extension with no registered importer yields null
        // instead of an exception.
        if (_reportImporterTypes.TryGetValue(fileExtension, out var importerType))
        {
            using var scope = _serviceScopeFactory.CreateScope();
            return (IReportImporter)scope.ServiceProvider.GetRequiredService(importerType);
        }
        return null;
    }

    private void RegisterReportImporters()
    {
        var assignableTypes = AppDomain.CurrentDomain.GetAssemblies().SelectMany(assembly => ReflectionHelper.GetAssignableTypesForAssembly<IReportImporter>(assembly));

        foreach (var type in assignableTypes)
        {
            var conversionTypeAttribute = type.GetCustomAttribute<ReportImporterNameAttribute>();
            if (conversionTypeAttribute != null)
            {
                // If two types declare the same extension, the one enumerated last overwrites the
                // earlier entry.
                _reportImporterTypes[conversionTypeAttribute.FileExtension] = type.AsType();
            }
        }
    }
}
