/*
 * Fills an empty SQLite database with a demo company, four customers, products and their
 * translations, quotes, invoices, payments, simplified bookkeeping entries and a year closing.
 * SeedIfEmpty first checks for existing rows and seeds only when there are none, while
 * SeedDemoData always seeds. Both delegate to SeedCore inside one transaction that they commit at
 * the end. SeedCore inserts rows in dependency order and passes the generated customer and product
 * ids into the quote and invoice helpers. Line amounts are computed once in DemoLine and reused
 * for both the line rows and the header totals.
 */
using Microsoft.Data.Sqlite;
using VelteLio.Application.Services;
using VelteLio.Domain;
using Codecrete.SwissQRBill.Generator;

namespace VelteLio.Infrastructure.Database;

public sealed class DemoDataSeeder
{
    /// <summary>
    /// Base date for the demo documents; quote, invoice, due and payment dates are offsets from it.
    /// It can reference DemoYear although that is declared below, because a const is a compile-time
    /// value.
    /// </summary>
    private static readonly DateTime DemoBaseDate = new(DemoYear, 1, 15);
    /// <summary>
    /// Year used in document numbers, bookkeeping entry dates, year positions and the year closing
    /// row.
    /// </summary>
    private const int DemoYear = 2026;
    /// <summary>
    /// Supplies a new connection for each public seeding call; the seeder holds no open connection
    /// between calls.
    /// </summary>
    private readonly SqliteConnectionFactory _factory;
    public DemoDataSeeder(SqliteConnectionFactory factory) { _factory = factory; }

    /// <summary>
    /// Seeds only when HasUserData finds no rows in any of the checked tables. This makes it usable
    /// at startup without duplicating demo data on a database that is already in use.
    /// </summary>
    public void SeedIfEmpty()
    {
        using var con = _factory.CreateConnection(); con.Open();
        // The emptiness check runs before the transaction starts, on the same connection, and
        // returns without writing anything when data exists.
        if (HasUserData(con)) return;
        // All inserts share this transaction, so a failure in any helper leaves nothing behind:
        // disposing an uncommitted transaction rolls it back.
        using var tx = con.BeginTransaction();
        SeedCore(con, tx);
        tx.Commit();
    }

    /// <summary>
    /// Seeds without checking for existing data, so every call adds a further full demo set and
    /// overwrites the company profile again.
    /// </summary>
    public void SeedDemoData()
    {
        using var con = _factory.CreateConnection(); con.Open();
        using var tx = con.BeginTransaction();
        SeedCore(con, tx);
        tx.Commit();
    }

