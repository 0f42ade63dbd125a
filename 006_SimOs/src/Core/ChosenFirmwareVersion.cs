/*
 * Turns the firmware version the user picked into a string dictionary for the update, and parses
 * its version text.
 */
using System;
using System.Collections.Generic;
using SimOs.Models;

namespace SimOs.Core
{
	internal static class ChosenFirmwareVersion
	{
		// Map user's choice to UpdateInfo dict
		internal static Dictionary<string, string> ToUpdateInfo(FirmwareVersionInfo chosen)
		{
			// The file name is cut to its last path part, falling back to "firmware.hex". A
			// missing checksum becomes an empty string.
			return new Dictionary<string, string>
			{
				["File"] = DownloadPath.SanitizeFileName(chosen.FileName, DownloadPath.DefaultFirmwareFileName),
				["Link"] = chosen.DownloadUrl,
				["SHA256"] = chosen.Checksum ?? string.Empty,
				["Version"] = chosen.Version,
			};
		}

		// Convert "1.4.1" to version number
		internal static Version? ParseVersion(FirmwareVersionInfo chosen)
			=> System.Version.TryParse(chosen.Version, out var v) ? v : null;
	}
}
