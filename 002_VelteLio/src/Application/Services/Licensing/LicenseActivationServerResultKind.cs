using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using VelteLio.Application.Services.Retry;
using VelteLio.Domain;

namespace VelteLio.Application.Services.Licensing;

internal enum LicenseActivationServerResultKind
{
    /// <summary>
    /// Unavailable means no answer from the server, unlike Rejected, which is an answer.
    /// </summary>
    Confirmed,
    Unavailable,
    Rejected
}
