namespace VelteLio.Domain;

public sealed class ProductTranslation
{
    public int ProductId { get; set; }
    /// <summary>
    /// ProductId and Language together select one translation.
    /// </summary>
    public CustomerLanguage Language { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
}
