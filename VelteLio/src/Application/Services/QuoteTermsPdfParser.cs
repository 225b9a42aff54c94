/*
 * Declares quote-terms block roles and public rich-text block kinds, which lack ClauseHeading.
 */
namespace VelteLio.Application.Services;

internal enum QuoteTermsPdfRole
{
    Paragraph,
    ClauseHeading,
    Bullet,
    Numbered
}

public enum RichTextBlockKind
{
    Paragraph,
    Bullet,
    Numbered
}
