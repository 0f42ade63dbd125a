using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using SimOs.Core.Logging;

namespace SimOs.Core.Display;

/// <summary>
/// One SimHub device instance as reported by <c>/api/Devices/List</c>.
/// </summary>
/// <param name="InstanceId">The unique instance identifier SimHub uses for enable/disable calls.</param>
/// <param name="DeviceTypeName">The SimHub device type, e.g. "HakchiOSD".</param>
/// <param name="IsEnabled">Whether this instance reports as enabled, or <c>null</c> if not reported.</param>
public readonly record struct SimHubDeviceInstance(string InstanceId, string DeviceTypeName, bool? IsEnabled);

/// <summary>
/// SimHub's local REST control surface, used to switch between the native Hakchi OSD
/// device and the SimOS-owned <c>LandeTor</c> instances.
/// </summary>
/// <remarks>
/// SimHub's API is undocumented and not authenticated: <c>GET /api/method</c> alone invokes a
/// method (unlike real REST), and list responses are wrapped as
/// <c>{ "Status": "ok", "Description": …, "Value": … }</c> with a device's fields nested under
/// <c>Value</c>. The response schema is read defensively because it is not a public contract.
/// Every operation returns <c>null</c>/<c>false</c> when SimHub is unreachable or its response is
/// unrecognised — callers must treat SimHub as optional and degrade gracefully.
/// </remarks>
[ServiceRegistration(Lifetime.Singleton, ServiceType = typeof(ISimHubDeviceApi))]
public partial class SimHubDeviceApi : ISimHubDeviceApi
{
    private const string DefaultBaseAddress = "http://127.0.0.1:8888/";
    private const string ListRoute = "api/Devices/List";
    private const string DisableRoute = "api/Devices/DisableDevice/";
    private const string EnableRoute = "api/Devices/EnableDevice/";

    // JSON field names of one device entry, matched case-insensitively like the endpoints.
    // Both variants of the enabled flag are accepted.
    private const string InstanceIdProperty = "InstanceId";
    private const string DeviceTypeNameProperty = "DeviceTypeName";
    private const string IsEnabledProperty = "IsEnabled";
    private const string EnabledProperty = "Enabled";

    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(2);

    private readonly ILoggerAdapter<SimHubDeviceApi> _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="SimHubDeviceApi"/> class.
    /// </summary>
    public SimHubDeviceApi(ILoggerAdapter<SimHubDeviceApi> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// The SimHub REST base address. Virtual so tests can point the client at a local test server.
    /// </summary>
    protected virtual string BaseAddress => DefaultBaseAddress;

    /// <inheritdoc />
    public async Task<IReadOnlyList<SimHubDeviceInstance>?> ListDevicesAsync(
        CancellationToken cancellationToken = default)
    {
        string? responseBody = await SendAsync(ListRoute, cancellationToken).ConfigureAwait(false);
        if (responseBody is null)
        {
            return null;
        }

        try
        {
            // Only malformed JSON returns null here; a parsable body with no matching entries
            // yields an empty list.
            JsonNode? root = JsonNode.Parse(responseBody);

            var instances = new List<SimHubDeviceInstance>();
            // Matching by shape means any object holding a non-blank InstanceId and a string
            // DeviceTypeName counts, at any depth.
            CollectInstances(root, instances);
            return instances;
        }
        catch (System.Text.Json.JsonException ex)
        {
            _logger.LogDebug("SimHub returned a device list that could not be parsed: {Error}", ex.Message);
            return null;
        }
    }

    /// <inheritdoc />
    public async Task<bool> SetDeviceEnabledAsync(string instanceId, bool enabled, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(instanceId))
        {
            return false;
        }

        // The instance id is escaped because it is placed as a path segment; a blank id never
        // reaches the network.
        string route = (enabled ? EnableRoute : DisableRoute) + Uri.EscapeDataString(instanceId);
        // Success means only that some request returned a body; SimHub's Status field is not
        // inspected.
        return await SendAsync(route, cancellationToken).ConfigureAwait(false) is not null;
    }

