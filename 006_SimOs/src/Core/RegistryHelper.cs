/*
 * Wraps the Windows registry with small read, write and delete helpers, each opening the requested
 * hive in the 64-bit view on a 64-bit OS and in the 32-bit view otherwise. A blank path or value
 * name turns every helper into a no-op, returning false or null where a result is expected, and a
 * missing subkey is tolerated rather than thrown.
 */
using System;
using Microsoft.Win32;

namespace SimOs.Core
{
    public static class RegistryHelper
    {
        public static bool KeyExists(RegistryHive registryHive, string path)
        {
            if (String.IsNullOrWhiteSpace(path))
                return false;

            // The base key is disposed when the block ends; choosing the view explicitly means a
            // 32-bit process on a 64-bit OS still reads the 64-bit entries.
            using (RegistryKey localMachine = (Environment.Is64BitOperatingSystem)
                ? RegistryKey.OpenBaseKey(registryHive, RegistryView.Registry64)
                : RegistryKey.OpenBaseKey(registryHive, RegistryView.Registry32))
            {
                return localMachine.OpenSubKey(path) != null;
            }
        }

        /// <summary>
        /// Returns null for a blank path or name and null when the subkey is missing, but
        /// defaultValue when the key exists and lacks the value.
        /// </summary>
        public static object GetValue(RegistryHive registryHive, string path, string valueName, object defaultValue = null)
        {
            if (String.IsNullOrWhiteSpace(path) || String.IsNullOrWhiteSpace(valueName))
                return null;

            using (RegistryKey localMachine = (Environment.Is64BitOperatingSystem)
                ? RegistryKey.OpenBaseKey(registryHive, RegistryView.Registry64)
                : RegistryKey.OpenBaseKey(registryHive, RegistryView.Registry32))
            {
                return localMachine.OpenSubKey(path)?.GetValue(valueName, defaultValue);
            }
        }

        public static void SetValue(RegistryHive registryHive, string path, string valueName, object value, RegistryValueKind valueKind = RegistryValueKind.String)
        {
            if (String.IsNullOrWhiteSpace(path) || String.IsNullOrWhiteSpace(valueName) || value == null)
                return;

            using (RegistryKey localMachine = (Environment.Is64BitOperatingSystem)
                ? RegistryKey.OpenBaseKey(registryHive, RegistryView.Registry64)
                : RegistryKey.OpenBaseKey(registryHive, RegistryView.Registry32))
            {
                // Opened writable; a missing subkey is not created, so the write is skipped
                // without error.
                var pathKey = localMachine.OpenSubKey(path, true);
                if (pathKey == null)
                    return;

                pathKey.SetValue(valueName, value, valueKind);
            }
        }

        public static void DeleteValue(RegistryHive registryHive, string path, string valueName)
        {
            if (String.IsNullOrWhiteSpace(path) || String.IsNullOrWhiteSpace(valueName))
                return;

            using (RegistryKey localMachine = (Environment.Is64BitOperatingSystem)
                ? RegistryKey.OpenBaseKey(registryHive, RegistryView.Registry64)
                : RegistryKey.OpenBaseKey(registryHive, RegistryView.Registry32))
            {
                var pathKey = localMachine.OpenSubKey(path, true);
                if (pathKey == null)
                    return;

                // Passing false makes a value that does not exist a no-op instead of an exception.
                pathKey.DeleteValue(valueName, false);
            }
        }

        public static void DeleteKey(RegistryHive registryHive, string path)
        {
            if (String.IsNullOrWhiteSpace(path))
                return;

            using (RegistryKey localMachine = (Environment.Is64BitOperatingSystem)
                ? RegistryKey.OpenBaseKey(registryHive, RegistryView.Registry64)
                : RegistryKey.OpenBaseKey(registryHive, RegistryView.Registry32))
            {
                // Removes the key with all its subkeys; false makes a missing key a no-op.
                localMachine.DeleteSubKeyTree(path, false);
            }
        }
    }
}
