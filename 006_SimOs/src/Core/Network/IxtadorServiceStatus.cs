using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SimOs.Core.Logging;
using SimOs.Services.Account;

namespace SimOs.Core.Network
{
    /// <summary>
    /// Reads the IXTADOR service status route on the account service (<c>GET api/v2/status</c>).
    ///
    /// <para>
    /// Every failure shape of the route is folded into a conservative answer: a request that does
    /// not finish within <see cref="RequestTimeout"/>, a refused connection, an unreadable body,
    /// an answer outside 200-299, a body of the wrong shape, or an <c>accounts</c> value that is
    /// unknown all look the same through this interface - unreachable - so a consumer that cannot
    /// see the service behaves exactly as it would if the service were down.
    /// </para>
    ///
    /// <para>
    /// Each answer is cached for <see cref="CacheLifetime"/>. The cache is a single shared answer,
    /// so two callers asking at the same moment can both go to the network.
    /// </para>
    /// </summary>
    public sealed class IxtadorServiceStatus : IIxtadorServiceStatus
    {
        /// <summary>
        /// The route, appended to the account service's base address. Kept a relative path (no
        /// leading slash) so a path segment in the base address is honoured.
        /// </summary>
        internal const string StatusPath = "api/v2/status";

        /// <summary>
        /// Upper bound on the body read off the wire. The real body is a few bytes of JSON; 4 KiB
        /// is far past any conceivable answer but keeps a misbehaving server from buffering
        /// unboundedly while we hold the request open.
        /// </summary>
        internal const int MaxBodyBytes = 4096;

        /// <summary>
        /// A safety net against an account service that stops answering. The request links a
        /// <c>CancellationTokenSource</c> that fires after this long to the caller's token, so a
        /// never-completing request is indistinguishable from an unreachable service.
        /// </summary>
        public static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(5);

        /// <summary>
        /// How long one answer is reused, so two surfaces that ask a beat apart share one answer.
        /// </summary>
        public static readonly TimeSpan CacheLifetime = TimeSpan.FromSeconds(60);

        private readonly HttpClient _httpClient;
        private readonly TimeProvider _timeProvider;
        private readonly ILoggerAdapter? _logger;

        /// <summary>
        /// The account sign-in's access token, or null when there is nothing to present one with.
        /// Optional: absent, the route is read signed out.
        /// </summary>
        private readonly Func<CancellationToken, Task<string?>>? _accessToken;

        /// <summary>
        /// _gate guards the five cache fields below. It is held only while reading or writing them
        /// and never across an await, so the network call always runs unlocked.
        /// </summary>
        private readonly object _gate = new();
        private ServiceState _cachedValue;
        private string? _cachedToken;
        private long _cachedAt;
        /// <summary>
        /// _hasCachedValue is what makes _cachedValue meaningful. Before the first write the struct
        /// holds its default, and that default is never returned.
        /// </summary>
        private bool _hasCachedValue;

        public IxtadorServiceStatus(HttpClient httpClient, IAccountSession session, ILoggerAdapter<IxtadorServiceStatus>? logger = null)
            : this(httpClient, TimeProvider.System, logger, session.GetAccessTokenAsync)
        {
        }

        internal IxtadorServiceStatus(HttpClient httpClient, TimeProvider timeProvider, ILoggerAdapter? logger, Func<CancellationToken, Task<string?>>? accessToken = null)
        {
            // The client and clock are required. The logger and token source may be null, and
            // every use of them checks for that.
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            _timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
            _logger = logger;
            _accessToken = accessToken;
        }

        /// <inheritdoc />
        public async Task<IxtadorServiceAvailability> GetAsync(CancellationToken cancellationToken)
        {
            ServiceState state = await GetStateAsync(cancellationToken).ConfigureAwait(false);
            return state.Accounts;
        }

        /// <inheritdoc />
        public async Task<IxtadorBackupAvailability> GetBackupAsync(CancellationToken cancellationToken)
        {
            ServiceState state = await GetStateAsync(cancellationToken).ConfigureAwait(false);
            return state.Backup;
        }

        /// <inheritdoc />
        public async Task<IxtadorCatalogAvailability> GetCatalogAsync(CancellationToken cancellationToken)
        {
            ServiceState state = await GetStateAsync(cancellationToken).ConfigureAwait(false);
            return state.Catalog;
        }

        /// <inheritdoc />
        public async Task<IxtadorFeatureSwitches> GetFeaturesAsync(CancellationToken cancellationToken)
        {
            ServiceState state = await GetStateAsync(cancellationToken).ConfigureAwait(false);
            return state.Features;
        }

