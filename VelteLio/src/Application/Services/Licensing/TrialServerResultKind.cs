/*
 * Asks the shop for this machine's trial start by sending the product name and machine key, then
 * classifies the reply. ResolveTrialStart posts synchronously through a shared client with a
 * five-second timeout. Status 500 or above, transport errors and timeouts give Unavailable. A
 * success body carrying trial_start_utc gives Authoritative, with that start converted to UTC and
 * the server's registered_now flag. Anything else, including 4xx, a missing start or unreadable
 * JSON, gives InvalidAuthoritativeResponse, and both exception paths log a warning.
 */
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

/// <summary>
/// TrialStartUtc and RegisteredNow carry server data only for Authoritative; other kinds keep the
/// null and false defaults.
/// </summary>
internal sealed record TrialServerResult(TrialServerResultKind Kind, DateTime? TrialStartUtc = null, bool RegisteredNow = false);

/// <summary>
/// Asks the shop for the trial start of this machine; the first request registers it there.
/// </summary>
internal static class TrialServerService
{
    internal const string TrialPath = "api/trial/start";

    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(5) };

    public static TrialServerResult ResolveTrialStart()
    {
        try
        {
            using var response = Client.Send(new HttpRequestMessage(HttpMethod.Post, new Uri(new Uri(ApexShopApiEndpoints.BaseUrl), TrialPath))
            {
                Content = JsonContent.Create(new TrialRequest(LicenseHelper.ProductName, MachineKeyProvider.GetMachineKey()))
            });
            // A server error is no answer; any other status or body that carries no start is an
            // unusable answer.
            if ((int)response.StatusCode >= 500)
                return new TrialServerResult(TrialServerResultKind.Unavailable);

            var answer = response.IsSuccessStatusCode
                ? JsonSerializer.Deserialize<TrialResponse>(response.Content.ReadAsStream())
                : null;
            // UtcDateTime normalises the server's offset, so a start sent as 10:00+02:00 becomes
            // 08:00 with Kind Utc.
            return answer?.TrialStartUtc is { } start
                ? new TrialServerResult(TrialServerResultKind.Authoritative, start.UtcDateTime, answer.RegisteredNow)
                : new TrialServerResult(TrialServerResultKind.InvalidAuthoritativeResponse);
        }
        catch (JsonException ex)
        {
            AppLog.Warning("Trial server answer was not readable. Reason=" + ex.Message);
            return new TrialServerResult(TrialServerResultKind.InvalidAuthoritativeResponse);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            AppLog.Warning("Trial server unavailable. Reason=" + ex.GetType().Name);
            return new TrialServerResult(TrialServerResultKind.Unavailable);
        }
    }

    private sealed record TrialRequest(
        [property: JsonPropertyName("product")] string Product,
        [property: JsonPropertyName("machine_key")] string MachineKey);

    /// <summary>
    /// A missing trial_start_utc leaves TrialStartUtc null, which leads to
    /// InvalidAuthoritativeResponse, and a missing registered_now reads as false.
    /// </summary>
    private sealed record TrialResponse(
        [property: JsonPropertyName("trial_start_utc")] DateTimeOffset? TrialStartUtc,
        [property: JsonPropertyName("registered_now")] bool RegisteredNow);
}