    /// <summary>
    /// Order matters: customers and products are inserted first because their returned row ids are
    /// passed into the translation, quote and invoice inserts that follow.
    /// </summary>
    private static void SeedCore(SqliteConnection con, SqliteTransaction tx)
    {
        UpdateDemoCompany(con, tx);
        // The language argument (0 to 3 here) is stored on the customer and later copied into each
        // quote and invoice through a subquery on the customer row.
        int kunde1 = InsertCustomer(con, tx, "K00001", "Bergwelt AG", "Frau Elena Meier", "Seestrasse", "45", "6005", "Luzern", "CH", "elena.meier@bergwelt-demo.ch", "+41 41 555 10 10", null, 0, "Demo-Kunde Deutsch");
        int kunde2 = InsertCustomer(con, tx, "K00002", "Romandie Services SA", "Monsieur Julien Favre", "Rue du Rhône", "18", "1204", "Genève", "CH", "julien.favre@romandie-demo.ch", "+41 22 555 20 20", null, 1, "Client de démonstration français");
        int kunde3 = InsertCustomer(con, tx, "K00003", "Ticino Design Sagl", "Signora Laura Bianchi", "Via Nassa", "7", "6900", "Lugano", "CH", "laura.bianchi@ticino-demo.ch", "+41 91 555 30 30", null, 2, "Cliente demo italiano");
        int kunde4 = InsertCustomer(con, tx, "K00004", "Alpine Cloud Ltd", "Ms. Sophie Walker", "Technoparkstrasse", "1", "8005", "Zürich", "CH", "sophie.walker@alpinecloud-demo.ch", "+41 44 555 40 40", null, 3, "English demo customer");

        // Arguments after the VAT rate are discount percent and discount-from-quantity; only the
        // consulting and development products carry a quantity-based discount.
        int beratung = InsertProduct(con, tx, "CONSULT-001", "Beratung & Projektleitung", "Fachberatung, Projektleitung und Koordination vor Ort oder remote.", "Std.", 145.00m, 8.10m, 5.00m, 10.00m, false);
        int entwicklung = InsertProduct(con, tx, "DEV-001", "Softwareentwicklung", "Analyse, Entwicklung, Testing und Dokumentation von Individualsoftware.", "Std.", 165.00m, 8.10m, 7.50m, 20.00m, false);
        int lizenz = InsertProduct(con, tx, "LICENSE-QR", "Lizenz QR-Rechnungsmodul", "Nutzungsrecht für das Swiss QR Invoice Modul inklusive Updates für 12 Monate.", "Stk.", 290.00m, 8.10m, 0, 0, false);
        int hosting = InsertProduct(con, tx, "HOST-001", "Hosting & Support Jahrespaket", "Betrieb, Monitoring, Backups und Basis-Support für 12 Monate.", "Pkg.", 580.00m, 8.10m, 0, 0, false);
        int schulung = InsertProduct(con, tx, "TRAIN-001", "Schulung / Einführung", "Einführung, Wissenstransfer und Anwenderschulung.", "Std.", 120.00m, 8.10m, 0, 0, false);
        // The percent-based discount product's id is not kept; no line or translation refers to
        // it, and it is the only product seeded with a VAT rate of 0.
        InsertProduct(con, tx, "DISCOUNT-5", "Rabattposition 5%", "Prozentuale Rabattposition für Sondervereinbarungen.", "%", 5.00m, 0, 0, 0, true);
        // Translations exist only for consulting, development, license and training; hosting and
        // the discount product have German text only.
        InsertTranslation(con, tx, beratung, 1, "Conseil & gestion de projet", "Conseil spécialisé, gestion de projet et coordination sur site ou à distance."); InsertTranslation(con, tx, beratung, 2, "Consulenza & gestione progetto", "Consulenza specialistica, gestione progetto e coordinamento in loco o da remoto."); InsertTranslation(con, tx, beratung, 3, "Consulting & project management", "Expert consulting, project management and coordination onsite or remote.");
        InsertTranslation(con, tx, entwicklung, 1, "Développement logiciel", "Analyse, développement, tests et documentation de logiciels individuels."); InsertTranslation(con, tx, entwicklung, 2, "Sviluppo software", "Analisi, sviluppo, test e documentazione di software individuale."); InsertTranslation(con, tx, entwicklung, 3, "Software development", "Analysis, development, testing and documentation of custom software.");
        InsertTranslation(con, tx, lizenz, 1, "Licence module QR-facture", "Droit d'utilisation du module Swiss QR Invoice, mises à jour incluses pendant 12 mois."); InsertTranslation(con, tx, lizenz, 2, "Licenza modulo QR-fattura", "Diritto d'uso del modulo Swiss QR Invoice inclusi aggiornamenti per 12 mesi."); InsertTranslation(con, tx, lizenz, 3, "Swiss QR invoice module license", "Usage right for the Swiss QR Invoice module including updates for 12 months.");
        InsertTranslation(con, tx, schulung, 1, "Formation / introduction", "Introduction, transfert de connaissances et formation des utilisateurs."); InsertTranslation(con, tx, schulung, 2, "Formazione / introduzione", "Introduzione, trasferimento di conoscenze e formazione utenti."); InsertTranslation(con, tx, schulung, 3, "Training / onboarding", "Introduction, knowledge transfer and user training.");

        // Quote lines carry their own text, quantity and price, copied from the product at seeding
        // time rather than looked up from it later.
        SeedDemoQuote(con, tx, kunde1, $"OFF-{DemoYear}-0001", 0, DemoBaseDate, DemoBaseDate.AddDays(30), "Demo-Offerte Website / Beratung",
            new[] {
                DemoLine(beratung, 1, "CONSULT-001", "Beratung & Projektleitung", "Bedarfsaufnahme, Konzeption und Projektkoordination.", 3m, "Std.", 145.00m, 0m, 8.10m),
                DemoLine(entwicklung, 2, "DEV-001", "Softwareentwicklung", "Umsetzung der vereinbarten Erweiterungen inklusive Testing.", 8m, "Std.", 165.00m, 5m, 8.10m),
                DemoLine(hosting, 3, "HOST-001", "Hosting & Support Jahrespaket", "Betrieb, Monitoring und Basis-Support für 12 Monate.", 1m, "Pkg.", 580.00m, 0m, 8.10m)
            });

        SeedDemoQuote(con, tx, kunde2, $"OFF-{DemoYear}-0002", 1, DemoBaseDate.AddDays(-5), DemoBaseDate.AddDays(25), "Offre de démonstration",
            new[] {
                DemoLine(schulung, 1, "TRAIN-001", "Formation / introduction", "Introduction, transfert de connaissances et formation des utilisateurs.", 2m, "Std.", 120.00m, 0m, 8.10m),
                DemoLine(lizenz, 2, "LICENSE-QR", "Licence module QR-facture", "Droit d'utilisation du module Swiss QR Invoice, mises à jour incluses pendant 12 mois.", 1m, "Stk.", 290.00m, 0m, 8.10m)
            });

        // Status 8 makes SeedDemoInvoice add a payment of half the total. If the line service
        // yields a net of 4 × 145 = 580.00, VAT is 46.98, the total is 626.98 and the payment is
        // 313.49.
        SeedDemoInvoice(con, tx, kunde1, $"{DemoYear}-0001", 8, DemoBaseDate, DemoBaseDate.AddDays(30),
            new[] {
                DemoLine(beratung,1,"CONSULT-001","Beratung & Projektleitung","Demo-Position aus dem Produktstamm",4m,"Std.",145.00m,0m,8.10m),
                DemoLine(lizenz,2,"LICENSE-QR","Lizenz QR-Rechnungsmodul","Mehrsprachige Standardposition mit Fallback auf Deutsch",1m,"Stk.",290.00m,0m,8.10m)
            });
        SeedDemoInvoice(con, tx, kunde2, $"{DemoYear}-0002", 2, DemoBaseDate.AddDays(-45), DemoBaseDate.AddDays(-15),
            new[] { DemoLine(schulung,1,"TRAIN-001","Formation / introduction","Introduction, transfert de connaissances et formation des utilisateurs.",3m,"Std.",120.00m,0m,8.10m), DemoLine(entwicklung,2,"DEV-001","Développement logiciel","Analyse, développement, tests et documentation de logiciels individuels.",6m,"Std.",165.00m,0m,8.10m) });
        // Invoice numbers containing "-010" receive the CAMT.054 import note in SeedDemoInvoice;
        // the title argument labels which payment case each of these four invoices is meant for.
        SeedDemoInvoice(con, tx, kunde1, $"{DemoYear}-0101", 1, DemoBaseDate.AddDays(-8), DemoBaseDate.AddDays(22),
            new[] { DemoLine(schulung,1,"TRAIN-001","Schulung / Einführung","CAMT-Demo: Vollzahlung über QR-Referenz.",3m,"Std.",100.00m,0m,8.10m) },
            "CAMT-Demo Vollzahlung");
        SeedDemoInvoice(con, tx, kunde2, $"{DemoYear}-0102", 1, DemoBaseDate.AddDays(-7), DemoBaseDate.AddDays(23),
            new[] { DemoLine(schulung,1,"TRAIN-001","Formation / introduction","CAMT-Demo: paiement partiel via référence QR.",4m,"Std.",100.00m,0m,8.10m) },
            "CAMT-Demo Teilzahlung");
        SeedDemoInvoice(con, tx, kunde3, $"{DemoYear}-0103", 1, DemoBaseDate.AddDays(-6), DemoBaseDate.AddDays(24),
            new[] { DemoLine(schulung,1,"TRAIN-001","Formazione / introduzione","CAMT-Demo: pagamento in eccesso tramite riferimento QR.",2.5m,"Std.",100.00m,0m,8.10m) },
            "CAMT-Demo Überzahlung");
        // Status 3 with an explicit payment: if the line nets 200.00, VAT at 8.10 is 16.20 and the
        // total 216.20 equals the payment amount. paid_at and the payment date both use the date
        // 12 days before the base date.
        SeedDemoInvoice(con, tx, kunde4, $"{DemoYear}-0104", 3, DemoBaseDate.AddDays(-20), DemoBaseDate.AddDays(10),
            new[] { DemoLine(schulung,1,"TRAIN-001","Training / onboarding","CAMT demo: already paid invoice for duplicate-payment demonstration.",2m,"Std.",100.00m,0m,8.10m) },
            "CAMT-Demo bereits bezahlt",
            216.20m,
            DemoBaseDate.AddDays(-12));
        // Bookkeeping entries and the year closing are seeded last; they do not reference
        // customers, products or invoices.
        SeedSimplifiedBookkeeping(con, tx);
    }

