/*
 * Names where a REST request parameter goes: the query string or a URL segment.
 */
namespace SimOs.Core.Network.Rest;

public enum ParameterType
{
    QueryString,
    UrlSegment,
}
