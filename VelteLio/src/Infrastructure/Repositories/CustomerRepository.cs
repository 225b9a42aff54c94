/*
 * Reads and writes customer rows in SQLite, opening a new connection from the factory for each
 * call. Map turns rows into Customer objects, and AddParameters binds the same columns back. Save
 * trims the customer number and assigns one when it is blank. It then rejects duplicates, inserts
 * or updates the row, and writes an audit entry when an audit repository was given. Delete
 * deactivates a row rather than removing it.
 */
using Microsoft.Data.Sqlite;
using VelteLio.Application.Services;
using VelteLio.Domain;
using VelteLio.Infrastructure.Database;
using System;
using System.Collections.Generic;
namespace VelteLio.Infrastructure.Repositories;
public sealed class CustomerRepository : ICustomerRepository
{
    private readonly SqliteConnectionFactory _factory;
    /// <summary>
    /// Optional; when it is null, Save and Delete write no audit entries.
    /// </summary>
    private readonly IAuditLogRepository? _audit;
    public CustomerRepository(SqliteConnectionFactory factory) : this(factory, null) { }
    public CustomerRepository(SqliteConnectionFactory factory, IAuditLogRepository? audit) { _factory = factory; _audit = audit; }
    /// <summary>
    /// Returns customers ordered by name; with includeInactive false, only rows whose is_active is
    /// 1 are read. An empty table yields an empty list.
    /// </summary>
    public IReadOnlyList<Customer> GetAll(bool includeInactive = true)
    {
        var r = new List<Customer>();
        using var c = _factory.CreateConnection(); c.Open();
        using var cmd = c.CreateCommand(); cmd.CommandText = "SELECT * FROM customers " + (includeInactive ? string.Empty : "WHERE is_active = 1 ") + "ORDER BY name";
        using var rd = cmd.ExecuteReader();
        while (rd.Read()) r.Add(Map(rd));
        return r;
    }

    public Customer? GetById(int id)
    {
        using var c = _factory.CreateConnection(); c.Open();
        using var cmd = c.CreateCommand(); cmd.CommandText = "SELECT * FROM customers WHERE id=$id"; cmd.Parameters.AddValue("$id", id);
        using var r = cmd.ExecuteReader(); return r.Read() ? Map(r) : null;
    }

    public Customer? GetByCustomerNo(string? customerNo)
    {
        var normalized = NormalizeCustomerNo(customerNo);
        // A null or whitespace-only number can match no row, so the query is skipped and null
        // returned.
        if (normalized.Length == 0)
            return null;

        using var connection = _factory.CreateConnection();
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT * FROM customers WHERE customer_no=$customer_no";
        command.Parameters.AddValue("$customer_no", normalized);
        using var reader = command.ExecuteReader();
        return reader.Read() ? Map(reader) : null;
    }