    /// <summary>
    /// Sends a SimHub call: GET first (SimHub treats the verb as irrelevant), falling back to POST.
    /// </summary>
    /// <returns>The response body, or <c>null</c> if neither request succeeded.</returns>
    protected virtual async Task<string?> SendAsync(string route, CancellationToken cancellationToken)
    {
        // A fresh client per call keeps the 2-second timeout and base address per request; each
        // call may take up to two timeouts with the POST fallback.
        using var httpClient = new HttpClient
        {
            BaseAddress = new Uri(BaseAddress),
            Timeout = RequestTimeout,
        };

        // POST is tried only when GET produced no body, so a SimHub that ignores the verb is
        // called once.
        return await TrySendAsync(httpClient, HttpMethod.Get, route, cancellationToken).ConfigureAwait(false)
            ?? await TrySendAsync(httpClient, HttpMethod.Post, route, cancellationToken).ConfigureAwait(false);
    }

    /// <returns>The body of a successful response; <c>null</c> on an error status, a timeout or no connection.</returns>
    private static async Task<string?> TrySendAsync(HttpClient httpClient, HttpMethod method, string route, CancellationToken cancellationToken)
    {
        try
        {
            using var request = new HttpRequestMessage(method, route);
            using HttpResponseMessage response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            return response.IsSuccessStatusCode
                ? await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false)
                : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            return null;
        }
    }

    /// <summary>
    /// Walks the response recursively, collecting every object that looks like a device entry.
    /// SimHub may wrap the device list in one or more objects, and the nesting depth of the
    /// response is not public contract, so this matches by shape rather than a fixed path.
    /// </summary>
    private static void CollectInstances(JsonNode? node, List<SimHubDeviceInstance> instances)
    {
        switch (node)
        {
            case JsonArray array:
                foreach (JsonNode? element in array)
                {
                    CollectInstances(element, instances);
                }
                break;

            case JsonObject obj:
                // A device is never nested inside another device, so a matching entry's own
                // subtree is not scanned for further matches.
                if (TryReadInstance(obj, out SimHubDeviceInstance instance))
                {
                    instances.Add(instance);
                }
                else
                {
                    foreach (var (_, child) in obj)
                    {
                        CollectInstances(child, instances);
                    }
                }
                break;
        }
    }

    private static bool TryReadInstance(JsonObject obj, out SimHubDeviceInstance instance)
    {
        instance = default;

        string? instanceId = TryReadString(obj, InstanceIdProperty);
        string? deviceTypeName = TryReadString(obj, DeviceTypeNameProperty);
        // An empty DeviceTypeName is accepted, but a blank InstanceId is not, because it could not
        // be used in enable or disable routes.
        if (string.IsNullOrWhiteSpace(instanceId) || deviceTypeName is null)
        {
            return false;
        }

        // IsEnabled takes priority; Enabled is consulted only when IsEnabled is absent or not a
        // JSON boolean.
        bool? enabled = TryReadBool(obj, IsEnabledProperty) ?? TryReadBool(obj, EnabledProperty);
        instance = new SimHubDeviceInstance(instanceId, deviceTypeName, enabled);
        return true;
    }

    private static string? TryReadString(JsonObject obj, string propertyName)
    {
        JsonValue? value = TryReadValue(obj, propertyName);
        // Non-string values such as numbers yield null rather than being converted to text.
        return value is not null && value.TryGetValue<string>(out string? text) ? text : null;
    }

    private static bool? TryReadBool(JsonObject obj, string propertyName)
    {
        JsonValue? value = TryReadValue(obj, propertyName);
        return value is not null && value.TryGetValue<bool>(out bool flag) ? flag : null;
    }

    private static JsonValue? TryReadValue(JsonObject obj, string propertyName)
    {
        foreach (var (key, node) in obj)
        {
            // The first key that matches case-insensitively wins, so differently cased duplicates
            // after it are ignored.
            if (string.Equals(key, propertyName, StringComparison.OrdinalIgnoreCase))
            {
                // A matching key holding an object or array yields null, which callers treat like
                // a missing field.
                return node as JsonValue;
            }
        }

        return null;
    }
}
