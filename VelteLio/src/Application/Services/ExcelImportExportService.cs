/*
 * Reads and writes customers and products as XLSX workbooks through ClosedXML, mapping fixed
 * column positions to domain fields. Imports pick a sheet by name or fall back to the first sheet,
 * skip the first used row as a header, and wrap each data row in its own try/catch. A failing row
 * is logged and added to ImportResult.Errors, and the import moves on to the next row. Existing
 * records are matched by customer number or SKU and updated; otherwise new ones are created, and
 * each row is saved through the repository on its own. Exports write headers in the same column
 * order the imports read, then apply the shared FormatSheet styling. Product translations live in
 * a second sheet, which the import reads only after every product row has been processed.
 */
using System.IO;
using ClosedXML.Excel;
using VelteLio.Domain;
using VelteLio.Infrastructure.Repositories;

namespace VelteLio.Application.Services;

/// <summary>Import and export customers and products as Excel workbooks.</summary>
public sealed class ExcelImportExportService
{
    private readonly ICustomerRepository _customers;
    private readonly IProductRepository _products;

    public ExcelImportExportService(ICustomerRepository customers, IProductRepository products)
    {
        _customers = customers;
        _products = products;
    }

    /// <summary>Import customers from an XLSX file.</summary>
    public ImportResult ImportCustomers(string xlsxPath)
    {
        // Only the file name is logged, not the full path.
        AppLog.Info("Customer Excel import started. File=" + Path.GetFileName(xlsxPath));
        var result = new ImportResult();
        // The workbook is opened outside the per-row try, so a missing or unreadable file throws
        // to the caller instead of being recorded in Errors.
        using var wb = new XLWorkbook(xlsxPath);
        // A sheet named "Kunden" in any letter case wins; otherwise the first sheet is used,
        // whatever its name.
        var ws = wb.Worksheets.FirstOrDefault(s => s.Name.Equals("Kunden", StringComparison.OrdinalIgnoreCase))
                 ?? wb.Worksheet(1);
        // Skip(1) drops the first used row, not necessarily row 1, so the header may sit lower if
        // rows above it are blank.
        foreach (var row in ws.RowsUsed().Skip(1))
        {
            try
            {
                var custNo = row.Cell(1).GetString().Trim();
                var name   = row.Cell(2).GetString().Trim();
                // Rows without a name are skipped silently and count neither as imported nor as
                // errors.
                if (string.IsNullOrWhiteSpace(name)) continue;
                var existing = string.IsNullOrWhiteSpace(custNo) ? null : _customers.GetByCustomerNo(custNo);
                // With a blank number a new customer gets NextCustomerNo(); a number not found in
                // the repository creates a new customer under that exact number.
                var c = existing ?? new Customer { CustomerNo = string.IsNullOrWhiteSpace(custNo) ? _customers.NextCustomerNo() : custNo };
                c.Name          = name;
                c.ContactPerson = row.Cell(3).GetString().Trim();
                c.Street        = row.Cell(4).GetString().Trim();
                c.HouseNo       = row.Cell(5).GetString().Trim();
                c.PostalCode    = row.Cell(6).GetString().Trim();
                c.City          = row.Cell(7).GetString().Trim();
                // Blank country becomes "CH", and the code is upper-cased before the check below,
                // so "de" passes as "DE" while "D" or "D1" fails.
                c.CountryCode   = EmptyTo(row.Cell(8).GetString().Trim(), "CH").ToUpperInvariant();
                // A throw here skips Save, so the row appears in Errors and is not counted in
                // Imported.
                if (string.IsNullOrWhiteSpace(c.PostalCode)) throw new InvalidDataException(AppText.T("PostalCodeRequired"));
                if (string.IsNullOrWhiteSpace(c.City))       throw new InvalidDataException(AppText.T("CityRequired"));
                if (c.CountryCode.Length != 2 || c.CountryCode.Any(ch => ch is < 'A' or > 'Z'))
                    throw new InvalidDataException(AppText.T("CountryCodeInvalid"));
                c.Email      = EmptyToNull(row.Cell(9).GetString().Trim());
                c.Phone      = EmptyToNull(row.Cell(10).GetString().Trim());
                c.VatNumber  = EmptyToNull(row.Cell(11).GetString().Trim());
                c.Language   = ParseLanguage(row.Cell(12).GetString().Trim());
                c.Notes      = EmptyToNull(row.Cell(13).GetString().Trim());
                // Every imported row is marked active, including existing customers that were
                // inactive.
                c.IsActive   = true;
                _customers.Save(c);
                result.Imported++;
            }
            catch (Exception ex)
            {
                AppLog.Error($"Customer Excel import failed at row {row.RowNumber()}.", ex);
                // The message carries the sheet row number and the exception text so the user can
                // locate the bad row.
                result.Errors.Add(AppText.Format("ErrorImportCustomerRow", row.RowNumber(), ex.Message));
            }
        }
        LogImportResult("Customer", result, xlsxPath);
        return result;
    }

