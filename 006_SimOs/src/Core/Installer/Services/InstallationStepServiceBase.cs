/*
 * Base for installer steps: holds the logger, defaults to needing no admin rights and to always
 * being needed, and offers a SHA-256 file hash helper.
 */
#region Using Directives

using System.IO;
using System.Security.Cryptography;

using SimOs.Core.Logging;
using SimOs.Models;

#endregion

namespace SimOs.Core.Installer.Services;

public abstract class InstallationStepServiceBase : IInstallationStepService
{
    protected readonly ILoggerAdapter Logger;

    public abstract InstallerComponentFlags Flag { get; }

    public abstract Task ExecuteAsync(IProgress<ProgressReport> progress, CancellationToken cancellationToken);

    protected InstallationStepServiceBase(ILoggerAdapter logger)
    {
        Logger = logger;
    }

    public virtual bool RequiresAdmin => false;

    public bool ForceExecution { get; set; }

    /// <summary>
    /// The default reports every step as needed; a step with its own check overrides this.
    /// </summary>
    public virtual Task<bool> IsNeededAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(true);

    /// <summary>
    ///     Computes a SHA256 hash of a file for validation purposes.
    /// </summary>
    protected static string ComputeSha256(string filePath)
    {
        using FileStream stream = File.OpenRead(filePath);
        byte[] hash = SHA256.HashData(stream);
        // Uppercase hex, 64 characters for the 32-byte SHA-256 digest.
        return Convert.ToHexString(hash);
    }
}
