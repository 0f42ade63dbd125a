namespace SimOs.Core.Network.Rest;

public interface IRestClient
{
    /// <summary>
    /// Each call creates a new request for the endpoint, and default query strings are added to it.
    /// </summary>
    RestRequest Create(string endpoint);

    // Adds a default query string to *all* requests made by your client using key=value
    void AddDefaultQueryString(string key, string value);
}
