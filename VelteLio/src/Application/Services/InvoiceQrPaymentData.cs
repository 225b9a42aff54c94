/*
 * An immutable record holding an account IBAN, a payment reference type and two optional reference
 * strings.
 */
using VelteLio.Domain;

namespace VelteLio.Application.Services;

public sealed record InvoiceQrPaymentData(
    string AccountIban,
    InvoicePaymentReferenceType ReferenceType,
    string? StructuredReference,
    string? LegacyReference);
