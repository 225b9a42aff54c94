/*
 * Stores quotes and their lines in SQLite and returns Quote objects with their customer attached.
 * Reads map the quote row through MapQuote and the lines through GetLines; GetById loads lines,
 * while GetQuotes leaves them out and matches customers from one dictionary built per call. Save
 * writes the quote row and replaces all of its lines inside one transaction, then writes an audit
 * entry once the transaction commits. Delete removes a draft or marks any other allowed quote as
 * cancelled, and refuses quotes in billing states or referenced by an invoice. Each public method
 * opens its own connection from the factory.
 */
using Microsoft.Data.Sqlite;
using VelteLio.Application.Services;
using VelteLio.Domain;
using VelteLio.Infrastructure.Database;
using System.Globalization;

namespace VelteLio.Infrastructure.Repositories;
public sealed class QuoteRepository : IQuoteRepository
{
    private readonly SqliteConnectionFactory _factory;
    private readonly ICustomerRepository _customers;
    private readonly IAuditLogRepository _audit;
    public QuoteRepository(SqliteConnectionFactory factory, ICustomerRepository customers, IAuditLogRepository audit) { _factory = factory; _customers = customers; _audit = audit; }
    public IReadOnlyList<Quote> GetQuotes(QuoteStatus? status = null, string? search = null)
    {
        var rows = new List<Quote>();
        // All customers are read once and keyed by Id, so each row's customer is a dictionary
        // lookup rather than a query; ToDictionary throws if two customers share an Id.
        var customers = _customers.GetAll(true).ToDictionary(c => c.Id);
        using var con = _factory.CreateConnection(); con.Open(); using var cmd = con.CreateCommand();
        var filters=new List<string>();
        if(status.HasValue){filters.Add("q.status = $status");cmd.Parameters.AddValue("$status",(int)status.Value);}
        // The term is wrapped in % so it matches anywhere in the quote number or the customer
        // name; for example, "12" finds OFF-2024-0123. Both LIKE clauses share the one parameter.
        if(!string.IsNullOrWhiteSpace(search)){filters.Add("(q.quote_no LIKE $search OR c.name LIKE $search)");cmd.Parameters.AddValue("$search","%"+search+"%");}
        // Filters are joined with AND, so a status and a search must both match; with no filters,
        // no WHERE clause is emitted. The inner join drops quotes whose customer row is missing,
        // and rows sort by newest quote date, then by highest id.
        cmd.CommandText="SELECT q.*, c.name AS customer_name\r\nFROM quotes q\r\nJOIN customers c ON c.id = q.customer_id\r\n"+(filters.Count==0?string.Empty:"WHERE "+string.Join(" AND ",filters))+"\r\nORDER BY q.quote_date DESC, q.id DESC";
        // Lines are not loaded here, and Customer stays null when the dictionary has no entry for
        // the id.
        using var r=cmd.ExecuteReader();while(r.Read()){var q=MapQuote(r);customers.TryGetValue(q.CustomerId,out var cust);q.Customer=cust;rows.Add(q);}return rows;
    }
    public Quote? GetById(int id)
    {
        using var con = _factory.CreateConnection(); con.Open();
        using var cmd = con.CreateCommand(); cmd.CommandText = "SELECT * FROM quotes WHERE id=$id"; cmd.Parameters.AddValue("$id", id);
        using var r = cmd.ExecuteReader(); if (!r.Read()) return null;
        // The customer comes from the customer repository, not from a join, and can be null.
        var q = MapQuote(r); q.Customer = _customers.GetById(q.CustomerId);
        // The quote reader is closed before GetLines runs a second command on the same connection.
        r.Close();
        q.Lines = GetLines(con, id);
        return q;
    }
    public int Save(Quote quote)
    {
        using var con = _factory.CreateConnection(); con.Open();
        using var tx = con.BeginTransaction();
        // An Id of 0 marks a new quote; any other value updates the existing row with that id.
        var isInsert = quote.Id == 0;
        using var cmd = con.CreateCommand(); cmd.Transaction = tx;
        // Both statements end with a SELECT, so ExecuteScalar returns the quote id either way:
        // last_insert_rowid() after an insert, or the bound $id after an update.
        if (isInsert) cmd.CommandText = "INSERT INTO quotes(quote_no,customer_id,quote_date,valid_until,status,language,currency,vat_applied,title,notes,overall_discount_type,overall_discount_percent,overall_discount_amount,overall_discount_applied,subtotal_net,vat_amount,total_gross,converted_invoice_id)\r\nVALUES($quote_no,$customer_id,$quote_date,$valid_until,$status,$language,$currency,$vat_applied,$title,$notes,$overall_discount_type,$overall_discount_percent,$overall_discount_amount,$overall_discount_applied,$subtotal_net,$vat_amount,$total_gross,$converted_invoice_id);\r\nSELECT last_insert_rowid();";
        else { cmd.CommandText = "UPDATE quotes SET quote_no=$quote_no,customer_id=$customer_id,quote_date=$quote_date,valid_until=$valid_until,status=$status,\r\nlanguage=$language,currency=$currency,vat_applied=$vat_applied,title=$title,notes=$notes,overall_discount_type=$overall_discount_type,\r\noverall_discount_percent=$overall_discount_percent,overall_discount_amount=$overall_discount_amount,overall_discount_applied=$overall_discount_applied,\r\nsubtotal_net=$subtotal_net,vat_amount=$vat_amount,total_gross=$total_gross,\r\nconverted_invoice_id=$converted_invoice_id,updated_at=CURRENT_TIMESTAMP\r\nWHERE id=$id;\r\nSELECT $id;"; cmd.Parameters.AddValue("$id", quote.Id); }
        // Shared parameters for both statements; the update's $id was added separately just above.
        AddQuoteParameters(cmd, quote);
        int id;
        try
        {
            // The new rowid is assigned to the passed quote only after the commit, so a save that
            // rolls back leaves a new quote at id 0 and a retry inserts it again.
            id = Convert.ToInt32(cmd.ExecuteScalar());
        }
        catch (SqliteException ex) when(ex.SqliteErrorCode == 19)
        {
            // Code 19 is SQLite's constraint error. When the message names quotes.quote_no, the
            // number is already taken; any other constraint becomes a generic error. Other SQLite
            // errors pass through unchanged, and in every case the transaction is disposed without
            // a commit, so it rolls back.
            Exception domain = ex.Message.Contains("quotes.quote_no", StringComparison.OrdinalIgnoreCase) ? new QuoteNumberAlreadyExistsException(quote.QuoteNo, ex) : new InvalidOperationException(AppText.T("ErrorQuoteSaveConstraint"), ex);
            AppLog.Error("SQLite rejected a quote save constraint.", domain);
            throw domain;
        }
        // Lines are replaced wholesale: every stored line of the quote is deleted and the current
        // ones are inserted again. Line ids therefore change on each save, and a line removed from
        // quote.Lines is gone from the database.
        using var d=con.CreateCommand();d.Transaction=tx;d.CommandText="DELETE FROM quote_lines WHERE quote_id=$id";d.Parameters.AddValue("$id",id);d.ExecuteNonQuery();
        // Position decides only the insert order; each line keeps its own Position value
        // unchanged.
        foreach (var line in quote.Lines.OrderBy(l => l.Position))
        {
            using var c = con.CreateCommand(); c.Transaction = tx;
            c.CommandText =
"INSERT INTO quote_lines(quote_id,product_id,position,line_type,item_no,text,description,quantity,unit,unit_price,discount_type,discount_percent,discount_amount,vat_rate,line_net,line_vat,line_gross)\r\nVALUES($quote_id,$product_id,$position,$line_type,$item_no,$text,$description,$quantity,$unit,$unit_price,$discount_type,$discount_percent,$discount_amount,$vat_rate,$line_net,$line_vat,$line_gross)";

            c.Parameters.AddValue("$quote_id", id); c.Parameters.AddValue("$product_id", line.ProductId); c.Parameters.AddValue("$position", line.Position);
            c.Parameters.AddValue("$line_type", (int)line.LineType); c.Parameters.AddValue("$item_no", line.ItemNo); c.Parameters.AddValue("$text", line.Text); c.Parameters.AddValue("$description", line.Description);
            c.Parameters.AddValue("$quantity", line.Quantity); c.Parameters.AddValue("$unit", line.Unit); c.Parameters.AddValue("$unit_price", line.UnitPrice); c.Parameters.AddValue("$discount_type", (int)line.DiscountMode);
            c.Parameters.AddValue("$discount_percent", line.DiscountPercent); c.Parameters.AddValue("$discount_amount", line.DiscountAmount); c.Parameters.AddValue("$vat_rate", line.VatRate); c.Parameters.AddValue("$line_net", line.LineNet); c.Parameters.AddValue("$line_vat", line.LineVat); c.Parameters.AddValue("$line_gross", line.LineGross);
            c.ExecuteNonQuery();
        }
        // The commit comes before the id is written back and before auditing, so the audit entry
        // is written outside the transaction and only for a committed save.
        tx.Commit(); quote.Id = id; _audit.Add("Quote", quote.Id, isInsert ? "Created" : "Updated", quote.QuoteNo); return quote.Id;
    }
    public void Delete(int id)
    {
        // GetById uses its own connection, so the status checks below rest on a separate read.
        var q=GetById(id); if(q==null)return;
        using var con=_factory.CreateConnection(); con.Open(); using var cmd=con.CreateCommand();
        // Quotes in billing states can neither be deleted nor cancelled.
        if(q.Status==QuoteStatus.Converted||q.Status==QuoteStatus.InBilling||q.Status==QuoteStatus.FullyBilled){throw new InvalidOperationException(AppText.T("ErrorQuoteBillingCannotDelete"));}

        using var linkedInvoices = con.CreateCommand();
        // An invoice that points to this quote through source_quote_id also blocks removal,
        // whatever the quote's status.
        linkedInvoices.CommandText = "SELECT COUNT(1) FROM invoices WHERE source_quote_id = @quoteId;";
        linkedInvoices.Parameters.AddWithValue("@quoteId", id);
        var linkedInvoiceCount = Convert.ToInt32(linkedInvoices.ExecuteScalar(), CultureInfo.InvariantCulture);
        if (linkedInvoiceCount > 0)
        {
            throw new InvalidOperationException(AppText.T("ErrorQuoteHasLinkedInvoice"));
        }

        // Drafts are removed outright. Any other allowed status keeps the row and sets it to
        // Cancelled, and each path writes its own audit action.
        if(q.Status==QuoteStatus.Draft){cmd.CommandText="DELETE FROM quotes WHERE id=$id";cmd.Parameters.AddValue("$id",id);
        cmd.ExecuteNonQuery();_audit.Add("Quote",id,"Deleted",q.QuoteNo);}
        else{cmd.CommandText="UPDATE quotes SET status=$status, updated_at=CURRENT_TIMESTAMP WHERE id=$id";
        cmd.Parameters.AddValue("$status",(int)QuoteStatus.Cancelled);cmd.Parameters.AddValue("$id",id);
        cmd.ExecuteNonQuery();_audit.Add("Quote",id,"Cancelled",q.QuoteNo);}
    }
    public bool IsConverted(int quoteId) { using var con=_factory.CreateConnection(); con.Open(); return IsConverted(con,quoteId); }
    /// <summary>
    /// Returns false when no quote has this id or its status is NULL, and true only when the status
    /// equals Converted.
    /// </summary>
    private static bool IsConverted(SqliteConnection con,int quoteId){using var c=con.CreateCommand();c.CommandText="SELECT status FROM quotes WHERE id=$id";c.Parameters.AddValue("$id",quoteId);var val=c.ExecuteScalar();return val!=null&&val!=DBNull.Value&&Convert.ToInt32(val)==(int)QuoteStatus.Converted;}
    /// <summary>
    /// The number part starts at character 10, after the nine-character prefix for a four-digit
    /// year, and LENGTH &lt;= 15 skips numbers longer than six digits. For example, if the highest
    /// number is OFF-2024-0041, this gives 41+1 = 42 and "OFF-2024-0042"; with no match, it gives
    /// 0+1 and "OFF-2024-0001". Numbers above 9999 print without padding.
    /// </summary>
    public string NextQuoteNo(int year){using var con=_factory.CreateConnection();con.Open();using var c=con.CreateCommand();c.CommandText="SELECT COALESCE(MAX(CAST(SUBSTR(quote_no, 10) AS INTEGER)),0)+1 FROM quotes WHERE quote_no LIKE $prefix AND LENGTH(quote_no) <= 15";c.Parameters.AddValue("$prefix",$"OFF-{year}-%");var n=Convert.ToInt64(c.ExecuteScalar());return $"OFF-{year}-{n:0000}";}
    /// <summary>
    /// When line_type is absent or holds any value other than DocumentDiscount, the line maps to
    /// Standard. A NULL product_id becomes null, and the other columns are read by name.
    /// </summary>
    private static List<QuoteLine> GetLines(SqliteConnection con,int quoteId){var list=new List<QuoteLine>();using var c=con.CreateCommand();c.CommandText="SELECT * FROM quote_lines WHERE quote_id=$id ORDER BY position";c.Parameters.AddValue("$id",quoteId);using var r=c.ExecuteReader();while(r.Read())list.Add(new QuoteLine{Id=r.GetInt32(r.GetOrdinal("id")),QuoteId=r.GetInt32(r.GetOrdinal("quote_id")),ProductId=r.IsDBNull(r.GetOrdinal("product_id"))?null:r.GetInt32(r.GetOrdinal("product_id")),Position=r.GetInt32(r.GetOrdinal("position")),LineType=HasColumn(r,"line_type")&&r.GetInt32(r.GetOrdinal("line_type"))==(int)DocumentLineType.DocumentDiscount?DocumentLineType.DocumentDiscount:DocumentLineType.Standard,ItemNo=DbUtils.GetStringOrEmpty(r,"item_no"),Text=DbUtils.GetStringOrEmpty(r,"text"),Description=DbUtils.GetStringOrEmpty(r,"description"),Quantity=DbUtils.GetDecimalSafe(r,"quantity"),Unit=DbUtils.GetStringOrEmpty(r,"unit"),UnitPrice=DbUtils.GetDecimalSafe(r,"unit_price"),DiscountMode=(DiscountType)r.GetInt32(r.GetOrdinal("discount_type")),DiscountPercent=DbUtils.GetDecimalSafe(r,"discount_percent"),DiscountAmount=DbUtils.GetDecimalSafe(r,"discount_amount"),VatRate=DbUtils.GetDecimalSafe(r,"vat_rate"),LineNet=DbUtils.GetDecimalSafe(r,"line_net"),LineVat=DbUtils.GetDecimalSafe(r,"line_vat"),LineGross=DbUtils.GetDecimalSafe(r,"line_gross")});return list;}

