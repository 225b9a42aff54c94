namespace VelteLio.Application.Services;

/// <summary>
/// Endpunkt-Konstanten der Shop-API.
/// </summary>
internal static class ApexShopApiEndpoints
{
    /// <summary>Shop-/API-Basis-URL für externe HTTP-Aufrufe.</summary>
    internal const string BaseUrl = "https://shop.rendanex.ch/";
}
