namespace SimOs.Core.CrashHandling
{
    /// <summary>
    /// Classifies how severe a reported crash is, driving which UI path handles it.
    /// </summary>
    public enum CrashSeverity
    {
        /// <summary>
        /// The crash is fatal and has left the process unstable; the user is shown a blocking fatal
        /// error dialog before exit.
        /// </summary>
        Fatal,

        /// <summary>
        /// The crash is non-fatal and the process can continue; the user is shown an informational
        /// dialog and the run continues.
        /// </summary>
        NonFatal
    }
}