    /// <summary>
    /// Columns checked with HasColumn fall back when the result lacks them: VatApplied becomes true
    /// and the overall discount fields become 0. Reading by name means the extra customer_name
    /// column from GetQuotes is ignored.
    /// </summary>
    private static Quote MapQuote(SqliteDataReader r) => new()
    {
        Id = r.GetInt32(r.GetOrdinal("id")),
        QuoteNo = DbUtils.GetStringOrEmpty(r, "quote_no"),
        CustomerId = r.GetInt32(r.GetOrdinal("customer_id")),
        QuoteDate = DbUtils.GetDateOnly(r, "quote_date"),
        ValidUntil = DbUtils.GetDateOnly(r, "valid_until"),
        Status = (QuoteStatus)r.GetInt32(r.GetOrdinal("status")),
        Language = (CustomerLanguage)r.GetInt32(r.GetOrdinal("language")),
        Currency = DbUtils.GetStringOrEmpty(r, "currency"),
        VatApplied = HasColumn(r, "vat_applied") ? r.GetInt32(r.GetOrdinal("vat_applied")) != 0 : true,
        Title = DbUtils.GetNullableString(r, "title"),
        Notes = DbUtils.GetNullableString(r, "notes"),
        OverallDiscountMode = (DiscountType)(HasColumn(r, "overall_discount_type") ? r.GetInt32(r.GetOrdinal("overall_discount_type")) : 0),
        OverallDiscountPercent = HasColumn(r, "overall_discount_percent") ? DbUtils.GetDecimalSafe(r, "overall_discount_percent") : 0m,
        OverallDiscountAmount = HasColumn(r, "overall_discount_amount") ? DbUtils.GetDecimalSafe(r, "overall_discount_amount") : 0m,
        OverallDiscountApplied = HasColumn(r, "overall_discount_applied") ? DbUtils.GetDecimalSafe(r, "overall_discount_applied") : 0m,
        SubtotalNet = DbUtils.GetDecimalSafe(r, "subtotal_net"),
        VatAmount = DbUtils.GetDecimalSafe(r, "vat_amount"),
        TotalGross = DbUtils.GetDecimalSafe(r, "total_gross"),
        ConvertedInvoiceId = r.IsDBNull(r.GetOrdinal("converted_invoice_id"))?null:r.GetInt32(r.GetOrdinal("converted_invoice_id"))
    };