    /// <summary>
    /// Tells whether a customer already holds the trimmed number; excludeCustomerId lets an update
    /// ignore its own row.
    /// </summary>
    public bool CustomerNoExists(string? customerNo, int? excludeCustomerId = null)
    {
        var normalized = NormalizeCustomerNo(customerNo);
        if (normalized.Length == 0)
            return false;

        using var c = _factory.CreateConnection();
        c.Open();
        using var cmd = c.CreateCommand();
        // When $exclude_id is NULL the id test drops out, so every row with this number counts;
        // EXISTS yields 1 or 0.
        cmd.CommandText = @"SELECT EXISTS(
    SELECT 1
    FROM customers
    WHERE customer_no=$customer_no
      AND ($exclude_id IS NULL OR id<>$exclude_id)
);";
        cmd.Parameters.AddValue("$customer_no", normalized);
        cmd.Parameters.AddValue("$exclude_id", excludeCustomerId);
        return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
    }

    public int Save(Customer c)
    {
        // isNew is captured here because Id is overwritten with the stored id further down. A
        // blank number is replaced by the next generated one before trimming.
        var isNew = c.Id == 0; if (string.IsNullOrWhiteSpace(c.CustomerNo)) c.CustomerNo = NextCustomerNo();
        c.CustomerNo = NormalizeCustomerNo(c.CustomerNo);
        // A new customer has Id 0, which is passed as null so that no row is excluded from the
        // check.
        if (CustomerNoExists(c.CustomerNo, c.Id == 0 ? null : c.Id))
        {
            AppLog.Warning($"Customer save rejected because the customer number already exists. CustomerId={c.Id}, CustomerNo={c.CustomerNo}");
            throw new CustomerNumberAlreadyExistsException(c.CustomerNo, null);
        }

        using var conn = _factory.CreateConnection(); conn.Open(); using var cmd = conn.CreateCommand();
        // The insert returns the new rowid and the update returns $id, so ExecuteScalar yields the
        // customer's id in both branches.
        if (c.Id == 0) cmd.CommandText = @"INSERT INTO customers(customer_no,name,contact_person,street,house_no,postal_code,city,country_code,email,phone,vat_number,language,is_active,notes)
VALUES($customer_no,$name,$contact_person,$street,$house_no,$postal_code,$city,$country_code,$email,$phone,$vat_number,$language,$is_active,$notes);
SELECT last_insert_rowid();";
        else { cmd.CommandText = @"UPDATE customers SET customer_no=$customer_no,name=$name,contact_person=$contact_person,street=$street,house_no=$house_no,
postal_code=$postal_code,city=$city,country_code=$country_code,email=$email,phone=$phone,vat_number=$vat_number,
language=$language,is_active=$is_active,notes=$notes,updated_at=CURRENT_TIMESTAMP WHERE id=$id;
SELECT $id;"; cmd.Parameters.AddValue("$id", c.Id); }
        AddParameters(cmd, c);
        // The check above and this write use separate connections, so another writer can take the
        // number in between. A constraint error naming customers.customer_no becomes the same
        // duplicate exception, and other SQLite errors propagate unchanged.
        try
        {
            c.Id = Convert.ToInt32(cmd.ExecuteScalar());
        }
        catch (SqliteException exception) when (IsCustomerNumberUniqueConstraint(exception))
        {
            var duplicateException = new CustomerNumberAlreadyExistsException(c.CustomerNo, exception);
            AppLog.Error("SQLite rejected a duplicate customer number.", duplicateException);
            throw duplicateException;
        }
        // Audited only after a successful write, with the id just stored.
        _audit?.Add("Customer", c.Id, isNew ? "Created" : "Updated", "CustomerNo=" + c.CustomerNo + "; Name=" + c.Name); return c.Id;
    }

    public void Delete(int id)
    {
        // Loaded before the update so the audit text can include the number and name; an unknown
        // id leaves the details null.
        var c = GetById(id);
        // The row stays and only is_active is cleared. No audit entry is written when no row
        // matched the id.
        using var conn = _factory.CreateConnection(); conn.Open(); using var cmd = conn.CreateCommand(); cmd.CommandText = "UPDATE customers SET is_active = 0, updated_at=CURRENT_TIMESTAMP WHERE id=$id"; cmd.Parameters.AddValue("$id", id); if (cmd.ExecuteNonQuery() > 0) _audit?.Add("Customer", id, "Deactivated", c == null ? null : "CustomerNo=" + c.CustomerNo + "; Name=" + c.Name);
    }
    public string NextCustomerNo()
    {
        using var c = _factory.CreateConnection(); c.Open();
        // Takes the largest number after the leading K and adds one, or returns 1 when no such
        // number exists. Example: a highest of K00041 gives 41 + 1 = 42, formatted as K00042. Past
        // 99999 the number just grows wider, as in K100000.
        using var cmd = c.CreateCommand(); cmd.CommandText = "SELECT COALESCE(MAX(CAST(SUBSTR(customer_no, 2) AS INTEGER)),0)+1 FROM customers WHERE customer_no LIKE 'K%'";
        var next = Convert.ToInt32(cmd.ExecuteScalar()); return $"K{next:00000}";
    }

    private static string NormalizeCustomerNo(string? customerNo) => customerNo?.Trim() ?? string.Empty;

    /// <summary>
    /// 19 is SQLite's constraint error code; the message test narrows it to the customer number
    /// column.
    /// </summary>
    private static bool IsCustomerNumberUniqueConstraint(SqliteException exception) =>
        exception.SqliteErrorCode == 19
        && exception.Message.Contains("customers.customer_no", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Binds the columns shared by insert and update. Language is stored as its integer value and
    /// IsActive as 1 or 0, matching what Map reads back.
    /// </summary>
    private static void AddParameters(SqliteCommand cmd, Customer c)
    {
        cmd.Parameters.AddValue("$customer_no", c.CustomerNo); cmd.Parameters.AddValue("$name", c.Name); cmd.Parameters.AddValue("$contact_person", c.ContactPerson);
        cmd.Parameters.AddValue("$street", c.Street); cmd.Parameters.AddValue("$house_no", c.HouseNo); cmd.Parameters.AddValue("$postal_code", c.PostalCode);
        cmd.Parameters.AddValue("$city", c.City); cmd.Parameters.AddValue("$country_code", c.CountryCode); cmd.Parameters.AddValue("$email", c.Email);
        cmd.Parameters.AddValue("$phone", c.Phone); cmd.Parameters.AddValue("$vat_number", c.VatNumber); cmd.Parameters.AddValue("$language", (int)c.Language);
        cmd.Parameters.AddValue("$is_active", c.IsActive ? 1 : 0); cmd.Parameters.AddValue("$notes", c.Notes);
    }
    /// <summary>
    /// Email, phone, VAT number and notes stay null when NULL; the other text columns become empty
    /// strings. IsActive is true only for a stored 1.
    /// </summary>
    private static Customer Map(SqliteDataReader r) => new()
    {
        Id = r.GetInt32(r.GetOrdinal("id")),
        CustomerNo = r.GetStringOrEmpty("customer_no"),
        Name = r.GetStringOrEmpty("name"),
        ContactPerson = r.GetStringOrEmpty("contact_person"),
        Street = r.GetStringOrEmpty("street"),
        HouseNo = r.GetStringOrEmpty("house_no"),
        PostalCode = r.GetStringOrEmpty("postal_code"),
        City = r.GetStringOrEmpty("city"),
        CountryCode = r.GetStringOrEmpty("country_code"),
        Email = r.GetNullableString("email"),
        Phone = r.GetNullableString("phone"),
        VatNumber = r.GetNullableString("vat_number"),
        Language = (CustomerLanguage)r.GetInt32(r.GetOrdinal("language")),
        IsActive = r.GetInt32(r.GetOrdinal("is_active")) == 1,
        Notes = r.GetNullableString("notes")
    };
}
