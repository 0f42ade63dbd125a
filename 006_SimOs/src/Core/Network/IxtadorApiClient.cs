/*
 * Fetches app, plugin and firmware update information and LED profiles from one fixed HTTPS host,
 * sending requests through the injected HttpClient via a RestClient held in a shared field. The
 * four update-info methods fetch plain text and hand it to ProcessUpdateInfoAsync, which turns
 * "key: value" lines into a dictionary, or null when the request fails or parsing throws. The
 * firmware list and profile methods deserialize typed data and report failure as an empty list,
 * null or false rather than by throwing from their own checks.
 */
using System.Net.Http;
using System.Text;

using SimOs.Core.Led.Profiles;
using SimOs.Core.Logging;
using SimOs.Core.Network.Rest;
using SimOs.Models;
using SimOs.Models.Enums;

using ILoggerAdapter = SimOs.Core.Logging.ILoggerAdapter;

namespace SimOs.Core.Network;

public class IxtadorApiClient : IFirmwareVersionCatalog
{
    /// <summary>
    /// Assembly version as a string, empty when the assembly carries no version; sent as the
    /// appVersion query value by both firmware methods.
    /// </summary>
    private static readonly string AppVersion = typeof(IxtadorApiClient).Assembly.GetName().Version?.ToString() ?? string.Empty;

    private readonly HttpClient _httpClient;
    private readonly ILoggerAdapter<IxtadorApiClient> _logger;
    /// <summary>
    /// Shared by every method: the version methods replace it on each call, while the profile
    /// methods create it only when no earlier call has, so they reuse whichever instance is there.
    /// </summary>
    private RestClient? _restClient;

    public IxtadorApiClient(HttpClient httpClient, ILoggerAdapter<IxtadorApiClient> logger)
    {
        _httpClient = httpClient;
        _logger = logger;
    }

    public async Task<Dictionary<string, string>?> GetLatestAppVersionAsync(string releaseType)
    {
        _restClient = new RestClient(new Uri("https://api.vendor.example"));

        RestRequest request = _restClient.Create("/api/v1/app/simos");
        // Unlike the other update-info methods, releaseType is added here even when empty or
        // whitespace.
        request.AddQueryString("releaseType", releaseType);

        RestResponse<string> response = await request.ExecuteGetAsync<string>(_httpClient).ConfigureAwait(false);

        return await ProcessUpdateInfoAsync(response).ConfigureAwait(false);
    }

    public async Task<Dictionary<string, string>?> GetLatestPluginVersionAsync(string releaseType)
    {
        _restClient = new RestClient(new Uri("https://api.vendor.example"));

        RestRequest request = _restClient.Create("/api/v1/plugin");
        if (!string.IsNullOrWhiteSpace(releaseType))
        {
            request.AddQueryString("releaseType", releaseType);
        }

        RestResponse<string> response = await request.ExecuteGetAsync<string>(_httpClient).ConfigureAwait(false);

        return await ProcessUpdateInfoAsync(response).ConfigureAwait(false);
    }

    public async Task<Dictionary<string, string>?> GetLatestSimOsPluginVersionAsync(string releaseType)
    {
        _restClient = new RestClient(new Uri("https://api.vendor.example"));

        RestRequest request = _restClient.Create("/api/v1/plugin/simos");
        if (!string.IsNullOrWhiteSpace(releaseType))
        {
            request.AddQueryString("releaseType", releaseType);
        }

        RestResponse<string> response = await request.ExecuteGetAsync<string>(_httpClient).ConfigureAwait(false);

        return await ProcessUpdateInfoAsync(response).ConfigureAwait(false);
    }

