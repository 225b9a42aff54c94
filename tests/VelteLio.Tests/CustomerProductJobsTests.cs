/*
 * Checks how customers and products are handled. Data is exported to Excel from one tenant and
 * imported into a fresh one. Deletion acts as deactivation while the SKU stays reserved, and an
 * import keeps the valid rows while reporting the invalid ones.
 */
using VelteLio.Domain;
using VelteLio.Infrastructure.Repositories;

namespace VelteLio.Tests;

public sealed class CustomerProductJobsTests
{
    [Fact]
    public void Customers_and_products_round_trip_through_excel_into_a_fresh_tenant()
    {
        using var source = new TestServices();
        // Every field is set, so the equivalence check below covers all of them through export and
        // import.
        var customer = new Customer
        {
            CustomerNo = "K00007", Name = "Romandie SA", ContactPerson = "J. Favre", Street = "Rue du Rhône", HouseNo = "18",
            PostalCode = "1204", City = "Genève", Email = "info@example.ch", Phone = "022 000 00 00", VatNumber = "CHE-1",
            Notes = "Client", Language = CustomerLanguage.FR
        };
        source.Customers.Save(customer);
        var product = new Product { Sku = "P-1", NameDe = "Beratung", DescriptionDe = "Stunde", Unit = "h", UnitPrice = 150m, VatRate = 8.1m,
            DiscountMode = DiscountType.Amount, DiscountAmount = 10m, DiscountFromQuantity = 5m };
        source.Products.Save(product);
        source.Products.SaveTranslations(product.Id, [new ProductTranslation { Language = CustomerLanguage.FR, Name = "Conseil", Description = "Heure" }]);
        var customersFile = Path.Combine(source.Directory, "kunden.xlsx");
        var productsFile = Path.Combine(source.Directory, "produkte.xlsx");
        source.Excel.ExportCustomers(customersFile);
        source.Excel.ExportProducts(productsFile);

        // A second, empty tenant receives the exported files.
        using var target = new TestServices();
        Assert.Equal(1, target.Excel.ImportCustomers(customersFile).Imported);
        Assert.Equal(1, target.Excel.ImportProducts(productsFile).Imported);

        var imported = target.Customers.GetByCustomerNo("K00007")!;
        // The target gives the record an id of its own, so the id is copied before the rest is
        // compared.
        customer.Id = imported.Id;
        Assert.Equivalent(customer, imported);
        var importedProduct = target.Products.GetBySku("P-1")!;
        product.Id = importedProduct.Id;
        Assert.Equivalent(product, importedProduct);
        // The French translation also made the round trip.
        Assert.Equal("Conseil", target.Products.GetLocalizedName(importedProduct, CustomerLanguage.FR));
    }

    [Fact]
    public void Delete_deactivates_customers_and_products_and_the_inactive_filter_hides_them()
    {
        using var s = new TestServices();
        var customer = s.AddCustomer();
        var productId = s.Products.Save(new Product { Sku = "P-1", NameDe = "Beratung" });

        s.Customers.Delete(customer.Id);
        s.Products.Delete(productId);

        Assert.False(s.Customers.GetById(customer.Id)!.IsActive);
        Assert.Empty(s.Customers.GetAll(includeInactive: false));
        Assert.Single(s.Customers.GetAll());
        Assert.Empty(s.Products.GetAll(includeInactive: false));
        Assert.Single(s.Products.GetAll());
        // The SKU still belongs to the deactivated product. The surrounding spaces are ignored
        // when the SKUs are compared.
        Assert.Throws<ProductSkuAlreadyExistsException>(() => s.Products.Save(new Product { Sku = " P-1 ", NameDe = "Zweit" }));
        // Excluding the product's own id leaves no other product with that SKU.
        Assert.False(s.Products.SkuExists("P-1", excludeProductId: productId));
    }

    [Fact]
    public void Customer_import_reports_invalid_rows_and_imports_the_rest()
    {
        using var s = new TestServices();
        s.AddCustomer();
        // This customer has no town, so its row fails on import while Muster AG goes through.
        s.Customers.Save(new Customer { Name = "Ohne Ort", PostalCode = "3000" });
        var file = Path.Combine(s.Directory, "kunden.xlsx");
        s.Excel.ExportCustomers(file);

        using var target = new TestServices();
        var result = target.Excel.ImportCustomers(file);

        Assert.Equal(1, result.Imported);
        Assert.Single(result.Errors);
        // The import is partial because some rows were imported and others reported as errors.
        Assert.True(result.IsPartial);
        Assert.Equal("Muster AG", Assert.Single(target.Customers.GetAll()).Name);
    }
}
