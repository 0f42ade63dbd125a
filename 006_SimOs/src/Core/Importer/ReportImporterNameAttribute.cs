/*
 * Tags a class with a file-extension string, as the importers do with ".csv" and ".json".
 */
namespace SimOs.Core.Importer;

[AttributeUsage(AttributeTargets.Class)]
public class ReportImporterNameAttribute : Attribute
{
    public ReportImporterNameAttribute(string fileExtension)
    {
        FileExtension = fileExtension;
    }

    public string FileExtension { get; set; }
}
