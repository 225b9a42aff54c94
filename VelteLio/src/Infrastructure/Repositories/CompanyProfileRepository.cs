/*
 * Loads and updates the single company profile row with id 1. The company name is kept in line
 * with a name from a provider function, which defaults to the licensing policy. When the provider
 * returns a name, Get puts it on the returned object, Save runs the incoming name through the
 * policy before writing, and SynchronizeLicensedCompanyName rewrites the stored value so the
 * database matches. The internal constructor lets the provider be replaced. Audit entries are
 * written only when an audit repository was passed in.
 */
using Microsoft.Data.Sqlite;
using VelteLio.Application.Services.Licensing;
using VelteLio.Domain;
using VelteLio.Infrastructure.Database;

namespace VelteLio.Infrastructure.Repositories;

public sealed class CompanyProfileRepository : ICompanyProfileRepository
{
    private readonly SqliteConnectionFactory _factory;
    /// <summary>
    /// A null result means no name is enforced. A non-null result replaces the company name on
    /// every read and sync.
    /// </summary>
    private readonly Func<string?> _enforcedCompanyNameProvider;
    private readonly IAuditLogRepository? _audit;

    public CompanyProfileRepository(SqliteConnectionFactory factory)
        : this(factory, LicenseCompanyNamePolicy.GetCurrentEnforcedCompanyName, null)
    {
    }

    public CompanyProfileRepository(SqliteConnectionFactory factory, IAuditLogRepository audit)
        : this(factory, LicenseCompanyNamePolicy.GetCurrentEnforcedCompanyName, audit)
    {
    }

    internal CompanyProfileRepository(SqliteConnectionFactory factory, Func<string?> enforcedCompanyNameProvider,
        IAuditLogRepository? audit = null)
    {
        _factory = factory;
        // The provider is called on every Get and every sync, so a null delegate is rejected here
        // rather than failing on first use.
        _enforcedCompanyNameProvider = enforcedCompanyNameProvider ?? throw new ArgumentNullException(nameof(enforcedCompanyNameProvider));
        _audit = audit;
    }

    public CompanyProfile Get()
    {
        using SqliteConnection conn = _factory.CreateConnection();
        conn.Open();
        using SqliteCommand cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM company_profile WHERE id = 1";
        using SqliteDataReader r = cmd.ExecuteReader();
        // If row 1 is missing, a default profile is returned with the enforced name still applied,
        // so callers never receive null.
        return r.Read() ? ApplyLicensedCompanyName(Map(r)) : ApplyLicensedCompanyName(new CompanyProfile());
    }

    public void Save(CompanyProfile p)
    {
        // This assigns to the caller's object, so after Save the caller's profile holds the name
        // that was actually written.
        p.CompanyName = LicenseCompanyNamePolicy.EnforceForSave(p.CompanyName, _enforcedCompanyNameProvider);
        using SqliteConnection conn = _factory.CreateConnection();
        conn.Open();
        using SqliteCommand cmd = conn.CreateCommand();
        // This statement only updates and never inserts. If row 1 does not exist, nothing is
        // written and no audit entry follows.
        cmd.CommandText = @"UPDATE company_profile SET
    company_name=$company_name, contact_person=$contact_person, street=$street, house_no=$house_no,
    postal_code=$postal_code, city=$city, country_code=$country_code, vat_number=$vat_number,
    enterprise_id=$enterprise_id, website=$website, phone=$phone, email=$email,
    logo_base64=$logo_base64, logo_mime_type=$logo_mime_type,
    iban=$iban, qr_iban=$qr_iban, payment_terms_days=$payment_terms_days, default_currency=$default_currency,
    is_vat_liable=$is_vat_liable, default_vat_rate=$default_vat_rate,
    recipient_address_position=$recipient_address_position, pdf_accent_color=$pdf_accent_color
WHERE id = 1;";
        cmd.Parameters.AddValue("$company_name", p.CompanyName);
        cmd.Parameters.AddValue("$contact_person", p.ContactPerson);
        cmd.Parameters.AddValue("$street", p.Street);
        cmd.Parameters.AddValue("$house_no", p.HouseNo);
        cmd.Parameters.AddValue("$postal_code", p.PostalCode);
        cmd.Parameters.AddValue("$city", p.City);
        cmd.Parameters.AddValue("$country_code", p.CountryCode);
        cmd.Parameters.AddValue("$vat_number", p.VatNumber);
        cmd.Parameters.AddValue("$enterprise_id", p.EnterpriseId);
        cmd.Parameters.AddValue("$website", p.Website);
        cmd.Parameters.AddValue("$phone", p.Phone);
        cmd.Parameters.AddValue("$email", p.Email);
        cmd.Parameters.AddValue("$logo_base64", p.LogoBase64);
        cmd.Parameters.AddValue("$logo_mime_type", p.LogoMimeType);
        cmd.Parameters.AddValue("$iban", p.Iban);
        cmd.Parameters.AddValue("$qr_iban", p.QrIban);
        cmd.Parameters.AddValue("$payment_terms_days", p.PaymentTermsDays);
        cmd.Parameters.AddValue("$default_currency", p.DefaultCurrency);
        // Stored as 0 or 1 to match Map, which reads any non-zero value as true.
        cmd.Parameters.AddValue("$is_vat_liable", p.IsVatLiable ? 1 : 0);
        cmd.Parameters.AddValue("$default_vat_rate", p.DefaultVatRate);
        // The enum is stored as its integer value. Map turns values that are not defined in the
        // enum back into the default.
        cmd.Parameters.AddValue("$recipient_address_position", (int)p.RecipientAddressPosition);
        // The colour is normalized both here and in Map, so values in the database and in memory
        // follow the same form.
        cmd.Parameters.AddValue("$pdf_accent_color", PdfThemeColor.NormalizeOrDefault(p.PdfAccentColor));
        // The affected-row count is 0 when row 1 is missing, and in that case the audit entry is
        // skipped.
        if (cmd.ExecuteNonQuery() > 0)
        {
            // An Id of 0 is logged as 1, because the UPDATE always targets row 1.
            _audit?.Add("CompanyProfile", p.Id == 0 ? 1 : p.Id, "Updated", "CompanyName=" + p.CompanyName);
        }
    }