    /// <summary>
    /// Adds the row counts of seven tables into one scalar. Product translations, payments, audit
    /// log and company profile are not counted, so rows only in those tables do not block seeding.
    /// </summary>
    private static bool HasUserData(SqliteConnection con)
    {
        using var c = con.CreateCommand();
        c.CommandText = """
SELECT
    (SELECT COUNT(*) FROM customers) +
    (SELECT COUNT(*) FROM products) +
    (SELECT COUNT(*) FROM invoices) +
    (SELECT COUNT(*) FROM quotes) +
    (SELECT COUNT(*) FROM financial_entries) +
    (SELECT COUNT(*) FROM financial_year_positions) +
    (SELECT COUNT(*) FROM financial_year_closings);
""";
        // SQLite returns the sum as a 64-bit integer, which Convert.ToInt32 narrows before the
        // comparison.
        return Convert.ToInt32(c.ExecuteScalar()) > 0;
    }

    /// <summary>
    /// Overwrites the profile row with id 1 with fixed demo values. If no such row exists, the
    /// UPDATE affects nothing and raises no error.
    /// </summary>
    private static void UpdateDemoCompany(SqliteConnection con, SqliteTransaction tx)
    {
        using var c = con.CreateCommand();
        c.Transaction = tx;
        c.CommandText = """
UPDATE company_profile SET
    company_name=$company_name,
    contact_person=$contact_person,
    street=$street,
    house_no=$house_no,
    postal_code=$postal_code,
    city=$city,
    country_code=$country_code,
    vat_number=$vat_number,
    enterprise_id=$enterprise_id,
    website=$website,
    phone=$phone,
    email=$email,
    logo_base64=$logo_base64,
    logo_mime_type=$logo_mime_type,
    iban=$iban,
    qr_iban=$qr_iban,
    payment_terms_days=$payment_terms_days,
    default_currency=$default_currency,
    is_vat_liable=$is_vat_liable,
    default_vat_rate=$default_vat_rate
WHERE id = 1;
""";
        c.Parameters.AddValue("$company_name", "QR Faktura Demo – Max Muster");
        c.Parameters.AddValue("$contact_person", "Max Muster");
        c.Parameters.AddValue("$street", "Alpenstrasse");
        c.Parameters.AddValue("$house_no", "12");
        c.Parameters.AddValue("$postal_code", "8001");
        c.Parameters.AddValue("$city", "Zürich");
        c.Parameters.AddValue("$country_code", "CH");
        c.Parameters.AddValue("$vat_number", "CHE-123.456.789 MWST");
        c.Parameters.AddValue("$enterprise_id", "CHE-123.456.789");
        c.Parameters.AddValue("$website", "https://www.veltelio-demo.ch");
        c.Parameters.AddValue("$phone", "+41 44 123 45 67");
        c.Parameters.AddValue("$email", "rechnung@veltelio-demo.ch");
        // The logo columns are explicitly set to NULL, so seeding also clears any logo stored
        // before.
        c.Parameters.AddValue("$logo_base64", DBNull.Value);
        c.Parameters.AddValue("$logo_mime_type", DBNull.Value);
        c.Parameters.AddValue("$iban", "CH9300762011623852957");
        c.Parameters.AddValue("$qr_iban", "CH4431999123000889012");
        c.Parameters.AddValue("$payment_terms_days", 30);
        c.Parameters.AddValue("$default_currency", "CHF");
        // VAT liability is stored as the integer 1, and the default rate matches the 8.10 percent
        // used on all demo lines.
        c.Parameters.AddValue("$is_vat_liable", 1);
        c.Parameters.AddValue("$default_vat_rate", 8.10m);
        c.ExecuteNonQuery();
    }

