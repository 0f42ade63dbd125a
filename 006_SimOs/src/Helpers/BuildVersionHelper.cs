/*
 * Formats the executing assembly's version as Major.Minor.Build, optionally followed by a
 * build-type tag decoded from the revision number.
 */
using System;

namespace SimOs.Helpers;

public static class BuildVersionHelper
{
    private static readonly Version? _version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;

    /// <summary>
    /// Gets the current release version as a dotted string (Major.Minor.Build, e.g. 1.6.9).
    /// </summary>
    /// <param name="includeBuildType">If true, appends the build type
    /// (e.g. 1.6.9-alpha3 or 1.7.0-stable).</param>
    public static string GetReleaseString(bool includeBuildType = true)
    {
        // No assembly version yields an empty string either way.
        if (_version == null)
            return string.Empty;

        var baseVersion = $"{_version.Major}.{_version.Minor}.{_version.Build}";

        if (!includeBuildType)
            return baseVersion;

        var buildType = GetBuildTypeShort(_version.Revision);
        return $"{baseVersion}-{buildType}";
    }

    internal static string GetBuildTypeShort(int revision)
    {
        // Revision 10003 pads to "10003": code '1', number 3, giving "alpha3"; revision 7 gives
        // "00007" and "stable"; an unset revision of -1 gives "-00001", which also falls to
        // "stable".
        var versionString = revision.ToString("D5");
        var typeCode = versionString[0];
        int buildNumber = typeCode == '0' ? 0 : int.Parse(versionString.Substring(1));

        var buildType = typeCode switch
        {
            '1' => $"alpha{buildNumber}",
            '2' => $"beta{buildNumber}",
            '3' => $"rc{buildNumber}",
            '4' => $"dev{buildNumber}",
            _ => "stable"
        };
        return buildType;
    }
}
