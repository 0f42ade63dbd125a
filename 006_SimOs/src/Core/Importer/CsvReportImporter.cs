/*
 * Parses a CSV stream that has no header row into a list of CustomReportEntry records, using
 * invariant culture for numbers and dates.
 */
using System.Globalization;
using System.IO;
using CsvHelper;
using CsvHelper.Configuration;
using SimOs.Core.Installer.Api;
using SimOs.Core.Logging;
using SimOs.Models;

namespace SimOs.Core.Importer;

[ReportImporterName(".csv")]
[ServiceRegistration(Lifetime.Singleton)]
public class CsvReportImporter : IReportImporter
{
    private readonly ILoggerAdapter<CsvReportImporter> _logger;

    public CsvReportImporter(ILoggerAdapter<CsvReportImporter> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public List<CustomReportEntry> Import(Stream fileStream)
    {
        var config = new CsvConfiguration(CultureInfo.InvariantCulture)
        {
            HasHeaderRecord = false,
        };

        using var reader = new StreamReader(fileStream);
        using var csv = new CsvReader(reader, config);

        // GetRecords is lazy, so ToList reads every row before the readers are disposed. Disposing
        // them also closes the caller's stream.
        return csv.GetRecords<CustomReportEntry>().ToList();
    }
}
