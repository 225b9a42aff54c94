namespace VelteLio.Application.Services;

/// <summary>
/// Endpunkt-Konstanten der Shop-API.
/// </summary>
internal static class ApexShopApiEndpoints
{
    /// <summary>Shop-/API-Basis-URL für externe HTTP-Aufrufe.</summary>
    /// <remarks>Fixed for every run; only the tests' own calls point it at the local stand-in.</remarks>
    internal static string BaseUrl { get; set; } = "https://shop.rendanex.ch/";
}
