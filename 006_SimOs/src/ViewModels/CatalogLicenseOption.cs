namespace SimOs.ViewModels;

/// <summary>
/// One selectable content licence — the offered CC options plus ARR.
/// </summary>
/// <param name="Id">The catalog licence identifier.</param>
/// <param name="Label">The localised display label.</param>
/// <param name="Tooltip">The localised plain-language tooltip.</param>
public sealed record CatalogLicenseOption(string Id, string Label, string Tooltip)
{
    /// <summary>
    /// The offered licences, in display order.
    /// </summary>
    public static IReadOnlyList<CatalogLicenseOption> All { get; } =
    [
        new("cc-by-4.0", Resources.Strings.SharingStrings.Publish_License_CcBy_Label, Resources.Strings.SharingStrings.Publish_License_CcBy_Tooltip),
        new("cc-by-nc-4.0", Resources.Strings.SharingStrings.Publish_License_CcByNc_Label, Resources.Strings.SharingStrings.Publish_License_CcByNc_Tooltip),
        new("cc-by-nd-4.0", Resources.Strings.SharingStrings.Publish_License_CcByNd_Label, Resources.Strings.SharingStrings.Publish_License_CcByNd_Tooltip),
        new("arr", Resources.Strings.SharingStrings.Publish_License_Arr_Label, Resources.Strings.SharingStrings.Publish_License_Arr_Tooltip),
    ];
}