        /// <summary>
        /// Reads the <c>accounts</c>, <c>backup</c> and <c>catalog</c> values and the feature
        /// switches out of the status body.
        /// </summary>
        private static ServiceState Parse(byte[] body)
        {
            // An empty body reaches this point as a zero-length array, fails to parse and lands in
            // the catch as unreachable. Only JsonException is turned into an answer here; any
            // other exception propagates.
            try
            {
                using JsonDocument document = JsonDocument.Parse(body);

                // Read independently of agreeing with the rest of the body: a body with a newer
                // shape than this build understands still gets its switches.
                IxtadorFeatureSwitches features = IxtadorFeatureSwitches.Read(document.RootElement);

                // The root must be an object with a string accounts value. Anything else, such as
                // an array or a missing or numeric accounts, falls through to unreachable but
                // keeps the switches read above.
                if (document.RootElement.ValueKind == JsonValueKind.Object
                    && document.RootElement.TryGetProperty("accounts", out JsonElement accounts)
                    && accounts.ValueKind == JsonValueKind.String)
                {
                    // Matching is ordinal and case-sensitive. "Open" or an unknown value reads as
                    // Unavailable, the same as an unreachable service.
                    var availability = accounts.GetString() switch
                    {
                        "open" => IxtadorServiceAvailability.Open,
                        "closed" => IxtadorServiceAvailability.Closed,
                        _ => IxtadorServiceAvailability.Unavailable,
                    };

                    // A body from a build that predates the axis carries no backup key; read it
                    // as present rather than as unavailable, so a server that has not redeployed
                    // does not close the backup surfaces.
                    IxtadorBackupAvailability backup =
                        document.RootElement.TryGetProperty("backup", out JsonElement backupElement)
                        && backupElement.ValueKind == JsonValueKind.String
                        && backupElement.GetString() == "unavailable"
                            ? IxtadorBackupAvailability.Unavailable
                            : IxtadorBackupAvailability.Available;

                    // A body from a build that predates the catalog axis carries no catalog key;
                    // read it as unavailable.
                    IxtadorCatalogAvailability catalog = document.RootElement.TryGetProperty("catalog", out JsonElement catalogElement)
                        && catalogElement.ValueKind == JsonValueKind.String
                        ? catalogElement.GetString() switch
                        {
                            "available" => IxtadorCatalogAvailability.Available,
                            "closed" => IxtadorCatalogAvailability.Closed,
                            _ => IxtadorCatalogAvailability.Unavailable,
                        }
                        : IxtadorCatalogAvailability.Unavailable;

                    // Rejected stays false on every parsed answer; only FetchAsync sets it, from
                    // the status code.
                    return new ServiceState(availability, backup, catalog, features);
                }
                return ServiceState.Unreachable with { Features = features };
            }
            catch (JsonException)
            {
                // A body that is not JSON reads the same as one that did not arrive.
                return ServiceState.Unreachable;
            }
        }

        /// <summary>
        /// Reads the body, but refuses to buffer more than <see cref="MaxBodyBytes"/> of it.
        ///
        /// <para>
        /// Returns <c>null</c> rather than truncating: a half-read body is not a smaller valid
        /// body, and treating the prefix as one would either misread it or, at a boundary, throw
        /// for a reason unrelated to the service's answer.
        /// </para>
        /// </summary>
        private static async Task<byte[]?> ReadCappedAsync(HttpContent content, CancellationToken cancellationToken)
        {
            await using Stream stream = await content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);

            // One byte past the cap, so an over-long body is caught without reading all of it.
            var buffer = new byte[MaxBodyBytes + 1];
            // Example: with the 4096-byte cap the buffer holds 4097. A 4096-byte body ends with
            // total 4096 and is returned, while a 5000-byte body stops reading at 4097 and returns
            // null. A read of 0 at end of stream also ends the loop.
            int total = 0;
            int read;
            while (total < buffer.Length
                && (read = await stream.ReadAsync(buffer.AsMemory(total), cancellationToken).ConfigureAwait(false)) > 0)
            {
                total += read;
            }

            // The range copies into an array exactly total bytes long. An empty body gives a
            // zero-length array, not null.
            return total > MaxBodyBytes ? null : buffer[..total];
        }

        /// <summary>
        /// Reads the account sign-in's access token, or null when there is nothing to present one
        /// with. A sign-in that cannot produce a valid token reads as signed out: refreshing and
        /// signing in are not this service's business.
        /// </summary>
        private async Task<string?> ReadAccessTokenAsync(CancellationToken cancellationToken)
        {
            // Without a token source every request goes out signed out, and the cache key is
            // always null.
            if (_accessToken is null)
            {
                return null;
            }

            try
            {
                // Only AccountTokenException is downgraded to signed out. Cancellation and any
                // other exception from the token source propagate to the caller.
                return await _accessToken(cancellationToken).ConfigureAwait(false);
            }
            catch (AccountTokenException ex)
            {
                _logger?.LogWarning("The IXTADOR service status is read without the account sign-in ({0})", ex.Failure);
                return null;
            }
        }

