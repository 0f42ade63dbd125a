/*
 * One label and value, rendered as a row of the import confirmation list.
 */
namespace SimOs.Services
{
    public sealed record LegacySettingRow(string Label, string Value);
}
