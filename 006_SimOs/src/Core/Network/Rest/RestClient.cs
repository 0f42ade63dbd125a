using System.Net.Http;
using System.Text;
using Newtonsoft.Json;

namespace SimOs.Core.Network.Rest;

/// <summary>
/// Builds requests against one base address; every request gets the default query strings.
/// </summary>
public class RestClient(Uri baseUri) : IRestClient
{
    private readonly List<KeyValuePair<string, string>> _defaultQuery = [];

    public RestRequest Create(string endpoint)
    {
        var request = new RestRequest(baseUri, endpoint);
        foreach (var (key, value) in _defaultQuery)
            request.AddQueryString(key, value);
        return request;
    }

    public void AddDefaultQueryString(string key, string value) => _defaultQuery.Add(new(key, value));
}

/// <summary>One call: an endpoint with {name} segments, query strings and an optional JSON body.</summary>
public class RestRequest(Uri baseUri, string endpoint)
{
    private readonly List<(ParameterType Type, string Name, string Value)> _parameters = [];
    private object? _body;

    public RestRequest AddQueryString(string key, string value) => Add(ParameterType.QueryString, key, value);

    public RestRequest AddUrlSegment(string name, string value) => Add(ParameterType.UrlSegment, name, value);

    public void SetBody(object body) => _body = body;

    public async Task<RestResponse<T>> ExecuteGetAsync<T>(HttpClient httpClient) =>
        new(await httpClient.GetAsync(BuildUri()).ConfigureAwait(false));

    public async Task<RestResponse<string>> ExecutePostAsync(HttpClient httpClient)
    {
        using var content = new StringContent(JsonConvert.SerializeObject(_body), Encoding.UTF8, "application/json");
        return new(await httpClient.PostAsync(BuildUri(), content).ConfigureAwait(false));
    }

    private RestRequest Add(ParameterType type, string name, string value)
    {
        _parameters.Add((type, name, value));
        return this;
    }

    private Uri BuildUri()
    {
        var path = endpoint;
        var query = new List<string>();
        foreach (var (type, name, value) in _parameters)
        {
            if (type == ParameterType.UrlSegment)
                path = path.Replace("{" + name + "}", Uri.EscapeDataString(value), StringComparison.Ordinal);
            else
                query.Add($"{Uri.EscapeDataString(name)}={Uri.EscapeDataString(value)}");
        }
        return new Uri(baseUri, query.Count == 0 ? path : $"{path}?{string.Join('&', query)}");
    }
}
