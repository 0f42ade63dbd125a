/*
 * Maps a navigation name to a page type: a fixed set of device link names all go to
 * UnifiedDevicePage, and any other name is matched case-insensitively against page class names
 * with a "Page" suffix.
 */
using SimOs.Views.Pages.Device;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace SimOs.Helpers
{
    internal static class NameToPageTypeConverter
    {
        /// <summary>
        /// Link names that route to a single UnifiedDevicePage.
        /// They bypass the name-based page lookup.
        /// </summary>
        private static readonly HashSet<string> UnifiedDeviceLinks = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "SimOsDeviceControls",
            "DfuDeviceControls",
            "LegacyDeviceControls",
            "UnifiedControllerControls",
            "BootloaderDeviceControls",
            "RecoveryDeviceControls"
        };

        /// <summary>
        /// Scanned once per process; subnamespaces such as the device pages are included.
        /// </summary>
        private static readonly Type[] pageTypes = Assembly.GetExecutingAssembly()
            .GetTypes()
            .Where(t => t.Namespace?.StartsWith("SimOs.Views.Pages") ?? false)
            .ToArray();

        public static Type? Convert(string pageName)
        {
            if (string.IsNullOrWhiteSpace(pageName))
                return null;

            var trimmed = pageName.Trim();
            if (UnifiedDeviceLinks.Contains(trimmed))
                return typeof(UnifiedDevicePage);

            // " Settings " becomes "settingspage", which matches a class named SettingsPage; with
            // no match the result is null.
            string normalizedName = trimmed.ToLower() + "page";

            return pageTypes
                .FirstOrDefault(singlePageType => singlePageType.Name.ToLower() == normalizedName);
        }
    }
}
