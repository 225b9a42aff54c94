namespace VelteLio.Application.Services.Licensing;

/// <summary>
/// The signed fields of a verified licence file; keys are matched without regard to case.
/// </summary>
internal sealed class LicenseModel
{
    private LicenseModel(IReadOnlyDictionary<string, string> fields) => Fields = fields;

    public IReadOnlyDictionary<string, string> Fields { get; }

    public string? Product => Field("product");
    public string? Edition => Field("edition");
    public string? LicensedCompanyName => Field("licensedcompanyname");
    public string? Name => Field("name");
    public string? Email => Field("mail") ?? Field("email");
    public string? LicenseId => Field("licenseid");
    public string? LicenseNr => Field("licensenr") ?? Field("licensenumber");
    public string? Order => Field("order");
    public string? MaxTenants => Field("maxtenants");

    /// <summary>The company a Standard licence is bound to, else the person or address it names.</summary>
    public string Licensee => LicensedCompanyName ?? Name ?? Email ?? string.Empty;

    public bool IsStandardEdition => string.Equals(Edition, "Standard", StringComparison.OrdinalIgnoreCase);
    public bool IsProEdition => string.Equals(Edition, "Pro", StringComparison.OrdinalIgnoreCase);

    public static LicenseModel FromAquaticPrimeDictionary(IDictionary<string, string> fields)
        => new(new Dictionary<string, string>(fields, StringComparer.OrdinalIgnoreCase));

    private string? Field(string key)
        => Fields.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value) ? value.Trim() : null;
}