    /// <summary>Export customers to an XLSX file.</summary>
    public void ExportCustomers(string xlsxPath)
    {
        using var wb = new XLWorkbook();
        var ws = wb.Worksheets.Add("Kunden");
        // Header order matches the column indices ImportCustomers reads (1 to 13), so an exported
        // file can be read back in.
        string[] headers = ["Kundennummer","Name","Kontaktperson","Strasse","HausNr","PLZ","Ort","Land","E-Mail","Telefon","MWST-Nr","Sprache","Notizen"];
        for (int i = 0; i < headers.Length; i++) ws.Cell(1, i + 1).Value = headers[i];
        int r = 2;
        foreach (var c in _customers.GetAll(true))
        {
            ws.Cell(r,1).Value = c.CustomerNo;  ws.Cell(r,2).Value = c.Name;
            ws.Cell(r,3).Value = c.ContactPerson; ws.Cell(r,4).Value = c.Street;
            ws.Cell(r,5).Value = c.HouseNo;    ws.Cell(r,6).Value = c.PostalCode;
            ws.Cell(r,7).Value = c.City;       ws.Cell(r,8).Value = c.CountryCode;
            ws.Cell(r,9).Value = c.Email;      ws.Cell(r,10).Value= c.Phone;
            ws.Cell(r,11).Value= c.VatNumber;  ws.Cell(r,12).Value= c.Language.ToString();
            ws.Cell(r,13).Value= c.Notes;
            r++;
        }
        // Formatting runs after the data is written so column widths and the auto filter cover the
        // filled rows.
        FormatSheet(ws, headers.Length);
        wb.SaveAs(xlsxPath);
        // Data starts at row 2, so r - 2 is the number of customers written; three customers leave
        // r at 5 and log 3.
        AppLog.Info($"Customer Excel export completed. File={Path.GetFileName(xlsxPath)}, Rows={r - 2}");
    }