    /// <summary>
    /// Inserts an active customer flagged as demo data and returns its new row id for use as a
    /// foreign key.
    /// </summary>
    private static int InsertCustomer(SqliteConnection con, SqliteTransaction tx, string customerNo, string name, string contact, string street, string houseNo, string postalCode, string city, string countryCode, string email, string phone, string? vatNumber, int language, string notes)
    {
        using var c = con.CreateCommand();
        c.Transaction = tx;
        c.CommandText = """
INSERT INTO customers(customer_no,name,contact_person,street,house_no,postal_code,city,country_code,email,phone,vat_number,language,is_active,notes,is_demo)
VALUES($customer_no,$name,$contact_person,$street,$house_no,$postal_code,$city,$country_code,$email,$phone,$vat_number,$language,1,$notes,1);
SELECT last_insert_rowid();
""";
        c.Parameters.AddValue("$customer_no", customerNo);
        c.Parameters.AddValue("$name", name);
        c.Parameters.AddValue("$contact_person", contact);
        c.Parameters.AddValue("$street", street);
        c.Parameters.AddValue("$house_no", houseNo);
        c.Parameters.AddValue("$postal_code", postalCode);
        c.Parameters.AddValue("$city", city);
        c.Parameters.AddValue("$country_code", countryCode);
        c.Parameters.AddValue("$email", email);
        c.Parameters.AddValue("$phone", phone);
        // A null VAT number must be passed as DBNull.Value; every seeded customer uses this path.
        c.Parameters.AddValue("$vat_number", vatNumber ?? (object)DBNull.Value);
        c.Parameters.AddValue("$language", language);
        c.Parameters.AddValue("$notes", notes);
        // The command ends with SELECT last_insert_rowid(), so ExecuteScalar returns the id of the
        // row just inserted on this connection.
        return Convert.ToInt32(c.ExecuteScalar());
    }

    /// <summary>
    /// Stores the German name and description directly on the product row; other languages go to
    /// product_translations through InsertTranslation.
    /// </summary>
    private static int InsertProduct(SqliteConnection con, SqliteTransaction tx, string sku, string nameDe, string descriptionDe, string unit, decimal unitPrice, decimal vatRate, decimal discountPercent, decimal discountFromQuantity, bool isPercentBased)
    {
        using var c = con.CreateCommand();
        c.Transaction = tx;
        c.CommandText = """
INSERT INTO products(sku,name_de,description_de,unit,unit_price,vat_rate,discount_percent,discount_from_quantity,is_percent_based,is_active,is_demo)
VALUES($sku,$name_de,$description_de,$unit,$unit_price,$vat_rate,$discount_percent,$discount_from_quantity,$is_percent_based,1,1);
SELECT last_insert_rowid();
""";
        c.Parameters.AddValue("$sku", sku);
        c.Parameters.AddValue("$name_de", nameDe);
        c.Parameters.AddValue("$description_de", descriptionDe);
        c.Parameters.AddValue("$unit", unit);
        c.Parameters.AddValue("$unit_price", unitPrice);
        c.Parameters.AddValue("$vat_rate", vatRate);
        c.Parameters.AddValue("$discount_percent", discountPercent);
        c.Parameters.AddValue("$discount_from_quantity", discountFromQuantity);
        // The flag is stored as the integer 0 or 1.
        c.Parameters.AddValue("$is_percent_based", isPercentBased ? 1 : 0);
        return Convert.ToInt32(c.ExecuteScalar());
    }

    /// <summary>
    /// Adds one name and description for a product in one language; it returns nothing because no
    /// later step needs the translation id.
    /// </summary>
    private static void InsertTranslation(SqliteConnection con, SqliteTransaction tx, int productId, int language, string name, string description)
    {
        using var c = con.CreateCommand();
        c.Transaction = tx;
        c.CommandText = """
INSERT INTO product_translations(product_id,language,name,description)
VALUES($product_id,$language,$name,$description);
""";
        c.Parameters.AddValue("$product_id", productId);
        c.Parameters.AddValue("$language", language);
        c.Parameters.AddValue("$name", name);
        c.Parameters.AddValue("$description", description);
        c.ExecuteNonQuery();
    }

