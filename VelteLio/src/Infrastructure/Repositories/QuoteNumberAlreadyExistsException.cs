/*
 * Exception for a duplicate quote number, carrying the number, an optional inner exception and a
 * message formatted from app text.
 */
using Microsoft.Data.Sqlite;
using VelteLio.Domain;
using VelteLio.Infrastructure.Database;

namespace VelteLio.Infrastructure.Repositories;

public sealed class QuoteNumberAlreadyExistsException(
    string quoteNo,
    Exception? innerException = null)
    : InvalidOperationException(
        AppText.Format("QuoteNoAlreadyExists", quoteNo),
        innerException)
{
    public string QuoteNo { get; } = quoteNo;
}
