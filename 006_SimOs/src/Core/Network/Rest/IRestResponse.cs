/*
 * Layers REST response views: status code, success flag and header lookup, then typed data with
 * success-and-data checks, then a typed error beside that data.
 */
using System.Net;

namespace SimOs.Core.Network.Rest;

public interface IRestResponse
{
    HttpStatusCode StatusCode { get; }
    bool IsSuccessful { get; }
    string GetHeader(string name, string? @default = null);
}

public interface IRestResponse<TData> : IRestResponse
{
    TData? Data { get; }
    bool IsSuccessfulWithData { get; }
    bool IsSuccessfulWithDataAndNotEmpty { get; }
}

public interface IRestResponse<TData, TError> : IRestResponse<TData>, IRestResponse
{
    TError? Error { get; }
    bool HasError { get; }
    bool HasErrorWithData { get; }
}