    /// <summary>
    /// Linear, case-insensitive scan of the result's column names, repeated for each optional
    /// column of each row mapped.
    /// </summary>
    private static bool HasColumn(SqliteDataReader reader, string columnName)
    {
        for (var i = 0; i < reader.FieldCount; i++)
            if (string.Equals(reader.GetName(i), columnName, StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }

    private static void AddQuoteParameters(SqliteCommand cmd, Quote q)
    {
        // Dates are written as yyyy-MM-dd text, enums as their int values and VatApplied as 1 or
        // 0; MapQuote reads the enums and flags back in those forms.
        cmd.Parameters.AddValue("$quote_no", q.QuoteNo); cmd.Parameters.AddValue("$customer_id", q.CustomerId); cmd.Parameters.AddValue("$quote_date", q.QuoteDate.ToString("yyyy-MM-dd")); cmd.Parameters.AddValue("$valid_until", q.ValidUntil.ToString("yyyy-MM-dd"));
        cmd.Parameters.AddValue("$status", (int)q.Status); cmd.Parameters.AddValue("$language", (int)q.Language); cmd.Parameters.AddValue("$currency", q.Currency); cmd.Parameters.AddValue("$vat_applied", q.VatApplied ? 1 : 0); cmd.Parameters.AddValue("$title", q.Title); cmd.Parameters.AddValue("$notes", q.Notes);
        cmd.Parameters.AddValue("$overall_discount_type", (int)q.OverallDiscountMode);
        cmd.Parameters.AddValue("$overall_discount_percent", q.OverallDiscountPercent);
        cmd.Parameters.AddValue("$overall_discount_amount", q.OverallDiscountAmount);
        cmd.Parameters.AddValue("$overall_discount_applied", q.OverallDiscountApplied);
        cmd.Parameters.AddValue("$subtotal_net", q.SubtotalNet); cmd.Parameters.AddValue("$vat_amount", q.VatAmount); cmd.Parameters.AddValue("$total_gross", q.TotalGross); cmd.Parameters.AddValue("$converted_invoice_id", q.ConvertedInvoiceId);
    }
}
