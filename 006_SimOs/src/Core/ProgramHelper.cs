using SimOs.Models;
using InstalledProgram = SimOs.Shared.InstalledProgram;
using SharedProgramHelper = SimOs.Shared.ProgramHelper;

namespace SimOs.Core
{
    public static class ProgramHelper
    {
        /// <summary>
        /// Passes straight to the shared helper; any matching rules are those of the shared code.
        /// </summary>
        public static bool IsInstalledByName(string nameSubstring) => SharedProgramHelper.IsInstalledByName(nameSubstring);

        public static bool IsInstalled(Func<InstalledProgram, bool> predicate) => Enumerate().Any(predicate);

        /// <summary>
        /// Lazy: the shared enumeration runs again each time the result is iterated, and each item
        /// is copied into a new InstalledProgram record.
        /// </summary>
        public static IEnumerable<InstalledProgram> Enumerate() => from p in SharedProgramHelper.Enumerate() select new InstalledProgram(p.DisplayName, p.DisplayVersion, p.Publisher, p.UninstallString, p.QuietUninstallString, p.InstallLocation, p.Hive, p.View, p.SubkeyPath);
    }
}