    /// <summary>
    /// Entries are inserted in list order, not date order. The three entries passed a null VAT rate
    /// get no VAT row.
    /// </summary>
    private static void SeedSimplifiedBookkeeping(SqliteConnection con, SqliteTransaction tx)
    {
        // Barer Verkauf, Eingangsrechnung und Betriebsausgabe über Bank:
        // typische Fälle für den Gewinn aus der Einnahmen-/Ausgabenrechnung.
        InsertDemoFinancialEntry(con, tx, new DateTime(DemoYear, 2, 6), FinancialEntryType.OtherIncome, "Laufkundschaft", "Barverkauf Zubehör", FinancialCategory.OtherIncome, FinancialPaymentMethod.Cash, 216.20m, 8.10m, "Demo: sonstige Einnahme ohne Rechnung.");
        InsertDemoFinancialEntry(con, tx, new DateTime(DemoYear, 2, 10), FinancialEntryType.Expense, "Digitec Galaxus AG", "Monitor für Arbeitsplatz", FinancialCategory.OfficeAndEquipment, FinancialPaymentMethod.Bank, 540.50m, 8.10m, "Demo: typische Geschäftsausgabe mit MWST.");
        InsertDemoFinancialEntry(con, tx, new DateTime(DemoYear, 2, 28), FinancialEntryType.Expense, "Swisscom", "Telefon & Internet Februar", FinancialCategory.PhoneAndInternet, FinancialPaymentMethod.Bank, 129.70m, 8.10m, "Demo: wiederkehrende Geschäftsausgabe.");
        InsertDemoFinancialEntry(con, tx, new DateTime(DemoYear, 3, 5), FinancialEntryType.Expense, "Papeterie Muster", "Büromaterial privat bezahlt", FinancialCategory.OfficeAndEquipment, FinancialPaymentMethod.Private, 86.50m, 8.10m, "Demo: Geschäftsausgabe, die privat bezahlt wurde.");
        InsertDemoFinancialEntry(con, tx, new DateTime(DemoYear, 3, 12), FinancialEntryType.Expense, "SBB", "Geschäftsreise Zürich–Bern", FinancialCategory.TravelAndExpenses, FinancialPaymentMethod.Bank, 78.00m, 8.10m, "Demo: Reise- und Spesenbeleg.");
        InsertDemoFinancialEntry(con, tx, new DateTime(DemoYear, 3, 31), FinancialEntryType.Expense, "Demo Bank", "Kontoführungsgebühren März", FinancialCategory.BankAndFees, FinancialPaymentMethod.Bank, 18.00m, null, "Demo: Ausgabe ohne erfasste MWST.");
        // The private contribution and withdrawal have an empty counterparty and category None.
        InsertDemoFinancialEntry(con, tx, new DateTime(DemoYear, 1, 5), FinancialEntryType.PrivateContribution, string.Empty, "Privateinlage zum Jahresstart", FinancialCategory.None, FinancialPaymentMethod.Bank, 2000.00m, null, "Demo: Privateinlage; zählt nicht als Geschäftseinnahme.");
        InsertDemoFinancialEntry(con, tx, new DateTime(DemoYear, 4, 1), FinancialEntryType.PrivateWithdrawal, string.Empty, "Privatbezug", FinancialCategory.None, FinancialPaymentMethod.Bank, 750.00m, null, "Demo: Privatentnahme; zählt nicht als Geschäftsausgabe.");
        SeedDemoYearClosing(con, tx);
    }

    /// <summary>
    /// Inserts a CHF bookkeeping entry that is not cancelled, an optional VAT breakdown and an
    /// audit row, then returns the entry id.
    /// </summary>
    private static int InsertDemoFinancialEntry(SqliteConnection con, SqliteTransaction tx, DateTime date, FinancialEntryType entryType, string counterparty, string description, FinancialCategory category, FinancialPaymentMethod paymentMethod, decimal amount, decimal? vatRate, string notes)
    {
        using var c = con.CreateCommand();
        c.Transaction = tx;
        c.CommandText = """
INSERT INTO financial_entries(
    entry_date, entry_type, counterparty, description, category, payment_method,
    amount, currency, notes, is_cancelled)
VALUES(
    $entry_date, $entry_type, $counterparty, $description, $category, $payment_method,
    $amount, 'CHF', $notes, 0);
SELECT last_insert_rowid();
""";
        // Dates are stored as yyyy-MM-dd text, and enums are stored as their integer values.
        c.Parameters.AddValue("$entry_date", date.ToString("yyyy-MM-dd"));
        c.Parameters.AddValue("$entry_type", (int)entryType);
        c.Parameters.AddValue("$counterparty", counterparty);
        c.Parameters.AddValue("$description", description);
        c.Parameters.AddValue("$category", (int)category);
        c.Parameters.AddValue("$payment_method", (int)paymentMethod);
        c.Parameters.AddValue("$amount", amount);
        c.Parameters.AddValue("$notes", notes);
        // The entry id is read before the VAT and audit inserts because both reference it.
        var id = Convert.ToInt32(c.ExecuteScalar());

        // A null or zero rate skips the VAT row entirely, so such entries have only the gross
        // amount.
        if (vatRate.HasValue && vatRate.Value > 0m)
        {
            // The amount is treated as gross and split by FinancialVatCalculation; at 8.10
            // percent, a gross of 216.20 corresponds to 200.00 net and 16.20 VAT. The stored rate
            // and amounts are taken from its result, not from the arguments.
            var vat = FinancialVatCalculation.CalculateFromGross(amount, vatRate.Value);
            using var v = con.CreateCommand();
            v.Transaction = tx;
            v.CommandText = """
INSERT INTO financial_entry_vat(financial_entry_id, vat_rate, net_amount, vat_amount, gross_amount)
VALUES($financial_entry_id, $vat_rate, $net_amount, $vat_amount, $gross_amount);
""";
            v.Parameters.AddValue("$financial_entry_id", id);
            v.Parameters.AddValue("$vat_rate", vat.VatRate);
            v.Parameters.AddValue("$net_amount", vat.NetAmount);
            v.Parameters.AddValue("$vat_amount", vat.VatAmount);
            v.Parameters.AddValue("$gross_amount", vat.GrossAmount);
            v.ExecuteNonQuery();
        }

        // The audit details reuse the entry description, and the action is the shared seeded
        // marker.
        InsertDemoAudit(con, tx, "FinancialEntry", id, description);
        return id;
    }

