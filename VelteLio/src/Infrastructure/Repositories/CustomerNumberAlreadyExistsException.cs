/*
 * An exception that carries the customer number that collided. Its message is the localized
 * CustomerNoAlreadyExists text formatted with that number, and an optional inner exception can
 * hold the underlying database error.
 */
using Microsoft.Data.Sqlite;
using VelteLio.Domain;
using VelteLio.Infrastructure.Database;

namespace VelteLio.Infrastructure.Repositories;

public sealed class CustomerNumberAlreadyExistsException : InvalidOperationException
{
    public CustomerNumberAlreadyExistsException(string customerNo, Exception? innerException = null)
        : base(AppText.Format("CustomerNoAlreadyExists", customerNo), innerException)
    {
        CustomerNo = customerNo;
    }

    public string CustomerNo { get; }
}
