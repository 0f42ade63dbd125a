using System.Security.Cryptography;
using System.Text.Json;
using SimOs.Core.Logging;

namespace SimOs.Services.Account;

/// <summary>What is kept between runs for a signed-in account.</summary>
public sealed record StoredAccount(string RefreshToken, Guid? AccountId, string? Email);

/// <summary>Keeps the account's refresh token on disk, encrypted for the current Windows user (DPAPI).</summary>
public sealed class DpapiTokenStore
{
    private static readonly byte[] Entropy = "IXTADOR simOS account"u8.ToArray();
    private readonly ILoggerAdapter? _logger;
    private readonly object _gate = new();

    public DpapiTokenStore(ILoggerAdapter<DpapiTokenStore>? logger = null)
        : this(DefaultFilePath(), logger)
    {
    }

    internal DpapiTokenStore(string filePath, ILoggerAdapter? logger)
    {
        FilePath = filePath;
        _logger = logger;
    }

    public string FilePath { get; }

    public static string DefaultFilePath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "IXTADOR simOS",
        "account",
        "tokens.bin");

    /// <summary>The stored account, or null when there is none or it cannot be read.</summary>
    public StoredAccount? Load()
    {
        lock (_gate)
        {
            try
            {
                if (!File.Exists(FilePath))
                    return null;
                byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), Entropy, DataProtectionScope.CurrentUser);
                return JsonSerializer.Deserialize<StoredAccount>(plain) is { RefreshToken.Length: > 0 } stored ? stored : null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or JsonException or PlatformNotSupportedException)
            {
                _logger?.LogWarning("The stored account could not be read ({0})", ex.GetType().Name);
                return null;
            }
        }
    }

    public void Save(StoredAccount account)
    {
        ArgumentNullException.ThrowIfNull(account);
        lock (_gate)
        {
            byte[] secret = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(account), Entropy, DataProtectionScope.CurrentUser);
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            string temporary = FilePath + ".tmp";
            File.WriteAllBytes(temporary, secret);
            File.Move(temporary, FilePath, overwrite: true);
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            try
            {
                File.Delete(FilePath);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger?.LogWarning("The stored account could not be removed ({0})", ex.GetType().Name);
            }
        }
    }
}