    /// <summary>
    /// Creates the open year record for DemoYear and eight year positions, four asset types, two
    /// receivable or stock types and two liabilities, each with an audit row.
    /// </summary>
    private static void SeedDemoYearClosing(SqliteConnection con, SqliteTransaction tx)
    {
        using var c = con.CreateCommand();
        c.Transaction = tx;
        c.CommandText = """
INSERT OR IGNORE INTO financial_year_closings(year, status, notes)
VALUES($year, $status, NULL);
""";
        c.Parameters.AddValue("$year", DemoYear);
        c.Parameters.AddValue("$status", (int)FinancialYearStatus.Open);
        // INSERT OR IGNORE reports 0 affected rows when the insert is ignored, so the audit row is
        // written only when the closing row was actually created.
        if (c.ExecuteNonQuery() > 0)
            InsertDemoAudit(con, tx, "FinancialYear", DemoYear, $"Vermögenslage {DemoYear}");

        // The positions are inserted regardless of the outcome above, so a repeated SeedDemoData
        // call adds another set of positions for the same year.
        InsertDemoYearPosition(con, tx, FinancialYearPositionType.Bank, "Geschäftskonto", 18540.25m);
        InsertDemoYearPosition(con, tx, FinancialYearPositionType.Cash, "Kasse", 420.00m);
        InsertDemoYearPosition(con, tx, FinancialYearPositionType.Inventory, "Waren und Material", 2100.00m);
        InsertDemoYearPosition(con, tx, FinancialYearPositionType.WorkInProgress, "Angefangene Arbeiten", 3200.00m);
        InsertDemoYearPosition(con, tx, FinancialYearPositionType.FixedAsset, "Computer, Mobiliar und Arbeitsgeräte", 6800.00m);
        InsertDemoYearPosition(con, tx, FinancialYearPositionType.OtherAsset, "Mietkaution Geschäftsräume", 2500.00m);
        InsertDemoYearPosition(con, tx, FinancialYearPositionType.SupplierPayable, "Offene Lieferantenrechnungen", 1450.00m);
        InsertDemoYearPosition(con, tx, FinancialYearPositionType.OtherLiability, "Sonstige Geschäftsschulden", 750.00m);
    }

    /// <summary>
    /// Inserts one labelled amount for DemoYear and logs it in the audit table under its new id.
    /// </summary>
    private static void InsertDemoYearPosition(SqliteConnection con, SqliteTransaction tx, FinancialYearPositionType positionType, string label, decimal amount)
    {
        using var c = con.CreateCommand();
        c.Transaction = tx;
        c.CommandText = """
INSERT INTO financial_year_positions(year, position_type, label, amount, notes)
VALUES($year, $position_type, $label, $amount, NULL);
SELECT last_insert_rowid();
""";
        c.Parameters.AddValue("$year", DemoYear);
        c.Parameters.AddValue("$position_type", (int)positionType);
        c.Parameters.AddValue("$label", label);
        c.Parameters.AddValue("$amount", amount);
        // The new position id is needed for the audit row.
        var id = Convert.ToInt32(c.ExecuteScalar());
        InsertDemoAudit(con, tx, "FinancialYearPosition", id, label);
    }

    /// <summary>
    /// Every seeded audit row uses DemoDataMarkers.SeededAuditAction as its action, which sets
    /// seeded rows apart from audit rows written elsewhere.
    /// </summary>
    private static void InsertDemoAudit(SqliteConnection con, SqliteTransaction tx, string entity, int entityId, string details)
    {
        using var c = con.CreateCommand();
        c.Transaction = tx;
        c.CommandText = """
INSERT INTO audit_log(entity, entity_id, action, details)
VALUES($entity, $entity_id, $action, $details);
""";
        c.Parameters.AddValue("$entity", entity);
        c.Parameters.AddValue("$entity_id", entityId);
        // Uses one shared marker value rather than a per-entity action.
        c.Parameters.AddValue("$action", DemoDataMarkers.SeededAuditAction);
        c.Parameters.AddValue("$details", details);
        c.ExecuteNonQuery();
    }

