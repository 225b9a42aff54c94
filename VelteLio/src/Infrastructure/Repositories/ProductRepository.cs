/*
 * Stores products and their per-language translations in SQLite, opening a new connection from the
 * factory for each call. Saves trim the SKU, clamp the discount fields and check for an existing
 * SKU before writing. If SQLite still rejects a duplicate SKU, the error becomes
 * ProductSkuAlreadyExistsException. Deletes only deactivate a row. Non-DE names and descriptions
 * are read through a lock-guarded in-memory cache: GetAll fills it with every translation,
 * GetCachedTranslation adds one key at a time, and SaveTranslations clears one product's keys.
 * When an audit repository is supplied, saves, deactivations and translation updates each add an
 * entry.
 */
using Microsoft.Data.Sqlite;
using VelteLio.Application.Services;
using VelteLio.Domain;
using VelteLio.Infrastructure.Database;

namespace VelteLio.Infrastructure.Repositories;

public sealed class ProductRepository(SqliteConnectionFactory factory, IAuditLogRepository? audit) : IProductRepository
{
    private readonly SqliteConnectionFactory _factory = factory;
    private readonly IAuditLogRepository? _audit = audit;

    /// <summary>
    /// Leaves the audit repository null, so every `_audit?.Add` call is skipped.
    /// </summary>
    public ProductRepository(SqliteConnectionFactory factory) : this(factory, null)
    {
    }

    // Cache for translations to avoid per-item queries
    private readonly Dictionary<(int ProductId, CustomerLanguage Language), ProductTranslation?> _translationCache = [];
    /// <summary>
    /// Every read and write of _translationCache takes this lock. Database queries run outside it.
    /// A cached null value means the lookup was done and no translation was found.
    /// </summary>
    private readonly object _translationCacheLock = new();

    public IReadOnlyList<Product> GetAll(bool includeInactive = true)
    {
        List<Product> list = [];
        using SqliteConnection con = _factory.CreateConnection();
        con.Open();
        using SqliteCommand cmd = con.CreateCommand();
        // When includeInactive is false, only rows with is_active = 1 are returned. Either way the
        // rows are ordered by SKU.
        cmd.CommandText = "SELECT * FROM products " + (includeInactive ? string.Empty : "WHERE is_active = 1 ") + "ORDER BY sku";
        using SqliteDataReader r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(Map(r));
        // The reader is closed before the same connection runs the translation query.
        r.Close();
        // Loads every translation row, not just those of the returned products, so later localized
        // lookups can be answered from the cache.
        PrimeTranslationCache(con);
        return list;
    }

    public Product? GetById(int id)
    {
        using SqliteConnection con = _factory.CreateConnection();
        con.Open();
        using SqliteCommand cmd = con.CreateCommand();
        cmd.CommandText = "SELECT * FROM products WHERE id=$id";
        cmd.Parameters.AddValue("$id", id);
        using SqliteDataReader r = cmd.ExecuteReader();
        // An unknown id gives null. Only the first row is mapped.
        return r.Read() ? Map(r) : null;
    }

    public Product? GetBySku(string sku)
    {
        // The SKU is trimmed first, so "  AB-1 " is looked up as "AB-1". A null or blank SKU
        // returns null without opening a connection.
        string normalizedSku = NormalizeSku(sku);
        if (normalizedSku.Length == 0)
            return null;

        using SqliteConnection connection = _factory.CreateConnection();
        connection.Open();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "SELECT * FROM products WHERE sku=$sku";
        command.Parameters.AddValue("$sku", normalizedSku);
        using SqliteDataReader reader = command.ExecuteReader();
        return reader.Read() ? Map(reader) : null;
    }

    public bool SkuExists(string sku, int? excludeProductId = null)
    {
        string normalizedSku = NormalizeSku(sku);
        // A blank SKU is never reported as taken.
        if (normalizedSku.Length == 0)
            return false;

        using SqliteConnection connection = _factory.CreateConnection();
        connection.Open();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = """
SELECT EXISTS(
    SELECT 1
    FROM products
    WHERE sku=$sku
      AND ($exclude_id IS NULL OR id<>$exclude_id)
);
""";
        command.Parameters.AddValue("$sku", normalizedSku);
        // A null exclusion is sent as DBNull, so the IS NULL branch matches every row. An id lets
        // an update ignore the product's own row.
        command.Parameters.AddValue("$exclude_id", (object?)excludeProductId ?? DBNull.Value);
        // EXISTS yields 0 or 1.
        return Convert.ToInt32(command.ExecuteScalar()) == 1;
    }

