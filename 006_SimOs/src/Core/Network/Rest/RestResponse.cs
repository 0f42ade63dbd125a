using System;
using System.Linq;
using System.Net;
using System.Net.Http;

using Newtonsoft.Json;

namespace SimOs.Core.Network.Rest;

/// <summary>
/// The body is read and parsed once here. Data is filled only for a success status and Error only
/// otherwise, so at most one of them is ever set.
/// </summary>
public sealed class RestResponse<TData, TError> : IRestResponse<TData, TError>
{
    public RestResponse(HttpResponseMessage httpResponseMessage)
    {
        HttpResponseMessage = httpResponseMessage;

        if (HttpResponseMessage.Content == null)
        {
            return;
        }

        // Blocks the calling thread until the whole body has been read as text.
        var content = HttpResponseMessage.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        // An empty or whitespace body leaves both Data and Error at their defaults, even when the
        // status is a success.
        if (string.IsNullOrWhiteSpace(content))
        {
            return;
        }

        if (IsSuccessful)
        {
            Data = ParseContent<TData>(content);
            return;
        }

        Error = ParseContent<TError>(content);
    }

    private HttpResponseMessage HttpResponseMessage { get; }

    public TData Data { get; }

    public TError Error { get; }

    public HttpStatusCode StatusCode => HttpResponseMessage.StatusCode;

    public bool HasError => !IsSuccessful;
    public bool HasErrorWithData => !IsSuccessful && Error != null;

    public bool IsSuccessful => HttpResponseMessage.IsSuccessStatusCode;
    public bool IsSuccessfulWithData => IsSuccessful && Data != null;
    public bool IsSuccessfulWithDataAndNotEmpty => IsSuccessful && Data != null && !IsEmptyData(Data);

    public string GetHeader(string name, string? @default = null) =>
        HttpResponseMessage.Headers.TryGetValues(name, out var values) ? values.FirstOrDefault() : @default;

    /// <summary>
    /// Primitives and string skip JSON: a body of 42 becomes the int 42, and a string result is the
    /// raw body rather than a JSON string literal. A body that does not convert throws out of the
    /// constructor.
    /// </summary>
    private static T ParseContent<T>(string content) =>
        typeof(T).IsPrimitive || typeof(T) == typeof(string)
            ? (T)Convert.ChangeType(content, typeof(T))
            : JsonConvert.DeserializeObject<T>(content);

    /// <summary>
    /// Only collections and enumerables can count as empty; any other value counts as non-empty. A
    /// plain enumerable is probed by starting an enumeration.
    /// </summary>
    private static bool IsEmptyData(TData data) => data is System.Collections.ICollection collection
        ? collection.Count == 0
        : data is System.Collections.IEnumerable enumerable
            ? !enumerable.GetEnumerator().MoveNext()
            : false;
}

public class RestResponse<TData> : IRestResponse<TData>
{
    private readonly RestResponse<TData, object> _response;

    public RestResponse(HttpResponseMessage httpResponseMessage)
    {
        _response = new RestResponse<TData, object>(httpResponseMessage);
    }

    public TData Data => _response.Data;

    public HttpStatusCode StatusCode => _response.StatusCode;

    public bool IsSuccessful => _response.IsSuccessful;
    public bool IsSuccessfulWithData => _response.IsSuccessfulWithData;
    public bool IsSuccessfulWithDataAndNotEmpty => _response.IsSuccessfulWithDataAndNotEmpty;

    public string? GetHeader(string name, string? @default = null) => _response.GetHeader(name, @default);
}

public class RestResponse : IRestResponse
{
    private readonly RestResponse<object, object> _response;

    public RestResponse(HttpResponseMessage httpResponseMessage)
    {
        _response = new RestResponse<object, object>(httpResponseMessage);
    }

    public HttpStatusCode StatusCode => _response.StatusCode;

    public bool IsSuccessful => _response.IsSuccessful;

    public string? GetHeader(string name, string? @default = null) => _response.GetHeader(name, @default);
}
