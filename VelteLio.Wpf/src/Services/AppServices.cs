/*
 * Builds the application's whole object graph once, by hand, from a settings service passed in by
 * the caller. A single SqliteConnectionFactory is created first and handed to the migration,
 * tenant, repository, backup, demo-data and CAMT import objects, so they all share the same
 * connection state. Repositories and services are then wired in dependency order: audit log,
 * repositories, calculation and reference helpers, business services, PDF and report generators,
 * and finally the dunning pipeline. Every member is a get-only property set in the constructor.
 * HasTenant, IsReadOnly and TenantPath forward to the shared factory on each read.
 */
using VelteLio.Application.Services;
using VelteLio.Application.Services.News;
using VelteLio.Infrastructure.Database;
using VelteLio.Infrastructure.Repositories;

namespace VelteLio.Wpf.Services;

public sealed class AppServices
{
    /// <summary>
    /// Assignment order matters: each line may only read properties assigned above it. An
    /// auto-property read before its assignment yields null, and that null would be passed silently
    /// into the constructor that reads it.
    /// </summary>
    public AppServices(AppSettingsService settings)
    {
        Settings = settings;
        // This is the one factory instance for the whole graph, so every component that takes it
        // shares the state exposed below through HasTenant, IsReadOnly and TenantPath.
        ConnectionFactory = new SqliteConnectionFactory();
        Migration = new MigrationService(ConnectionFactory);
        Tenant = new TenantService(ConnectionFactory, Migration);
        TenantLock = new TenantLockService();
        ManagedTenant = new ManagedTenantService(Tenant);
        // Audit is built before any repository, because nearly all later repositories and several
        // services receive it.
        Audit = new AuditLogRepository(ConnectionFactory);
        Company = new CompanyProfileRepository(ConnectionFactory, Audit);
        Customers = new CustomerRepository(ConnectionFactory, Audit);
        Products = new ProductRepository(ConnectionFactory, Audit);
        // Invoices and Quotes receive the Customers repository, so Customers must already be
        // assigned.
        Invoices = new InvoiceRepository(ConnectionFactory, Customers, Audit);
        Quotes = new QuoteRepository(ConnectionFactory, Customers, Audit);
        QuoteTerms = new QuoteTermsRepository(ConnectionFactory, Audit);
        FinancialRepository = new FinancialRepository(ConnectionFactory, Audit);
        DunningRepository = new DunningRepository(ConnectionFactory, Audit);
        Localization = new LocalizationService();
        Reference = new PaymentReferenceService();
        Calculator = new InvoiceCalculator();
        // InvoiceService takes six earlier members, and QuoteService in turn takes InvoiceService,
        // so these two lines cannot be swapped.
        InvoiceService = new InvoiceService(Company, Customers, Products, Invoices, Reference, Calculator);
        QuoteService = new QuoteService(Company, Customers, Products, Quotes, InvoiceService);
        InvoicePdf = new InvoicePdfService(Localization);
        QuotePdf = new QuotePdfService(Localization, QuoteTerms);
        Excel = new ExcelImportExportService(Customers, Products);
        Backup = new BackupService(ConnectionFactory);
        // ExternalBackup combines the local BackupService with the settings passed into this
        // constructor.
        ExternalBackup = new ExternalBackupService(Backup, Settings);
        DemoData = new DemoDataService(ConnectionFactory);
        Camt = new Camt054ImportService(ConnectionFactory, Audit);
        Financial = new FinancialBookkeepingService(Company, FinancialRepository);
        Attachments = new AttachmentService(FinancialRepository);
        FinancialYearReport = new FinancialYearReportService(Company, FinancialRepository);
        DunningEligibility = new DunningEligibilityService(Invoices, DunningRepository);
        DunningPdf = new DunningPdfService(Localization);
        DunningReport = new DunningReportService();
        // The dunning run needs the eligibility check, PDF generator and report service built just
        // above, so it comes after all three.
        DunningRun = new DunningRunService(Company, Invoices, DunningRepository, DunningEligibility, DunningPdf, DunningReport, Audit);
        DunningRegeneration = new DunningDocumentRegenerationService(DunningRepository, DunningPdf, Audit);
        News = new NewsApiClient();
    }

    public AppSettingsService Settings { get; }
    public SqliteConnectionFactory ConnectionFactory { get; }
    public MigrationService Migration { get; }
    public TenantService Tenant { get; }
    public TenantLockService TenantLock { get; }
    public ManagedTenantService ManagedTenant { get; }
    public ICompanyProfileRepository Company { get; }
    public ICustomerRepository Customers { get; }
    public IProductRepository Products { get; }
    public IAuditLogRepository Audit { get; }
    public IInvoiceRepository Invoices { get; }
    public IQuoteRepository Quotes { get; }
    public IQuoteTermsRepository QuoteTerms { get; }
    public IFinancialRepository FinancialRepository { get; }
    public DunningRepository DunningRepository { get; }
    public LocalizationService Localization { get; }
    public PaymentReferenceService Reference { get; }
    public InvoiceCalculator Calculator { get; }
    public InvoiceService InvoiceService { get; }
    public QuoteService QuoteService { get; }
    public InvoicePdfService InvoicePdf { get; }
    public QuotePdfService QuotePdf { get; }
    public ExcelImportExportService Excel { get; }
    public BackupService Backup { get; }
    public ExternalBackupService ExternalBackup { get; }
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
    /// <summary>
    /// The news client is internal, so code outside this assembly cannot reach it.
    /// </summary>
    internal NewsApiClient News { get; }

    /// <summary>
    /// These three properties are not cached: each read asks the shared factory for its current
    /// value.
    /// </summary>
    public bool HasTenant => ConnectionFactory.HasOpenTenant;
    public bool IsReadOnly => ConnectionFactory.IsReadOnly;
    public string TenantPath => ConnectionFactory.CurrentDatabasePath;
}