    public int Save(Product p)
    {
        // Captured before Id is overwritten with the inserted rowid, so the audit action can still
        // tell a create from an update.
        bool isNew = p.Id == 0;
        // Both normalizations change the caller's Product object, and the SKU check below uses the
        // trimmed value.
        p.Sku = NormalizeSku(p.Sku);
        NormalizeDiscount(p);
        if (SkuExists(p.Sku, p.Id == 0 ? null : p.Id))
        {
            AppLog.Warning($"Product save rejected because the SKU already exists. ProductId={p.Id}, Sku={p.Sku}");
            throw new ProductSkuAlreadyExistsException(p.Sku);
        }

        using SqliteConnection con = _factory.CreateConnection();
        con.Open();
        using SqliteCommand cmd = con.CreateCommand();
        // Id 0 means insert. Both statements end with a SELECT, last_insert_rowid() or the echoed
        // $id, so ExecuteScalar returns the row's id in either case.
        if (p.Id == 0)
            cmd.CommandText = """
INSERT INTO products(sku,name_de,description_de,unit,unit_price,vat_rate,discount_type,discount_percent,discount_amount,discount_from_quantity,is_percent_based,is_active)
VALUES($sku,$name_de,$description_de,$unit,$unit_price,$vat_rate,$discount_type,$discount_percent,$discount_amount,$discount_from_quantity,$is_percent_based,$is_active);
SELECT last_insert_rowid();
""";
        else
        {
            cmd.CommandText = """
UPDATE products SET sku=$sku,name_de=$name_de,description_de=$description_de,unit=$unit,unit_price=$unit_price,
vat_rate=$vat_rate,discount_type=$discount_type,discount_percent=$discount_percent,discount_amount=$discount_amount,discount_from_quantity=$discount_from_quantity,
is_percent_based=$is_percent_based,is_active=$is_active,updated_at=CURRENT_TIMESTAMP WHERE id=$id;
SELECT $id;
""";
            cmd.Parameters.AddValue("$id", p.Id);
        }
        AddParameters(cmd, p);
        try
        {
            // The returned id is written back to the caller's object.
            p.Id = Convert.ToInt32(cmd.ExecuteScalar()!);
        }
        catch (SqliteException exception) when (IsProductSkuUniqueConstraint(exception))
        {
            // The earlier SkuExists check and this write use separate connections, so the unique
            // constraint can still fire. It is rethrown as the same exception type as the
            // pre-check, with the SQLite error kept as the inner exception.
            ProductSkuAlreadyExistsException duplicateSkuException = new(p.Sku, exception);
            AppLog.Error("SQLite rejected a duplicate product SKU.", duplicateSkuException);
            throw duplicateSkuException;
        }
        // Written only after the write succeeded.
        _audit?.Add("Product", p.Id, isNew ? "Created" : "Updated", "Sku=" + p.Sku + "; Name=" + p.NameDe);
        return p.Id;
    }

    /// <summary>
    /// Soft delete: the row stays and is_active is set to 0.
    /// </summary>
    public void Delete(int id)
    {
        // Read before the update so the audit entry can name the SKU and name.
        Product? previous = GetById(id);
        using SqliteConnection con = _factory.CreateConnection();
        con.Open();
        using SqliteCommand cmd = con.CreateCommand();
        cmd.CommandText = "UPDATE products SET is_active = 0, updated_at=CURRENT_TIMESTAMP WHERE id=$id";
        cmd.Parameters.AddValue("$id", id);
        // An id that matches no row changes nothing and writes no audit entry.
        if (cmd.ExecuteNonQuery() > 0)
            _audit?.Add("Product", id, "Deactivated", previous is null ? null : "Sku=" + previous.Sku + "; Name=" + previous.NameDe);
    }

