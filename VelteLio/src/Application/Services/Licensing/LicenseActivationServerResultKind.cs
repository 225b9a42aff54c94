/*
 * Sends a licence's identifiers and this machine's key to the shop's activation endpoint and turns
 * the reply into one of three outcomes. VerifyActivation posts synchronously through one shared
 * client. Status 500 or above, transport errors and timeouts give Unavailable, so callers can tell
 * an outage from a refusal. A success body whose status is "confirmed" in any letter case gives
 * Confirmed. Any other answer, including 4xx or unreadable JSON, gives Rejected with a reason from
 * ParseReason. The private records fix the JSON field names exchanged with the server.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelteLio.Application.Services.Licensing;

internal enum LicenseActivationServerResultKind
{
    Confirmed,
    Unavailable,
    Rejected
}

internal sealed record LicenseActivationServerResult(
    LicenseActivationServerResultKind Kind,
    LicenseActivationRejectionReason? RejectionReason = null);

/// <summary>
/// Asks the shop to confirm the activation of a locally verified licence on this machine.
/// </summary>
internal static class LicenseActivationServerService
{
    internal const string ActivationPath = "api/license/activate";

    /// <summary>
    /// One client is reused for every call, and the ten-second timeout bounds how long the
    /// synchronous Send blocks the caller.
    /// </summary>
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(10) };

    public static LicenseActivationServerResult VerifyActivation(LicenseModel license)
    {
        try
        {
            var request = new ActivationRequest(license.Product, license.LicenseId, license.LicenseNr, license.Order,
                MachineKeyProvider.GetMachineKey());
            using var response = Client.Send(new HttpRequestMessage(HttpMethod.Post, new Uri(new Uri(ApexShopApiEndpoints.BaseUrl), ActivationPath))
            {
                Content = JsonContent.Create(request)
            });
            // For example, a 503 returns Unavailable here, while a 404 falls through without
            // reading a body and ends as Rejected with reason Other.
            if ((int)response.StatusCode >= 500)
                return new LicenseActivationServerResult(LicenseActivationServerResultKind.Unavailable);

            // Every answer that is not a confirmation refuses; a reason the client does not know is
            // Other.
            var answer = response.IsSuccessStatusCode
                ? JsonSerializer.Deserialize<ActivationResponse>(response.Content.ReadAsStream())
                : null;
            if (string.Equals(answer?.Status, "confirmed", StringComparison.OrdinalIgnoreCase))
                return new LicenseActivationServerResult(LicenseActivationServerResultKind.Confirmed);

            return new LicenseActivationServerResult(LicenseActivationServerResultKind.Rejected, ParseReason(answer?.Reason));
        }
        catch (JsonException)
        {
            // A success body that does not parse counts as a refusal, not an outage, and is not
            // logged.
            return new LicenseActivationServerResult(LicenseActivationServerResultKind.Rejected, LicenseActivationRejectionReason.Other);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            AppLog.Warning("License activation server unavailable. Reason=" + ex.GetType().Name);
            return new LicenseActivationServerResult(LicenseActivationServerResultKind.Unavailable);
        }
    }

    /// <summary>
    /// Names match in any case. Numeric strings also parse but are kept only if defined, so "3"
    /// gives MachineLimit, while "42", null or an unknown name gives Other.
    /// </summary>
    private static LicenseActivationRejectionReason ParseReason(string? reason)
        => Enum.TryParse(reason, ignoreCase: true, out LicenseActivationRejectionReason parsed) && Enum.IsDefined(parsed)
            ? parsed
            : LicenseActivationRejectionReason.Other;

    private sealed record ActivationRequest(
        [property: JsonPropertyName("product")] string? Product,
        [property: JsonPropertyName("license_id")] string? LicenseId,
        [property: JsonPropertyName("license_nr")] string? LicenseNr,
        [property: JsonPropertyName("order")] string? Order,
        [property: JsonPropertyName("machine_key")] string MachineKey);

    private sealed record ActivationResponse(
        [property: JsonPropertyName("status")] string? Status,
        [property: JsonPropertyName("reason")] string? Reason);
}