        private async Task<ServiceState> GetStateAsync(CancellationToken cancellationToken)
        {
            // The token the request would go out with decides whether a cached answer applies: an
            // answer read signed out says nothing about what a signed-in request would get, and a
            // sign-out between two calls should not be answered with what the account was read as
            // a second ago.
            string? accessToken = await ReadAccessTokenAsync(cancellationToken).ConfigureAwait(false);

            // The check and the store are two separate locked sections. Concurrent misses each
            // fetch, and the last store wins.
            lock (_gate)
            {
                // An entry is reused while it is under 60 seconds old; at exactly CacheLifetime it
                // is fetched again. The token comparison is ordinal, and null matches null for
                // signed-out reads.
                if (_hasCachedValue
                    && _cachedToken == accessToken
                    && _timeProvider.GetElapsedTime(_cachedAt) < CacheLifetime)
                {
                    return _cachedValue;
                }
            }

            ServiceState state = await FetchAsync(accessToken, cancellationToken).ConfigureAwait(false);

            // A token the service rejects is retried signed out, once, and only when a token was
            // actually presented - the retry cannot get the same 401.
            if (accessToken is not null && state.Rejected)
            {
                state = await FetchAsync(null, cancellationToken).ConfigureAwait(false);
            }

            // The answer is stored under the token that was read, even when it came from the
            // signed-out retry. A later call with that same token is therefore answered from cache
            // until the entry expires, without presenting the token again.
            lock (_gate)
            {
                _cachedValue = state;
                _cachedToken = accessToken;
                // The stamp is taken after the fetch, so the 60 seconds count from when the answer
                // arrived, not from when it was asked for.
                _cachedAt = _timeProvider.GetTimestamp();
                _hasCachedValue = true;
            }
            return state;
        }

        private async Task<ServiceState> FetchAsync(string? accessToken, CancellationToken cancellationToken)
        {
            // One cancellation source per link in the chain, each disposed in its own scope. The
            // internal timeout is its own source rather than HttpClient.Timeout so the caller's
            // token and the clock injected through TimeProvider both reach it.
            using var timeout = new CancellationTokenSource(RequestTimeout, _timeProvider);
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);
            // Cancellation the caller asked for is excluded from the catches below and reaches the
            // caller as an exception. Every other cancellation, the timeout among them, reads as
            // unreachable.
            try
            {
                // The relative path needs HttpClient.BaseAddress to be set. Without it SendAsync
                // throws InvalidOperationException, which none of the catches here handle.
                using var request = new HttpRequestMessage(HttpMethod.Get, StatusPath);
                if (accessToken is not null)
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                }
                using HttpResponseMessage response = await _httpClient
                    .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, linked.Token)
                    .ConfigureAwait(false);

                // Any status outside 200-299 reads as unreachable, and the body is not read. Only
                // 401 marks the answer Rejected; 403 and every other code do not lead to a
                // signed-out retry.
                if (!response.IsSuccessStatusCode)
                {
                    _logger?.LogWarning(
                        "The IXTADOR service status route answered {0}",
                        (int)response.StatusCode);
                    return ServiceState.Unreachable with
                    {
                        Rejected = response.StatusCode == HttpStatusCode.Unauthorized,
                    };
                }

                // The send completed at the headers, so the body is still on the wire and this cap
                // limits what is buffered. The same linked token bounds the read, so the five
                // seconds cover the headers and the body together.
                byte[]? body = await ReadCappedAsync(response.Content, linked.Token).ConfigureAwait(false);
                ServiceState state = body is null ? ServiceState.Unreachable : Parse(body);
                if (state.Accounts == IxtadorServiceAvailability.Unavailable)
                {
                    _logger?.LogWarning("The IXTADOR service status route answered with an unreadable body");
                }

                return state;
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // The service's own deadline, not the caller's. Reported as unreachable rather
                // than rethrown.
                _logger?.LogWarning(
                    "The IXTADOR service status route did not answer within {0} seconds",
                    RequestTimeout.TotalSeconds);
                return ServiceState.Unreachable;
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException)
            {
                // Exception types other than these two are not caught and propagate to the caller.
                _logger?.LogWarning("The IXTADOR service status route could not be reached: {0}", ex.GetType().Name);
                return ServiceState.Unreachable;
            }
        }

        /// <summary>
        /// All four getters read one ServiceState, so a single fetch answers accounts, backup,
        /// catalog and features together.
        /// </summary>
        private readonly record struct ServiceState(
            IxtadorServiceAvailability Accounts,
            IxtadorBackupAvailability Backup,
            IxtadorCatalogAvailability Catalog,
            IxtadorFeatureSwitches Features)
        {
            // Not conveyed by the route: carries whether this fetch answered 401, so a caller that
            // presented a sign-in can retry without one.
            public bool Rejected { get; init; }

            /// <summary>
            /// Every axis is closed and every switch off, with Rejected false. Callers use with to
            /// add Rejected or to keep switches that were parsed.
            /// </summary>
            public static ServiceState Unreachable => new(
                IxtadorServiceAvailability.Unavailable,
                IxtadorBackupAvailability.Unavailable,
                IxtadorCatalogAvailability.Unavailable,
                IxtadorFeatureSwitches.AllOff);
        }
    }
}
