/*
 * Keeps the quote terms text in four languages, plus a flag for including it in quote PDFs, in a
 * single quote_terms row with id 1. Get reads that row, Save upserts every field and
 * SetIncludeInQuotePdf upserts only the flag. Both writers call EnsureWritable on the factory
 * first, and they add an audit entry only when an audit repository was supplied.
 */
using Microsoft.Data.Sqlite;
using VelteLio.Domain;
using VelteLio.Infrastructure.Database;
namespace VelteLio.Infrastructure.Repositories;
public sealed class QuoteTermsRepository : IQuoteTermsRepository
{
    private readonly SqliteConnectionFactory _factory; private readonly IAuditLogRepository? _audit;
    public QuoteTermsRepository(SqliteConnectionFactory factory, IAuditLogRepository? audit = null) { _factory = factory; _audit = audit; }
    public QuoteTerms Get()
    {
        using var con = _factory.CreateConnection(); con.Open();
        using var cmd = con.CreateCommand();
        cmd.CommandText = "SELECT id,content_de,content_fr,content_it,content_en,include_in_quote_pdf,updated_at FROM quote_terms WHERE id=1;";
        using var r = cmd.ExecuteReader();
        // When row 1 does not exist yet, this returns a default QuoteTerms rather than null.
        if (!r.Read()) return new QuoteTerms();
        return new QuoteTerms { Id=r.GetInt32(0), ContentDe=DbUtils.GetStringOrEmpty(r,"content_de"), ContentFr=DbUtils.GetStringOrEmpty(r,"content_fr"), ContentIt=DbUtils.GetStringOrEmpty(r,"content_it"), ContentEn=DbUtils.GetStringOrEmpty(r,"content_en"), IncludeInQuotePdf=r.GetInt32(r.GetOrdinal("include_in_quote_pdf"))!=0, UpdatedAt=DbUtils.GetNullableDateTime(r,"updated_at") };
    }
    public void Save(QuoteTerms terms)
    {
        ArgumentNullException.ThrowIfNull(terms);
        _factory.EnsureWritable();
        using var con = _factory.CreateConnection(); con.Open();
        using var cmd = con.CreateCommand();
        // ON CONFLICT turns the insert into an update of row 1, so repeated saves keep one row and
        // refresh updated_at each time.
        cmd.CommandText =
@"INSERT INTO quote_terms(id,content_de,content_fr,content_it,content_en,include_in_quote_pdf,updated_at)
VALUES(1,$de,$fr,$it,$en,$include,CURRENT_TIMESTAMP)
ON CONFLICT(id) DO UPDATE SET
    content_de=excluded.content_de,
    content_fr=excluded.content_fr,
    content_it=excluded.content_it,
    content_en=excluded.content_en,
    include_in_quote_pdf=excluded.include_in_quote_pdf,
    updated_at=CURRENT_TIMESTAMP;";
        cmd.Parameters.AddValue("$de",terms.ContentDe);
        cmd.Parameters.AddValue("$fr",terms.ContentFr);
        cmd.Parameters.AddValue("$it",terms.ContentIt);
        cmd.Parameters.AddValue("$en",terms.ContentEn);
        cmd.Parameters.AddValue("$include",terms.IncludeInQuotePdf?1:0);
        cmd.ExecuteNonQuery();
        _audit?.Add("QuoteTerms",1,"Updated",$"Languages=DE,FR,IT,EN, IncludeInQuotePdf={terms.IncludeInQuotePdf}");
    }
    public void SetIncludeInQuotePdf(bool enabled)
    {
        _factory.EnsureWritable();
        using var con = _factory.CreateConnection(); con.Open();
        using var cmd = con.CreateCommand();
        // When row 1 is missing, it is created with only the flag set and the content columns take
        // the table's defaults; an existing row keeps its text unchanged.
        cmd.CommandText =
@"INSERT INTO quote_terms(id,include_in_quote_pdf,updated_at)
VALUES(1,$enabled,CURRENT_TIMESTAMP)
ON CONFLICT(id) DO UPDATE SET
    include_in_quote_pdf=excluded.include_in_quote_pdf,
    updated_at=CURRENT_TIMESTAMP;";
        cmd.Parameters.AddValue("$enabled",enabled?1:0);
        cmd.ExecuteNonQuery();
        _audit?.Add("QuoteTerms",1,"PrintSettingChanged",$"IncludeInQuotePdf={enabled}");
    }
}