    /// <summary>Import products and their translations from an XLSX file.</summary>
    public ImportResult ImportProducts(string xlsxPath)
    {
        AppLog.Info("Product Excel import started. File=" + Path.GetFileName(xlsxPath));
        var result = new ImportResult();
        using var wb = new XLWorkbook(xlsxPath);
        var ws = wb.Worksheets.FirstOrDefault(s => s.Name.Equals("Produkte", StringComparison.OrdinalIgnoreCase))
                 ?? wb.Worksheet(1);
        foreach (var row in ws.RowsUsed().Skip(1))
        {
            try
            {
                var sku = row.Cell(1).GetString().Trim();
                // Rows without a SKU are skipped without being counted as imported or as errors.
                if (string.IsNullOrWhiteSpace(sku)) continue;
                var existing = _products.GetBySku(sku);
                var p = existing ?? new Product { Sku = sku };
                p.NameDe            = row.Cell(2).GetString().Trim();
                p.DescriptionDe     = row.Cell(3).GetString().Trim();
                p.Unit              = EmptyTo(row.Cell(4).GetString().Trim(), AppText.T("DefaultUnitPiece"));
                // Columns 5 to 8 use GetValue, so a cell that cannot be converted to decimal
                // throws and fails the row. Column 11 goes through DecimalOrZero and falls back to
                // 0.
                p.UnitPrice         = row.Cell(5).GetValue<decimal>();
                p.VatRate           = row.Cell(6).GetValue<decimal>();
                p.DiscountFromQuantity = row.Cell(7).GetValue<decimal>();
                p.DiscountPercent   = row.Cell(8).GetValue<decimal>();
                p.IsPercentBased    = ParseBool(row.Cell(9).GetString());
                p.DiscountMode      = ParseDiscountType(row.Cell(10).GetString());
                p.DiscountAmount    = DecimalOrZero(row.Cell(11));
                p.IsActive          = true;
                _products.Save(p);
                result.Imported++;
            }
            catch (Exception ex)
            {
                AppLog.Error($"Product Excel import failed at row {row.RowNumber()}.", ex);
                result.Errors.Add(AppText.Format("ErrorImportProductRow", row.RowNumber(), ex.Message));
            }
        }
        // Translations sheet
        var tSheet = wb.Worksheets.FirstOrDefault(s => s.Name.Equals("ProduktUebersetzungen", StringComparison.OrdinalIgnoreCase));
        if (tSheet != null)
        {
            // SKUs are grouped case-insensitively, so "ab-1" and "AB-1" collect into one list.
            var dict = new Dictionary<string, List<ProductTranslation>>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in tSheet.RowsUsed().Skip(1))
            {
                var sku  = row.Cell(1).GetString().Trim();
                var lang = row.Cell(2).GetString().Trim();
                // Rows missing either SKU or language are ignored.
                if (string.IsNullOrWhiteSpace(sku) || string.IsNullOrWhiteSpace(lang)) continue;
                if (!dict.ContainsKey(sku)) dict[sku] = [];
                // An unrecognised language text becomes DE via ParseLanguage.
                dict[sku].Add(new ProductTranslation { Language = ParseLanguage(lang), Name = row.Cell(3).GetString().Trim(), Description = row.Cell(4).GetString().Trim() });
            }
            // This loop has no per-row try/catch, so an exception here reaches the caller.
            // Translation problems are never added to result.
            foreach (var kv in dict)
            {
                var product = _products.GetBySku(kv.Key);
                // Translations for a SKU with no matching product are dropped without an error
                // entry.
                if (product != null) _products.SaveTranslations(product.Id, kv.Value);
            }
        }
        LogImportResult("Product", result, xlsxPath);
        return result;
    }

    /// <summary>Export products and their translations to an XLSX file.</summary>
    public void ExportProducts(string xlsxPath)
    {
        using var wb = new XLWorkbook();
        var ws = wb.Worksheets.Add("Produkte");
        string[] headers = ["SKU","Name_DE","Beschreibung_DE","Einheit","Preis","MWST_%","Rabatt_ab_Menge","Rabatt_%","Preis_ist_Prozent","Rabattart","Rabatt_Betrag"];
        for (int i = 0; i < headers.Length; i++) ws.Cell(1, i + 1).Value = headers[i];
        var products = _products.GetAll(true);
        // ToLookup returns an empty sequence for a missing ProductId, so products without
        // translations add no rows to the second sheet.
        var translations = _products.GetAllTranslations().ToLookup(t => t.ProductId);
        int r = 2;
        foreach (var p in products)
        {
            ws.Cell(r,1).Value = p.Sku;            ws.Cell(r,2).Value = p.NameDe;
            // Descriptions are exported as plain text via RichTextContent.ToPlainText, not in
            // their stored form.
            ws.Cell(r,3).Value = RichTextContent.ToPlainText(p.DescriptionDe);
            ws.Cell(r,4).Value = p.Unit;            ws.Cell(r,5).Value = p.UnitPrice;
            ws.Cell(r,6).Value = p.VatRate;         ws.Cell(r,7).Value = p.DiscountFromQuantity;
            // "Ja"/"Nein" round-trip through ParseBool, which reads "ja" as true and anything else
            // as false.
            ws.Cell(r,8).Value = p.DiscountPercent;  ws.Cell(r,9).Value = p.IsPercentBased ? "Ja" : "Nein";
            // Any mode other than Amount is written as "Prozent", which ParseDiscountType reads
            // back as Percent.
            ws.Cell(r,10).Value= p.DiscountMode == DiscountType.Amount ? "Betrag" : "Prozent";
            ws.Cell(r,11).Value= p.DiscountAmount;
            r++;
        }
        FormatSheet(ws, headers.Length);

        // Translations sheet
        var tWs = wb.Worksheets.Add("ProduktUebersetzungen");
        string[] tHeaders = ["SKU","Sprache","Name","Beschreibung"];
        for (int i = 0; i < tHeaders.Length; i++) tWs.Cell(1, i + 1).Value = tHeaders[i];
        int tr = 2;
        // Translation rows follow product order, grouped per product.
        foreach (var p in products)
        foreach (var t in translations[p.Id])
        {
            tWs.Cell(tr,1).Value = p.Sku;             tWs.Cell(tr,2).Value = t.Language.ToString();
            tWs.Cell(tr,3).Value = t.Name;
            tWs.Cell(tr,4).Value = RichTextContent.ToPlainText(t.Description);
            tr++;
        }
        FormatSheet(tWs, tHeaders.Length);
        wb.SaveAs(xlsxPath);
        // Rows counts only product rows, not translation rows.
        AppLog.Info($"Product Excel export completed. File={Path.GetFileName(xlsxPath)}, Rows={r - 2}");
    }

    private static void LogImportResult(string entity, ImportResult result, string path)
    {
        var message = $"{entity} Excel import completed. File={Path.GetFileName(path)}, Imported={result.Imported}, Errors={result.Errors.Count}";
        // Any failed row raises the summary to a warning.
        if (result.Errors.Count > 0)
            AppLog.Warning(message);
        else
            AppLog.Info(message);
    }

    private static void FormatSheet(IXLWorksheet ws, int headerCount)
    {
        // The header range spans row 1 from column 1 to headerCount.
        var header = ws.Range(1, 1, 1, headerCount);
        header.Style.Font.Bold = true;
        header.Style.Fill.BackgroundColor = XLColor.FromHtml("#0F766E");
        header.Style.Font.FontColor = XLColor.White;
        ws.SheetView.FreezeRows(1);
        // Column widths fit the content but stay between 8 and 42.
        ws.Columns().AdjustToContents(8, 42);
        // RangeUsed() can return null for an empty sheet; the null-conditional skips the auto
        // filter then.
        ws.RangeUsed()?.SetAutoFilter();
    }

    /// <summary>
    /// Parsing ignores case, so "fr" and "FR" match; anything unparseable, including blank, becomes
    /// DE.
    /// </summary>
    private static CustomerLanguage ParseLanguage(string value)
        => Enum.TryParse<CustomerLanguage>(value, true, out var l) ? l : CustomerLanguage.DE;
    private static DiscountType ParseDiscountType(string value)
    {
        var normalized = value.Trim();
        // German, English, French and Italian words for amount, or "1", select Amount; everything
        // else, blank included, is Percent.
        if (normalized.Equals("Betrag", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("Amount", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("Montant", StringComparison.OrdinalIgnoreCase)
            || normalized.Equals("Importo", StringComparison.OrdinalIgnoreCase)
            || normalized == "1")
            return DiscountType.Amount;

        return DiscountType.Percent;
    }

    private static decimal DecimalOrZero(IXLCell cell)
        => cell.TryGetValue<decimal>(out var value) ? value : 0m;
    private static string EmptyTo(string v, string fallback) => string.IsNullOrWhiteSpace(v) ? fallback : v;
    private static string? EmptyToNull(string v) => string.IsNullOrWhiteSpace(v) ? null : v;
    /// <summary>
    /// Only "ja", "true" (any case) or "1" give true, so "Nein", "yes" and blank are all false.
    /// </summary>
    private static bool ParseBool(string v)
        => v.Trim().Equals("ja", StringComparison.OrdinalIgnoreCase)
           || v.Trim().Equals("true", StringComparison.OrdinalIgnoreCase)
           || v.Trim() == "1";
}

/// <summary>
/// Collects the outcome of one import: the count of saved rows and one localized message per failed
/// row.
/// </summary>
public sealed class ImportResult
{
    public int          Imported { get; set; }
    public List<string> Errors   { get; } = [];
    /// <summary>True if some rows were imported but some failed.</summary>
    public bool IsPartial => Imported > 0 && Errors.Count > 0;
    /// <summary>True if any rows failed.</summary>
    public bool HasErrors => Errors.Count > 0;
    /// <summary>
    /// Zero errors gives the success text with the count; otherwise both counts are shown, even
    /// when Imported is 0. For example, 0 imported and 3 failed rows have HasErrors true and
    /// IsPartial false.
    /// </summary>
    public override string ToString()
        => Errors.Count == 0
            ? AppText.Format("ImportResultSuccess", Imported)
            : AppText.Format("ImportResultWithErrorsPartial", Imported, Errors.Count);
}