    /// <summary>
    /// Header totals are sums of the already rounded line values, so subtotal plus VAT always
    /// equals the sum of the line gross amounts.
    /// </summary>
    private static void SeedDemoQuote(SqliteConnection con, SqliteTransaction tx, int customerId, string quoteNo, int status, DateTime quoteDate, DateTime validUntil, string title, IReadOnlyList<DemoInvoiceLine> lines)
    {
        var subtotal = lines.Sum(x => x.LineNet);
        var vat = lines.Sum(x => x.LineVat);
        var total = subtotal + vat;
        using var c = con.CreateCommand();
        c.Transaction = tx;
        c.CommandText = """
INSERT INTO quotes(quote_no,customer_id,quote_date,valid_until,status,language,currency,title,notes,subtotal_net,vat_amount,total_gross,converted_invoice_id,is_demo)
VALUES($quote_no,$customer_id,$quote_date,$valid_until,$status,(SELECT language FROM customers WHERE id=$customer_id),'CHF',$title,$notes,$subtotal_net,$vat_amount,$total_gross,NULL,1);
SELECT last_insert_rowid();
""";
        // $customer_id is bound once and used twice in the SQL: for the customer column and for
        // the language subquery.
        c.Parameters.AddValue("$quote_no", quoteNo); c.Parameters.AddValue("$customer_id", customerId);
        c.Parameters.AddValue("$quote_date", quoteDate.ToString("yyyy-MM-dd")); c.Parameters.AddValue("$valid_until", validUntil.ToString("yyyy-MM-dd"));
        c.Parameters.AddValue("$status", status); c.Parameters.AddValue("$title", title);
        c.Parameters.AddValue("$notes", "Diese Demo-Offerte kann bearbeitet oder in eine Rechnung umgewandelt werden.");
        c.Parameters.AddValue("$subtotal_net", subtotal); c.Parameters.AddValue("$vat_amount", vat); c.Parameters.AddValue("$total_gross", total);
        // The header must be inserted first because each line row needs the generated quote id.
        var quoteId = Convert.ToInt32(c.ExecuteScalar());
        // Each line gets its own command; all of them are enlisted in the same transaction.
        foreach (var d in lines)
        {
            using var l = con.CreateCommand();
            l.Transaction = tx;
            l.CommandText = """
INSERT INTO quote_lines(quote_id,product_id,position,item_no,text,description,quantity,unit,unit_price,discount_percent,vat_rate,line_net,line_vat,line_gross)
VALUES($quote_id,$product_id,$position,$item_no,$text,$description,$quantity,$unit,$unit_price,$discount_percent,$vat_rate,$line_net,$line_vat,$line_gross);
""";
            l.Parameters.AddValue("$quote_id", quoteId); l.Parameters.AddValue("$product_id", d.ProductId);
            l.Parameters.AddValue("$position", d.Position); l.Parameters.AddValue("$item_no", d.ItemNo);
            l.Parameters.AddValue("$text", d.Text); l.Parameters.AddValue("$description", d.Description);
            l.Parameters.AddValue("$quantity", d.Quantity); l.Parameters.AddValue("$unit", d.Unit);
            l.Parameters.AddValue("$unit_price", d.UnitPrice); l.Parameters.AddValue("$discount_percent", d.DiscountPercent);
            l.Parameters.AddValue("$vat_rate", d.VatRate); l.Parameters.AddValue("$line_net", d.LineNet);
            l.Parameters.AddValue("$line_vat", d.LineVat); l.Parameters.AddValue("$line_gross", d.LineGross);
            l.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Like SeedDemoQuote, but also generates a QR payment reference, sets sent_at and paid_at from
    /// the status, and may add one payment row. Defaults: title "Demo-Rechnung" and no explicit
    /// payment.
    /// </summary>
    private static void SeedDemoInvoice(SqliteConnection con, SqliteTransaction tx, int customerId, string invoiceNo, int status, DateTime invoiceDate, DateTime dueDate, IReadOnlyList<DemoInvoiceLine> lines, string title = "Demo-Rechnung", decimal? existingPaymentAmount = null, DateTime? existingPaymentDate = null)
    {
        var subtotal = lines.Sum(x => x.LineNet);
        var vat = lines.Sum(x => x.LineVat);
        var total = subtotal + vat;
        // The reference is stored on the invoice and on its payment, so a payment import can match
        // the two by reference.
        var reference = CreateQrReference(customerId, invoiceNo);
        using var c = con.CreateCommand();
        c.Transaction = tx;
        c.CommandText = """
INSERT INTO invoices(invoice_no,customer_id,invoice_date,due_date,status,language,currency,payment_reference,title,notes,sent_at,paid_at,reminder_fee,subtotal_net,vat_amount,total_gross,is_demo)
VALUES($invoice_no,$customer_id,$invoice_date,$due_date,$status,(SELECT language FROM customers WHERE id=$customer_id),'CHF',$payment_reference,$title,$notes,$sent_at,$paid_at,$reminder_fee,$subtotal_net,$vat_amount,$total_gross,1);
SELECT last_insert_rowid();
""";
        c.Parameters.AddValue("$invoice_no", invoiceNo); c.Parameters.AddValue("$customer_id", customerId);
        c.Parameters.AddValue("$invoice_date", invoiceDate.ToString("yyyy-MM-dd"));
        c.Parameters.AddValue("$due_date", dueDate.ToString("yyyy-MM-dd")); c.Parameters.AddValue("$status", status);
        c.Parameters.AddValue("$payment_reference", reference);
        c.Parameters.AddValue("$title", title);
        // A substring test selects the note: "2026-0101" to "2026-0104" contain "-010", while
        // "2026-0001" and "2026-0002" do not.
        c.Parameters.AddValue("$notes", invoiceNo.Contains("-010")
            ? "Diese Rechnung ist für die CAMT.054-Demo vorbereitet. Importiere DemoFiles\\veltelio-demo-camt054-2026.xml, um automatische Verbuchung zu zeigen."
            : "Diese Demo-Rechnung kann bearbeitet, als PDF erzeugt oder storniert werden.");
        // Status 1 leaves sent_at NULL. Any other status sets it to midnight one day after the
        // invoice date, in a format that includes the time.
        c.Parameters.AddValue("$sent_at", status == 1 ? DBNull.Value : invoiceDate.AddDays(1).ToString("yyyy-MM-dd HH:mm:ss"));
        // Only status 3 gets paid_at: the given payment date, or else the invoice date plus three
        // days. Status 8 gets a payment row but no paid_at.
        c.Parameters.AddValue("$paid_at", status == 3 ? (existingPaymentDate ?? invoiceDate.AddDays(3)).ToString("yyyy-MM-dd") : DBNull.Value);
        c.Parameters.AddValue("$reminder_fee", 0m); c.Parameters.AddValue("$subtotal_net", subtotal); c.Parameters.AddValue("$vat_amount", vat); c.Parameters.AddValue("$total_gross", total);
        var invoiceId = Convert.ToInt32(c.ExecuteScalar());
        // A payment is written for status 8 or whenever an explicit amount is given. Without an
        // amount, it is half the total, rounded to 2 decimals with midpoints away from zero.
        if (status == 8 || existingPaymentAmount.HasValue)
        {
            using var p = con.CreateCommand();
            p.Transaction = tx;
            p.CommandText = """
INSERT INTO payments(invoice_id,payment_date,amount,currency,reference,notes,source,payment_method)
VALUES($invoice_id,$payment_date,$amount,'CHF',$reference,$notes,'demo',1);
""";
            p.Parameters.AddValue("$invoice_id", invoiceId);
            p.Parameters.AddValue("$payment_date", (existingPaymentDate ?? invoiceDate.AddDays(3)).ToString("yyyy-MM-dd"));
            // Example: a total of 626.98 gives 313.49, and an odd-cent total such as 100.01 gives
            // 50.01 rather than 50.00.
            p.Parameters.AddValue("$amount", existingPaymentAmount ?? Math.Round(total / 2m, 2, MidpointRounding.AwayFromZero));
            p.Parameters.AddValue("$reference", reference);
            p.Parameters.AddValue("$notes", status == 3 ? "Demo-Zahlung vollständig" : "Demo-Teilzahlung");
            p.ExecuteNonQuery();
        }
        // Lines are inserted after the payment; both only need the invoice id.
        foreach (var d in lines)
        {
            using var l = con.CreateCommand();
            l.Transaction = tx;
            l.CommandText = """
INSERT INTO invoice_lines(invoice_id,product_id,position,item_no,text,description,quantity,unit,unit_price,discount_percent,vat_rate,line_net,line_vat,line_gross)
VALUES($invoice_id,$product_id,$position,$item_no,$text,$description,$quantity,$unit,$unit_price,$discount_percent,$vat_rate,$line_net,$line_vat,$line_gross);
""";
            l.Parameters.AddValue("$invoice_id", invoiceId); l.Parameters.AddValue("$product_id", d.ProductId);
            l.Parameters.AddValue("$position", d.Position); l.Parameters.AddValue("$item_no", d.ItemNo);
            l.Parameters.AddValue("$text", d.Text); l.Parameters.AddValue("$description", d.Description);
            l.Parameters.AddValue("$quantity", d.Quantity); l.Parameters.AddValue("$unit", d.Unit);
            l.Parameters.AddValue("$unit_price", d.UnitPrice); l.Parameters.AddValue("$discount_percent", d.DiscountPercent);
            l.Parameters.AddValue("$vat_rate", d.VatRate); l.Parameters.AddValue("$line_net", d.LineNet);
            l.Parameters.AddValue("$line_vat", d.LineVat); l.Parameters.AddValue("$line_gross", d.LineGross);
            l.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Builds one line with precomputed amounts. The net comes from LineCalculationService with a
    /// percent discount, while VAT is computed here and rounded per line.
    /// </summary>
    private static DemoInvoiceLine DemoLine(int productId, int position, string itemNo, string text, string description, decimal quantity, string unit, decimal unitPrice, decimal discountPercent, decimal vatRate)
    {
        // The last argument passes no additional amount to the calculation, so only the percent
        // discount affects the net.
        var calc = LineCalculationService.Calculate(quantity, unitPrice, DiscountType.Percent, discountPercent, 0m);
        var net = calc.LineNet;
        // VAT is rounded to 2 decimals with midpoints away from zero. A net of 435.00 at 8.10
        // gives 35.235, stored as 35.24, and a gross of 470.24.
        var vat = Math.Round(net * vatRate / 100m, 2, MidpointRounding.AwayFromZero);
        // The gross is net plus rounded VAT, so the three stored line values always add up
        // exactly.
        return new DemoInvoiceLine(productId, position, itemNo, text, description, quantity, unit, unitPrice, discountPercent, vatRate, net, vat, net + vat);
    }

    /// <summary>
    /// Builds the raw reference digits from the customer id and the invoice number, then lets the
    /// library turn them into a QR reference.
    /// </summary>
    private static string CreateQrReference(int customerId, string invoiceNo)
    {
        // Keeps only digits, so "2026-0001" becomes "20260001".
        var digits = new string(invoiceNo.Where(char.IsDigit).ToArray());
        // The customer id is zero-padded to six digits; customer 1 with "2026-0001" yields
        // "00000120260001", 14 digits long.
        var candidate = $"{customerId:000000}{digits}";
        // When longer than 26 digits, the leading characters are dropped and the last 26 kept,
        // leaving room for the check digit of the 27-digit QR reference.
        if (candidate.Length > 26) candidate = candidate[^26..];
        // The library builds the final QR reference, including its check digit, from the candidate
        // digits.
        return Payments.CreateQRReference(candidate);
    }

    /// <summary>
    /// Immutable holder for one demo line, shared by quote and invoice seeding. It stores the
    /// computed net, VAT and gross so that header totals and line rows come from the same values.
    /// </summary>
    private sealed record DemoInvoiceLine(int ProductId,int Position,string ItemNo,string Text,string Description,decimal Quantity,string Unit,decimal UnitPrice,decimal DiscountPercent,decimal VatRate,decimal LineNet,decimal LineVat,decimal LineGross);
}
