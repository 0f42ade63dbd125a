/*
 * Renders a size in bytes as a two-decimal number with a unit, dividing by 1000 or 1024 and
 * picking storage-style or network-style unit labels.
 */
using SimOs.Models.Enums;

namespace SimOs.Helpers
{
    public static class ByteSizeHelper
    {
        private static readonly string[] binaryStoragePrefixes = { "B", "KiB", "MiB", "GiB", "TiB" };
        private static readonly string[] decimalStoragePrefixes = { "B", "KB", "MB", "GB", "TB" };
        private static readonly string[] binarySpeedPrefixes = { "b", "Kib", "Mib", "Gib", "Tib" };
        private static readonly string[] decimalSpeedPrefixes = { "b", "Kb", "Mb", "Gb", "Tb" };

        public static string ToString(
            double bytes,
            ByteSizeSystem system = ByteSizeSystem.Decimal,
            ByteSizeMode mode = ByteSizeMode.Storage)
        {
            var baseUnit = system == ByteSizeSystem.Decimal ? 1000 : 1024;
            

            double value = bytes;
            int unitIndex = 0;

            // Each division moves up one unit: 1,500,000 in decimal becomes 1500, then 1.5, so
            // unitIndex 2 selects MB and the result is "1.50 MB".
            while (value >= baseUnit)
            {
                value /= baseUnit;
                unitIndex++;
            }

            // Select appropriate prefix based on system and mode
            string[] prefixes;
            if (system == ByteSizeSystem.Decimal)
            {
                // Network mode changes only the labels, to lowercase-b bit units; the number
                // itself is not rescaled.
                prefixes = mode == ByteSizeMode.Network ? decimalSpeedPrefixes : decimalStoragePrefixes;
            }
            else
            {
                prefixes = mode == ByteSizeMode.Network ? binarySpeedPrefixes : binaryStoragePrefixes;
            }

            return $"{value:N2} {prefixes[unitIndex]}";
        }
    }
}
