namespace VelteLio.Application.Services;

/// <summary>
/// Endpunkt-Konstanten der Shop-API.
/// </summary>
internal static class ApexShopApiEndpoints
{
    /// <summary>Shop-/API-Basis-URL für externe HTTP-Aufrufe.</summary>
    /// <remarks>VELTELIO_SHOP_API_URL points it at another host, e.g. a local stand-in.</remarks>
    internal static string BaseUrl => Environment.GetEnvironmentVariable("VELTELIO_SHOP_API_URL") ?? "https://shop.rendanex.ch/";
}