    public async Task<Dictionary<string, string>?> GetFirmwareVersionAsync(string deviceOsType, string releaseType)
    {
        _restClient = new RestClient(new Uri("https://api.vendor.example"));

        RestRequest request = _restClient.Create("/api/v1/firmware/{DEVICE_OS_TYPE}");
        // The device OS type goes into the path as given, and AppVersion is always sent as a query
        // value.
        request.AddUrlSegment("DEVICE_OS_TYPE", deviceOsType)
               .AddQueryString("appVersion", AppVersion);

        if (!string.IsNullOrWhiteSpace(releaseType))
        {
            request.AddQueryString("releaseType", releaseType);
        }

        RestResponse<string> response = await request.ExecuteGetAsync<string>(_httpClient).ConfigureAwait(false);

        return await ProcessUpdateInfoAsync(response).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<FirmwareVersionInfo>> GetAllFirmwareVersionsAsync(DeviceOsType deviceOsType)
    {
        try
        {
            _restClient = new RestClient(new Uri("https://api.vendor.example"));

            RestRequest request = _restClient.Create("/api/v1/firmware/{DEVICE_OS_TYPE}/versions");
            // The enum is sent as its numeric value, so a member whose value is 2 yields the path
            // /api/v1/firmware/2/versions.
            request.AddUrlSegment("DEVICE_OS_TYPE", ((int)deviceOsType).ToString())
                   .AddQueryString("appVersion", AppVersion);

            RestResponse<List<FirmwareVersionInfo>> response =
                await request.ExecuteGetAsync<List<FirmwareVersionInfo>>(_httpClient)
                             .ConfigureAwait(false);

            // Returns an empty array instead of null, so callers can enumerate the result without
            // a null check.
            if (!response.IsSuccessfulWithData || response.Data is null)
            {
                _logger.LogWarning("Failed to fetch firmware versions list. Status: {0}", response.StatusCode);
                return Array.Empty<FirmwareVersionInfo>();
            }

            return response.Data;
        }
        catch (Exception ex)
        {
            // Any exception, including network and deserialization errors, is logged by message
            // only and mapped to the same empty result as a failed status.
            _logger.LogError("Failed to fetch firmware versions: {0}", ex.Message);
            return Array.Empty<FirmwareVersionInfo>();
        }
    }

    public async Task<List<LedProfile>?> ListProfilesAsync()
    {
        _restClient ??= new RestClient(new Uri("https://api.vendor.example"));

        RestRequest request = _restClient.Create("/api/v1/profiles");

        RestResponse<List<LedProfile>> response = await request.ExecuteGetAsync<List<LedProfile>>(_httpClient).ConfigureAwait(false);

        // Null covers both an unsuccessful status and a missing body.
        return response.IsSuccessfulWithData ? response.Data : null;
    }

    public async Task<LedProfile?> DownloadProfileAsync(string profileId)
    {
        _restClient ??= new RestClient(new Uri("https://api.vendor.example"));

        RestRequest request = _restClient.Create("/api/v1/profiles/{id}");
        request.AddUrlSegment("id", profileId);

        RestResponse<LedProfile> response = await request.ExecuteGetAsync<LedProfile>(_httpClient).ConfigureAwait(false);

        return response.IsSuccessfulWithData ? response.Data : null;
    }

    public async Task<bool> UploadProfileAsync(LedProfile profile)
    {
        _restClient ??= new RestClient(new Uri("https://api.vendor.example"));

        RestRequest request = _restClient.Create("/api/v1/profiles");
        request.SetBody(profile);

        RestResponse<string> response = await request.ExecutePostAsync(_httpClient).ConfigureAwait(false);

        // Only the response's success flag decides the result; the response body is never read.
        return response.IsSuccessful;
    }

    /// <summary>
    /// Completes synchronously; the Task wrapper just lets callers await it like the network calls.
    /// </summary>
    private Task<Dictionary<string, string>?> ProcessUpdateInfoAsync(RestResponse<string> response)
    {
        if (!response.IsSuccessfulWithData)
        {
            return Task.FromResult<Dictionary<string, string>?>(null);
        }

        try
        {
            Dictionary<string, string> updateInfo = [];

            using MemoryStream stream = new(Encoding.UTF8.GetBytes(response.Data));
            using FileReader reader = new(stream);
            // Each string the reader yields is treated as one line of the response text.
            foreach (string line in reader)
            {
                // Splits at the first colon only, so "version: 1.2.3" gives key "version" and
                // value "1.2.3", and "note: a:b" gives key "note" and value "a:b".
                int separatorIndex = line.IndexOf(':');
                // Lines with no colon are skipped rather than treated as errors.
                if (separatorIndex >= 0)
                {
                    string key = line[..separatorIndex].Trim();
                    string value = line[(separatorIndex + 1)..].Trim();
                    // Indexer assignment means a repeated key keeps the value from its last line
                    // instead of throwing.
                    updateInfo[key] = value;
                }
            }

            return Task.FromResult<Dictionary<string, string>?>(updateInfo);
        }
        catch (Exception ex)
        {
            // Parse failures are logged by message and return null, the same result as an
            // unsuccessful request.
            _logger.LogError("Failed to process update information.\r\n{0}", ex.Message);
            return Task.FromResult<Dictionary<string, string>?>(null);
        }
    }
}