    /// <summary>
    /// Returns true only when it rewrote the stored name. If no name is enforced, it returns false
    /// without touching the database.
    /// </summary>
    internal bool SynchronizeLicensedCompanyName()
    {
        string? enforcedCompanyName = _enforcedCompanyNameProvider();
        if (enforcedCompanyName is null)
        {
            return false;
        }

        // Runs before the connection opens, so a read-only state is caught before any query once a
        // name is enforced.
        _factory.EnsureWritable();
        using SqliteConnection connection = _factory.CreateConnection();
        connection.Open();
        using SqliteCommand selectCommand = connection.CreateCommand();
        selectCommand.CommandText = "SELECT company_name FROM company_profile WHERE id = 1";
        // A missing row or a NULL name becomes an empty string, so the comparison below sees it as
        // differing from any non-empty enforced name.
        string currentCompanyName = Convert.ToString(selectCommand.ExecuteScalar()) ?? string.Empty;
        // The comparison is ordinal, so differences in case or spacing count. For example, a
        // stored "abc" against an enforced "ABC" triggers the update.
        if (string.Equals(currentCompanyName, enforcedCompanyName, StringComparison.Ordinal))
        {
            return false;
        }

        using SqliteCommand updateCommand = connection.CreateCommand();
        updateCommand.CommandText = "UPDATE company_profile SET company_name=$company_name WHERE id = 1";
        updateCommand.Parameters.AddValue("$company_name", enforcedCompanyName);
        updateCommand.ExecuteNonQuery();
        _audit?.Add("CompanyProfile", 1, "LicensedCompanyNameSynchronized", $"CompanyName={enforcedCompanyName}");
        return true;
    }

    /// <summary>
    /// Changes only the in-memory object. The stored name stays as it is until Save or
    /// SynchronizeLicensedCompanyName runs.
    /// </summary>
    private CompanyProfile ApplyLicensedCompanyName(CompanyProfile profile)
    {
        string? enforcedCompanyName = _enforcedCompanyNameProvider();
        if (enforcedCompanyName is not null)
        {
            profile.CompanyName = enforcedCompanyName;
        }

        return profile;
    }

    /// <summary>
    /// Required text columns map to an empty string when NULL, while optional ones stay null. A
    /// recipient_address_position that is not defined in the enum falls back to the enum's default
    /// rather than throwing.
    /// </summary>
    private static CompanyProfile Map(SqliteDataReader r) => new()
    {
        Id=r.GetInt32(r.GetOrdinal("id")),
        CompanyName=DbUtils.GetStringOrEmpty(r,"company_name"),
        ContactPerson=DbUtils.GetStringOrEmpty(r,"contact_person"),
        Street=DbUtils.GetStringOrEmpty(r,"street"),
        HouseNo=DbUtils.GetStringOrEmpty(r,"house_no"),
        PostalCode=DbUtils.GetStringOrEmpty(r,"postal_code"),
        City=DbUtils.GetStringOrEmpty(r,"city"),
        CountryCode=DbUtils.GetStringOrEmpty(r,"country_code"),
        VatNumber=DbUtils.GetNullableString(r,"vat_number"),
        EnterpriseId=DbUtils.GetNullableString(r,"enterprise_id"),
        Website=DbUtils.GetNullableString(r,"website"),
        Phone=DbUtils.GetNullableString(r,"phone"),
        Email=DbUtils.GetNullableString(r,"email"),
        LogoBase64=DbUtils.GetNullableString(r,"logo_base64"),
        LogoMimeType=DbUtils.GetNullableString(r,"logo_mime_type"),
        Iban=DbUtils.GetStringOrEmpty(r,"iban"),
        QrIban=DbUtils.GetNullableString(r,"qr_iban"),
        PaymentTermsDays=r.GetInt32(r.GetOrdinal("payment_terms_days")),
        DefaultCurrency=DbUtils.GetStringOrEmpty(r,"default_currency"),
        IsVatLiable=r.GetInt32(r.GetOrdinal("is_vat_liable"))!=0,
        DefaultVatRate=DbUtils.GetDecimalSafe(r,"default_vat_rate"),
        RecipientAddressPosition=Enum.IsDefined(typeof(RecipientAddressPosition), r.GetInt32(r.GetOrdinal("recipient_address_position")))
            ? (RecipientAddressPosition)r.GetInt32(r.GetOrdinal("recipient_address_position"))
            : default,
        PdfAccentColor=PdfThemeColor.NormalizeOrDefault(DbUtils.GetNullableString(r,"pdf_accent_color"))
    };
}
