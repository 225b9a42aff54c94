/*
 * Tests the tenant database file and the customer and product repositories: a tenant file is
 * created, closed and opened again with its data; a customer is saved with all fields and found by
 * number; and a product is saved with translations that fall back to German.
 */
using VelteLio.Domain;
using VelteLio.Infrastructure.Repositories;

namespace VelteLio.Tests;

public sealed class TenantAndMasterDataTests
{
    [Fact]
    public void Tenant_is_created_migrated_and_reopened_with_its_data()
    {
        using var s = new TestServices();
        // A freshly created tenant is already at the current schema and needs no upgrade.
        var created = s.Migration.Inspect();
        Assert.False(created.RequiresUpgrade);
        var id = s.Customers.Save(new Customer { CustomerNo = "K-1", Name = "Muster AG" });

        // The factory is cleared and the same file is opened again, so the data read next comes
        // from the file on disk.
        s.ConnectionFactory.Clear();
        s.Tenant.OpenOrCreateTenant(s.TenantPath);

        Assert.Equal("Muster AG", s.Customers.GetById(id)!.Name);
        // After reopening, the version stored in the file matches the version the code expects.
        Assert.Equal(created.CurrentVersion, s.Migration.Inspect().FileVersion);
    }

    [Fact]
    public void Customer_is_saved_found_and_read_back_with_every_field()
    {
        using var s = new TestServices();
        var customer = new Customer
        {
            CustomerNo = s.Customers.NextCustomerNo(), Name = "Beispiel GmbH", ContactPerson = "Anna Muster",
            Street = "Bahnhofstrasse", HouseNo = "12a", PostalCode = "3000", City = "Bern", CountryCode = "CH",
            Email = "anna@example.ch", Phone = "031 000 00 00", VatNumber = "CHE-123.456.789 MWST",
            Notes = "Stammkunde", Language = CustomerLanguage.FR
        };
        var id = s.Customers.Save(customer);

        var read = s.Customers.GetByCustomerNo(customer.CustomerNo)!;
        Assert.Equal(id, read.Id);
        Assert.Equivalent(customer, read);
        Assert.True(s.Customers.CustomerNoExists(customer.CustomerNo));
        // Excluding the customer's own id stops it from counting as a duplicate of itself.
        Assert.False(s.Customers.CustomerNoExists(customer.CustomerNo, excludeCustomerId: id));
        // A second customer with the same number is refused with a dedicated exception.
        Assert.Throws<CustomerNumberAlreadyExistsException>(() => s.Customers.Save(new Customer { CustomerNo = customer.CustomerNo, Name = "Zweit" }));
    }

    [Fact]
    public void Product_is_saved_with_translations_and_read_back()
    {
        using var s = new TestServices();
        var id = s.Products.Save(new Product { Sku = "P-1", NameDe = "Beratung", DescriptionDe = "Stunde", UnitPrice = 150m, Unit = "h" });
        s.Products.SaveTranslations(id, new[]
        {
            new ProductTranslation { ProductId = id, Language = CustomerLanguage.FR, Name = "Conseil", Description = "Heure" },
            new ProductTranslation { ProductId = id, Language = CustomerLanguage.EN, Name = "Consulting", Description = "Hour" }
        });

        var product = s.Products.GetBySku("P-1")!;
        Assert.Equal(150m, product.UnitPrice);
        Assert.Equal("Conseil", s.Products.GetLocalizedName(product, CustomerLanguage.FR));
        Assert.Equal("Hour", s.Products.GetLocalizedDescription(product, CustomerLanguage.EN));
        // Italian has no translation, so the German name is used.
        Assert.Equal("Beratung", s.Products.GetLocalizedName(product, CustomerLanguage.IT));
        Assert.Equal(2, s.Products.GetTranslations(id).Count);
        Assert.True(s.Products.SkuExists("P-1"));
    }
}
