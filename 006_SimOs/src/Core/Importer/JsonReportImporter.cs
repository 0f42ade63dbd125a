/*
 * Reads the whole stream as text and deserializes it as a JSON array of CustomReportEntry.
 */
using System.IO;
using Newtonsoft.Json;
using SimOs.Core.Installer.Api;
using SimOs.Core.Logging;
using SimOs.Models;

namespace SimOs.Core.Importer;

[ReportImporterName(".json")]
[ServiceRegistration(Lifetime.Singleton)]
public class JsonReportImporter : IReportImporter
{
    private readonly ILoggerAdapter<JsonReportImporter> _logger;

    public JsonReportImporter(ILoggerAdapter<JsonReportImporter> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public List<CustomReportEntry> Import(Stream fileStream)
    {
        // Disposing the reader also closes the stream passed in.
        using var reader = new StreamReader(fileStream);
        var jsonContent = reader.ReadToEnd();
        // A JSON null deserializes to null, which is replaced with an empty list, so callers never
        // receive null.
        return JsonConvert.DeserializeObject<List<CustomReportEntry>>(jsonContent) ?? new List<CustomReportEntry>();
    }
}
