#nullable enable
using System.Collections.Generic;
using System.IO;
using System.Security;

namespace SimOs.Shared
{
    /// <summary>
    /// Known DFU driver service names and STM32 patterns for SimOS drivers.
    /// </summary>
    public static class DriverConstants
    {
        /// <summary>
        /// Known conflicting filter driver service names that block WinUSB binding.
        /// </summary>
        public static readonly IReadOnlyList<string> ConflictingServices = new[]
        {
            "tmInstall",
            "tmhinstall",
            "GuiSTDFUDev"
        };

        /// <summary>
        /// Expected service name after successful WinUSB binding.
        /// </summary>
        public const string ExpectedDfuService = "WinUSB";

        /// <summary>
        /// Product string patterns for probe identification.
        /// </summary>
        public static readonly IReadOnlyList<string> StmPatterns = new[]
        {
            "stm32bootloader",
            "stm_dfu",
            "stmicroelectronics"
        };


        /// <summary>
        /// Returns true only for an exact, case-insensitive match against ConflictingServices; a
        /// substring or prefix of a listed name does not count.
        /// </summary>
        public static bool IsConflictingService(string? serviceName)
        {
            // Null, empty or whitespace-only names are never conflicting, so callers can pass an
            // unread service value straight through.
            if (string.IsNullOrWhiteSpace(serviceName))
            {
                return false;
            }

            foreach (var conflicting in ConflictingServices)
            {
                if (string.Equals(conflicting, serviceName, System.StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// WinUSB-safe STM DFU vendor ID.
        /// </summary>
        public const ushort DfuVendorId = 0x0483;

        /// <summary>
        /// WinUSB-safe STM DFU product ID.
        /// </summary>
        public const ushort DfuProductId = 0xDF11;

        /// <summary>
        /// Shared driver-service suspension journal path. This is not a runtime config
        /// exception: both Setup and Service must see the same interrupted-repair state.
        /// </summary>
        public static string ServiceSuspensionJournalPath { get; } = Path.GetFullPath(
            Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData),
                "IXTADOR simOS",
                "driver-service-suspension.json"));
    }
}
