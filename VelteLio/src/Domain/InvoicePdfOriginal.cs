namespace VelteLio.Domain;

/// <summary>
/// Snapshot of the PDF actually used for a locked invoice. Re-exports and
/// print/email actions read this blob instead of rendering from template/profile
/// settings again.
/// </summary>
public sealed record InvoicePdfOriginal(byte[] Pdf, DateTime CreatedAt);
