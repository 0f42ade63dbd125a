/*
 * Declares an importer that turns a stream into custom report entries.
 */
using System.Collections.Generic;
using System.IO;
using SimOs.Models;

namespace SimOs.Core.Importer;

public interface IReportImporter
{
    List<CustomReportEntry> Import(Stream fileStream);
}
