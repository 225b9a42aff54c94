using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelteLio.Application.Services.Licensing;

/// <summary>Ergebnis einer Server-Abfrage.</summary>
internal enum TrialServerResultKind
{
    /// <summary>Autoritative Antwort erhalten und verarbeitet.</summary>
    Authoritative,

    /// <summary>Server offline, Timeout oder Serverfehler.</summary>
    Unavailable,

    /// <summary>HTTP-Antwort unbrauchbar.</summary>
    InvalidAuthoritativeResponse
}
