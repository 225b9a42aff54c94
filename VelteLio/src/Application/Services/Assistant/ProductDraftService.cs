using VelteLio.Domain;

namespace VelteLio.Application.Services.Assistant;

/// <summary>
/// Internal DTO for technical product drafting progress reporting.
/// Never exposed to UI, persistence, or external systems.
/// </summary>
internal sealed record ProductDraftProgress(
    /// <summary>Progress percentage (0-100).</summary>
    int Percentage,
    /// <summary>Current processing stage.</summary>
    ProductDraftStage Stage
);

/// <summary>
/// Internal DTO for product draft business proposals.
/// Represents what the local AI model generates from business context.
/// Never exposed to UI, persistence, or external systems.
/// </summary>
internal sealed record ProductDraftProposal(
    /// <summary>ERP/Inventory identifier (e.g. SKU).</summary>
    string Sku,
    /// <summary>Product name (German locale).</summary>
    string NameDe,
    /// <summary>Optional detailed product description (German locale).</summary>
    string? DescriptionDe,
    /// <summary>Unit of measurement (PCE, STK, H, MT, M2, etc.).</summary>
    string Unit,
    /// <summary>Unit price (must be positive if generated, may be 0 if unknown).</summary>
    decimal UnitPrice,
    /// <summary>VAT percentage (typically 0, 7.8, 8.1, 20).</summary>
    decimal VatRate,
    /// <summary>Discount type to apply (None, Percent, Amount).</summary>
    DiscountType DiscountMode,
    /// <summary>Discount amount or percentage.</summary>
    decimal DiscountValue,
    /// <summary>Minimum quantity threshold for discount application.</summary>
    decimal DiscountFromQuantity,
    /// <summary>True if the discount is percentage-based.</summary>
    bool IsPercentBased,
    /// <summary>True if the price requires manual review/validation.</summary>
    bool RequiresPriceReview
);
