/*
 * Wires the core services by hand on a new tenant file in its own temporary folder. Repositories
 * share one connection factory and one audit log, services are built on top of them, and the
 * tenant is opened or created last so every test starts on a migrated file. The helpers add a
 * valid company, a customer and an open invoice, and Dispose releases connections before deleting
 * the folder.
 */
using VelteLio.Application.Services;
using VelteLio.Domain;
using VelteLio.Infrastructure.Database;
using VelteLio.Infrastructure.Repositories;

namespace VelteLio.Tests;

/// <summary>
/// The core services built as the WPF program's AppServices builds them, on a fresh tenant file
/// in a temporary folder.
/// </summary>
public sealed class TestServices : IDisposable
{
    /// <summary>
    /// With seedDemoData the tenant is filled with demo data when it is created.
    /// </summary>
    public TestServices(bool seedDemoData = false)
    {
        // Each instance gets its own folder, so tests never share a tenant file.
        Directory = System.IO.Directory.CreateTempSubdirectory("veltelio-test-").FullName;
        TenantPath = Path.Combine(Directory, "tenant.qrfdb");
        // Pooling is turned off so closed connections do not keep the tenant file open when
        // Dispose deletes the folder.
        ConnectionFactory = new SqliteConnectionFactory(poolingEnabled: false);
        Migration = new MigrationService(ConnectionFactory);
        Tenant = new TenantService(ConnectionFactory, Migration);
        Audit = new AuditLogRepository(ConnectionFactory);
        Company = new CompanyProfileRepository(ConnectionFactory, Audit);
        Customers = new CustomerRepository(ConnectionFactory, Audit);
        Products = new ProductRepository(ConnectionFactory, Audit);
        // Repositories that take Customers read customer data through it; all of them write to the
        // same audit log.
        Invoices = new InvoiceRepository(ConnectionFactory, Customers, Audit);
        Quotes = new QuoteRepository(ConnectionFactory, Customers, Audit);
        QuoteTerms = new QuoteTermsRepository(ConnectionFactory, Audit);
        FinancialRepository = new FinancialRepository(ConnectionFactory, Audit);
        DunningRepository = new DunningRepository(ConnectionFactory, Audit);
        Localization = new LocalizationService();
        Reference = new PaymentReferenceService();
        InvoiceService = new InvoiceService(Company, Customers, Products, Invoices, Reference, new InvoiceCalculator());
        QuoteService = new QuoteService(Company, Customers, Products, Quotes, InvoiceService);
        InvoicePdf = new InvoicePdfService(Localization);
        QuotePdf = new QuotePdfService(Localization, QuoteTerms);
        Excel = new ExcelImportExportService(Customers, Products);
        Backup = new BackupService(ConnectionFactory);
        DemoData = new DemoDataService(ConnectionFactory);
        Camt = new Camt054ImportService(ConnectionFactory, Audit);
        // The bookkeeping service checks against the company profile and stores through
        // FinancialRepository, which Attachments and the year report share.
        Financial = new FinancialBookkeepingService(Company, FinancialRepository);
        Attachments = new AttachmentService(FinancialRepository);
        FinancialYearReport = new FinancialYearReportService(Company, FinancialRepository);
        DunningEligibility = new DunningEligibilityService(Invoices, DunningRepository);
        DunningPdf = new DunningPdfService(Localization);
        DunningReport = new DunningReportService();
        // The dunning run ties together eligibility, PDF, report and audit on the same invoice and
        // dunning repositories.
        DunningRun = new DunningRunService(Company, Invoices, DunningRepository, DunningEligibility, DunningPdf, DunningReport, Audit);
        DunningRegeneration = new DunningDocumentRegenerationService(DunningRepository, DunningPdf, Audit);
        // Runs after every service exists, so the tenant is created and migrated before any test
        // uses them.
        Tenant.OpenOrCreateTenant(TenantPath, seedDemoData: seedDemoData);
    }

    public string Directory { get; }
    public string TenantPath { get; }
    public SqliteConnectionFactory ConnectionFactory { get; }
    public MigrationService Migration { get; }
    public TenantService Tenant { get; }
    public IAuditLogRepository Audit { get; }
    public ICompanyProfileRepository Company { get; }
    public ICustomerRepository Customers { get; }
    public IProductRepository Products { get; }
    public IInvoiceRepository Invoices { get; }
    public IQuoteRepository Quotes { get; }
    public IQuoteTermsRepository QuoteTerms { get; }
    public IFinancialRepository FinancialRepository { get; }
    public DunningRepository DunningRepository { get; }
    public LocalizationService Localization { get; }
    public PaymentReferenceService Reference { get; }
    public InvoiceService InvoiceService { get; }
    public QuoteService QuoteService { get; }
    public InvoicePdfService InvoicePdf { get; }
    public QuotePdfService QuotePdf { get; }
    public ExcelImportExportService Excel { get; }
    public BackupService Backup { get; }
    public DemoDataService DemoData { get; }
    public Camt054ImportService Camt { get; }
    public FinancialBookkeepingService Financial { get; }
    public AttachmentService Attachments { get; }
    public FinancialYearReportService FinancialYearReport { get; }
    public DunningEligibilityService DunningEligibility { get; }
    public DunningPdfService DunningPdf { get; }
    public DunningReportService DunningReport { get; }
    public DunningRunService DunningRun { get; }
    public DunningDocumentRegenerationService DunningRegeneration { get; }

    /// <summary>A company profile that passes the QR-bill checks (IBAN and QR-IBAN).</summary>
    public CompanyProfile SetUpCompany()
    {
        var company = Company.Get();
        company.CompanyName = string.IsNullOrWhiteSpace(company.CompanyName) ? "Test GmbH" : company.CompanyName;
        (company.Street, company.HouseNo, company.PostalCode, company.City) = ("Hauptstrasse", "1", "8000", "Zürich");
        (company.Iban, company.QrIban) = ("CH9300762011623852957", "CH4431999123000889012");
        Company.Save(company);
        return Company.Get();
    }

    public Customer AddCustomer(string name = "Muster AG")
    {
        // The customer has an address so it can appear as a QR-bill debtor; callers use the Id on
        // the returned object.
        var customer = new Customer { Name = name, Street = "Bahnhofstrasse", HouseNo = "5", PostalCode = "3000", City = "Bern" };
        Customers.Save(customer);
        return customer;
    }

    /// <summary>An open invoice with one line of the given net price at 8.1 % VAT.</summary>
    public Invoice AddInvoice(Customer customer, decimal net, int dueInDays = 30)
    {
        var invoice = InvoiceService.CreateDraft(customer.Id);
        // A negative dueInDays gives an overdue invoice; with −30 it fell due 30 days ago and was
        // issued 60 days ago.
        invoice.DueDate = DateOnly.FromDateTime(DateTime.Today).AddDays(dueInDays);
        invoice.InvoiceDate = invoice.DueDate.AddDays(-30);
        invoice.Lines.Add(new InvoiceLine { Position = 1, Text = "Beratung", Quantity = 1, UnitPrice = net, VatRate = 8.1m });
        InvoiceService.Save(invoice);
        // Read back so the caller gets the stored number and totals.
        return Invoices.GetById(invoice.Id)!;
    }

    public void Dispose()
    {
        // Connections are released before the folder is deleted; an IOException is ignored,
        // leaving the folder behind rather than failing the test.
        ConnectionFactory.Clear();
        try { System.IO.Directory.Delete(Directory, recursive: true); } catch (IOException) { }
    }
}
