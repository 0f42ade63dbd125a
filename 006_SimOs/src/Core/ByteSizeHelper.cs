/*
 * Formats a byte count as text with two decimals and a unit suffix, stepping by powers of 1000 or
 * 1024 and taking the suffix from a storage or network table.
 */
using SimOs.Models.Enums;

namespace SimOs.Core;

public static class ByteSizeHelper
{
	private static readonly string[] binaryStoragePrefixes = ["B", "KiB", "MiB", "GiB", "TiB"];
	private static readonly string[] decimalStoragePrefixes = ["B", "KB", "MB", "GB", "TB"];
	private static readonly string[] binarySpeedPrefixes = ["b", "Kib", "Mib", "Gib", "Tib"];
	private static readonly string[] decimalSpeedPrefixes = ["b", "Kb", "Mb", "Gb", "Tb"];

	/// <summary src="docs/SimOs.Core/ByteSizeHelper.xml" path="//member[@name='M:SimOs.Core.ByteSizeHelper.ToString(System.Double,SimOs.Models.Enums.ByteSizeSystem,SimOs.Models.Enums.ByteSizeMode)']/*" />
	public static string ToString(double bytes, ByteSizeSystem system = ByteSizeSystem.Decimal, ByteSizeMode mode = ByteSizeMode.Storage)
	{
		string res = string.Empty;

		var factor = system == ByteSizeSystem.Decimal ? 1000 : 1024;
		var value = bytes;
		var power = 0;

		// Divides until the value drops below one factor, counting the steps in power. Decimal
		// 1,500,000 goes to 1500, then 1.5 at power 2, giving "1.50 MB". Binary 1536 gives "1.50
		// KiB".
		while (value >= factor)
		{
			value /= factor;
			power++;
		}

		// Network mode keeps the same number and only swaps in the lowercase b suffixes. Values
		// below the factor, negatives included, stay at power 0.
		if (system == ByteSizeSystem.Decimal)
		{
			res = mode == ByteSizeMode.Network
			 ? $"{value:N2} {decimalSpeedPrefixes[power]}"
			 : $"{value:N2} {decimalStoragePrefixes[power]}";
		}
		else
		{
			res = mode == ByteSizeMode.Network
			 ? $"{value:N2} {binarySpeedPrefixes[power]}"
			 : $"{value:N2} {binaryStoragePrefixes[power]}";
		}

		return res;
	}
}
