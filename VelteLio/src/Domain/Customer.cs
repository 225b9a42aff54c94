namespace VelteLio.Domain;

public sealed class Customer
{
    public int Id { get; set; }
    public string CustomerNo { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string ContactPerson { get; set; } = string.Empty;
    public string Street { get; set; } = string.Empty;
    public string HouseNo { get; set; } = string.Empty;
    public string PostalCode { get; set; } = string.Empty;
    public string City { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to "CH", the same as CompanyProfile.
    /// </summary>
    public string CountryCode { get; set; } = "CH";
    public string? Email { get; set; }
    public string? Phone { get; set; }
    public string? VatNumber { get; set; }
    public string? Notes { get; set; }
    /// <summary>
    /// Invoice and Quote keep their own Language fields, so changing this later leaves existing
    /// documents as they are.
    /// </summary>
    public CustomerLanguage Language { get; set; } = CustomerLanguage.DE;
    public bool IsActive { get; set; } = true;
}
