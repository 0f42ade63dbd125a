using System;
using System.Globalization;

namespace SimOs.Services.Sharing;

/// <summary>
/// How a profile's id is shown wherever no entry name fits — the library entries
/// the install picker and the card's insert picker list are labelled alike.
/// The last eight digits of the 32-hex encoding: a shared-out Led profile
/// carries an 8-digit random low part, so the shown characters are random.
/// </summary>
internal static class ProfileIdDisplay
{
    private const int ShortLength = 8;

    /// <summary>
    /// The id's dash-free tail, lower-case.
    /// </summary>
    public static string Short(Guid id)
    {
        // The "N" format gives 32 lower-case hex digits with no dashes.
        var hex = id.ToString("N", CultureInfo.InvariantCulture);
        // Keeps the last 8 characters; for example, an id ending "...9f3a12bc" is shown as
        // "9f3a12bc".
        return hex[^ShortLength..];
    }
}