    /// <summary>
    /// Reads straight from the database and bypasses the cache.
    /// </summary>
    public IReadOnlyList<ProductTranslation> GetTranslations(int productId)
    {
        List<ProductTranslation> list = [];
        using SqliteConnection con = _factory.CreateConnection();
        con.Open();
        using SqliteCommand cmd = con.CreateCommand();
        cmd.CommandText = "SELECT * FROM product_translations WHERE product_id=$id ORDER BY language";
        cmd.Parameters.AddValue("$id", productId);
        using SqliteDataReader r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new ProductTranslation
            {
                ProductId = r.GetInt32(r.GetOrdinal("product_id")),
                Language = (CustomerLanguage)r.GetInt32(r.GetOrdinal("language")),
                Name = DbUtils.GetStringOrEmpty(r, "name"),
                Description = DbUtils.GetStringOrEmpty(r, "description")
            });
        return list;
    }

    public IReadOnlyList<ProductTranslation> GetAllTranslations()
    {
        List<ProductTranslation> list = [];
        using SqliteConnection con = _factory.CreateConnection();
        con.Open();
        using SqliteCommand cmd = con.CreateCommand();
        cmd.CommandText = "SELECT * FROM product_translations ORDER BY product_id, language";
        using SqliteDataReader r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new ProductTranslation
            {
                ProductId = r.GetInt32(r.GetOrdinal("product_id")),
                Language = (CustomerLanguage)r.GetInt32(r.GetOrdinal("language")),
                Name = DbUtils.GetStringOrEmpty(r, "name"),
                Description = DbUtils.GetStringOrEmpty(r, "description")
            });
        return list;
    }

    public void SaveTranslations(int productId, IEnumerable<ProductTranslation> translations)
    {
        // DE entries and entries with a blank name are dropped, because the DE text comes from the
        // product's own name and description.
        List<ProductTranslation> items = [.. translations.Where(x => x.Language != CustomerLanguage.DE && !string.IsNullOrWhiteSpace(x.Name))];

        // Cleared before writing, so the next lookups for this product go back to the database.
        lock (_translationCacheLock)
        {
            // Clear cached translations for this product.
            foreach (var key in _translationCache.Keys.Where(key => key.ProductId == productId).ToList())
                _translationCache.Remove(key);
        }

        using SqliteConnection con = _factory.CreateConnection();
        con.Open();
        // Use a transaction for better performance
        using var tx = con.BeginTransaction();
        using (SqliteCommand del = con.CreateCommand())
        {
            del.Transaction = tx;
            del.CommandText = "DELETE FROM product_translations WHERE product_id=$id";
            del.Parameters.AddValue("$id", productId);
            // Every existing translation of the product is deleted, so an empty input removes them
            // all.
            del.ExecuteNonQuery();
        }

        foreach (ProductTranslation t in items)
        {
            using SqliteCommand ins = con.CreateCommand();
            ins.Transaction = tx;
            ins.CommandText = "INSERT INTO product_translations(product_id,language,name,description) VALUES($product_id,$language,$name,$description)";
            ins.Parameters.AddValue("$product_id", productId);
            ins.Parameters.AddValue("$language", (int)t.Language);
            ins.Parameters.AddValue("$name", t.Name);
            ins.Parameters.AddValue("$description", t.Description);
            ins.ExecuteNonQuery();
        }
        // The delete and all inserts commit together. If an insert throws, the transaction is
        // disposed without a commit and nothing is applied.
        tx.Commit();
        // Languages are listed by enum name, in input order.
        string languages = string.Join(",", items.Select(x => x.Language));
        _audit?.Add("Product", productId, "TranslationsUpdated", $"Count={items.Count}; Languages={languages}");
    }

    /// <summary>
    /// DE returns NameDe. Any other language uses the cached translation's name, or falls back to
    /// NameDe when there is no translation.
    /// </summary>
    public string GetLocalizedName(Product product, CustomerLanguage language)
        => language == CustomerLanguage.DE ? product.NameDe : GetCachedTranslation(product.Id, language)?.Name ?? product.NameDe;

    public string GetLocalizedDescription(Product product, CustomerLanguage language)
    {
        if (language == CustomerLanguage.DE)
            return product.DescriptionDe;
        string? description = GetCachedTranslation(product.Id, language)?.Description;
        // Falls back to DescriptionDe when the translated description is blank, not only when the
        // translation is missing.
        return string.IsNullOrWhiteSpace(description) ? product.DescriptionDe : description;
    }

    /// <summary>
    /// Builds a local dictionary without the lock, then merges it under the lock. Existing keys are
    /// overwritten, and keys without a matching row are left as they are.
    /// </summary>
    private void PrimeTranslationCache(SqliteConnection con)
    {
        Dictionary<(int ProductId, CustomerLanguage Language), ProductTranslation?> translations = [];
        using SqliteCommand cmd = con.CreateCommand();
        cmd.CommandText = "SELECT product_id, language, name, description FROM product_translations";
        using SqliteDataReader r = cmd.ExecuteReader();
        while (r.Read())
        {
            ProductTranslation translation = new()
            {
                ProductId = r.GetInt32(0),
                Language = (CustomerLanguage)r.GetInt32(1),
                Name = r.GetString(2),
                Description = r.IsDBNull(3) ? string.Empty : r.GetString(3)
            };
            // If two rows have the same product and language, the later row wins.
            translations[(translation.ProductId, translation.Language)] = translation;
        }

        lock (_translationCacheLock)
        {
            foreach (var kvp in translations)
                _translationCache[kvp.Key] = kvp.Value;
        }
    }

    /// <summary>
    /// On a miss, all of the product's translations are queried and the requested language is
    /// stored, even as null. A missing translation is therefore not queried again until
    /// SaveTranslations clears the product's keys.
    /// </summary>
    private ProductTranslation? GetCachedTranslation(int productId, CustomerLanguage language)
    {
        (int, CustomerLanguage) key = (productId, language);
        lock (_translationCacheLock)
        {
            if (_translationCache.TryGetValue(key, out ProductTranslation? cached))
                return cached;
        }

        // Fall back to database query only if not in cache.
        ProductTranslation? t = GetTranslations(productId).FirstOrDefault(t => t.Language == language);
        lock (_translationCacheLock)
            _translationCache[key] = t;
        return t;
    }

    /// <summary>
    /// A null SKU becomes the empty string, and leading and trailing whitespace is removed.
    /// </summary>
    private static string NormalizeSku(string? sku) => sku?.Trim() ?? string.Empty;

    /// <summary>
    /// 19 is SQLite's constraint-violation code. The message check limits the match to the
    /// products.sku column, so other constraint failures still propagate.
    /// </summary>
    private static bool IsProductSkuUniqueConstraint(SqliteException exception)
        => exception.SqliteErrorCode == 19 && exception.Message.Contains("products.sku", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// An undefined mode becomes Percent and a negative quantity threshold becomes 0. Amount mode
    /// zeroes the percent and floors the amount at 0. Otherwise the percent is clamped to 0–100 and
    /// the amount zeroed, so Percent mode with 120 and 5 is saved as 100 and 0.
    /// </summary>
    private static void NormalizeDiscount(Product product)
    {
        product.DiscountMode = Enum.IsDefined(product.DiscountMode) ? product.DiscountMode : DiscountType.Percent;
        product.DiscountFromQuantity = Math.Max(0, product.DiscountFromQuantity);

        if (product.DiscountMode == DiscountType.Amount)
        {
            product.DiscountPercent = 0;
            product.DiscountAmount = Math.Max(0, product.DiscountAmount);
            return;
        }

        product.DiscountPercent = Math.Min(Math.Max(0, product.DiscountPercent), 100);
        product.DiscountAmount = 0;
    }

    /// <summary>
    /// Shared by the insert and the update. Booleans are stored as 1 or 0.
    /// </summary>
    private static void AddParameters(SqliteCommand cmd, Product p)
    {
        cmd.Parameters.AddValue("$sku", p.Sku);
        cmd.Parameters.AddValue("$name_de", p.NameDe);
        cmd.Parameters.AddValue("$description_de", p.DescriptionDe);
        cmd.Parameters.AddValue("$unit", p.Unit);
        cmd.Parameters.AddValue("$unit_price", p.UnitPrice);
        cmd.Parameters.AddValue("$vat_rate", p.VatRate);
        cmd.Parameters.AddValue("$discount_type", (int)p.DiscountMode);
        cmd.Parameters.AddValue("$discount_percent", p.DiscountPercent);
        cmd.Parameters.AddValue("$discount_amount", p.DiscountAmount);
        cmd.Parameters.AddValue("$discount_from_quantity", p.DiscountFromQuantity);
        cmd.Parameters.AddValue("$is_percent_based", p.IsPercentBased ? 1 : 0);
        cmd.Parameters.AddValue("$is_active", p.IsActive ? 1 : 0);
    }

    /// <summary>
    /// Reads columns by name. The flags are true only for exactly 1, and discount_type is cast
    /// without checking it is a defined value.
    /// </summary>
    private static Product Map(SqliteDataReader r) => new()
    {
        Id = r.GetInt32(r.GetOrdinal("id")),
        Sku = DbUtils.GetStringOrEmpty(r, "sku"),
        NameDe = DbUtils.GetStringOrEmpty(r, "name_de"),
        DescriptionDe = DbUtils.GetStringOrEmpty(r, "description_de"),
        Unit = DbUtils.GetStringOrEmpty(r, "unit"),
        UnitPrice = DbUtils.GetDecimalSafe(r, "unit_price"),
        VatRate = DbUtils.GetDecimalSafe(r, "vat_rate"),
        DiscountMode = (DiscountType)r.GetInt32(r.GetOrdinal("discount_type")),
        DiscountPercent = DbUtils.GetDecimalSafe(r, "discount_percent"),
        DiscountAmount = DbUtils.GetDecimalSafe(r, "discount_amount"),
        DiscountFromQuantity = DbUtils.GetDecimalSafe(r, "discount_from_quantity"),
        IsPercentBased = r.GetInt32(r.GetOrdinal("is_percent_based")) == 1,
        IsActive = r.GetInt32(r.GetOrdinal("is_active")) == 1
    };
}

/// <summary>
/// The message comes from the "ProductSkuAlreadyExists" app text, formatted with the SKU. Sku gives
/// callers the rejected value.
/// </summary>
public sealed class ProductSkuAlreadyExistsException(string sku, Exception? innerException = null)
    : InvalidOperationException(
        AppText.Format("ProductSkuAlreadyExists", sku),
        innerException)
{
    public string Sku { get; } = sku;
}
