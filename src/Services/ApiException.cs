using System.Net;

namespace BrilaVan.Windows.Services;

/// <summary>A request that the account's server or a local profile rule refused.</summary>
public sealed class ApiException(string message, HttpStatusCode statusCode = HttpStatusCode.BadRequest) : Exception(message)
{
    public HttpStatusCode StatusCode { get; } = statusCode;
}
