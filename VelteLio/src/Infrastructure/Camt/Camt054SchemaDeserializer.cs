/*
 * Imports a CAMT.054 file in two passes: it reads only the namespace of the root Document element,
 * then deserializes the whole file with the XmlSerializer bound to that namespace and passes the
 * result to the matching version mapper. The file is opened once per pass. XML, I/O and access
 * failures, a wrong root element and an unknown namespace all end as an InvalidOperationException
 * with the same localized message.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using VelteLio.Application.Services;
using VelteLio.Infrastructure.Camt.Generated.V02;
using VelteLio.Infrastructure.Camt.Generated.V04;
using VelteLio.Infrastructure.Camt.Generated.V08;

namespace VelteLio.Infrastructure.Camt;

internal sealed class Camt054SchemaDeserializer
{
    internal Camt054Document Parse(string filePath)
    {
        var schemaNamespace = ReadDocumentNamespace(filePath);

        return schemaNamespace switch
        {
            Camt054SchemaNamespaces.V02 => Camt054MapperV02.Map(
                Deserialize<Generated.V02.Document>(filePath, V02Serializer)),
            Camt054SchemaNamespaces.V04 => Camt054MapperV04.Map(
                Deserialize<Generated.V04.Document>(filePath, V04Serializer)),
            Camt054SchemaNamespaces.V08 => Camt054MapperV08.Map(
                Deserialize<Generated.V08.Document>(filePath, V08Serializer)),
            _ => throw new InvalidOperationException(AppText.T("ErrorCamt054UnsupportedFile"))
        };
    }

    private static string ReadDocumentNamespace(string filePath)
    {
        try
        {
            using var reader = XmlReader.Create(filePath, ReaderSettings);
            reader.MoveToContent();
            // The check is ordinal and looks at the local name only; the namespace is judged later
            // by the switch in Parse. This throw is not one of the filtered types below, so it
            // leaves the method unwrapped and unlogged.
            if (!string.Equals(reader.LocalName, "Document", StringComparison.Ordinal))
            {
                throw new InvalidOperationException(AppText.T("ErrorCamt054UnsupportedFile"));
            }

            return reader.NamespaceURI;
        }
        catch (Exception exception) when (
            exception is XmlException or IOException or UnauthorizedAccessException)
        {
            // Other exception types pass through unchanged and unlogged.
            var importException = new InvalidOperationException(
                AppText.T("ErrorCamt054UnsupportedFile"),
                exception);
            AppLog.Error("CAMT.054 XML namespace detection failed.", importException);
            throw importException;
        }
    }

    private static T Deserialize<T>(string filePath, XmlSerializer serializer) where T : class
    {
        try
        {
            using var reader = XmlReader.Create(filePath, ReaderSettings);
            // XmlSerializer reports malformed content, or a root in a foreign namespace, as
            // InvalidOperationException. The first catch wraps that, and it also catches and wraps
            // the null-result throw on this line.
            return serializer.Deserialize(reader) as T
                ?? throw new InvalidOperationException(AppText.T("ErrorCamt054UnsupportedFile"));
        }
        catch (InvalidOperationException exception)
        {
            var importException = new InvalidOperationException(
                AppText.T("ErrorCamt054UnsupportedFile"),
                exception);
            AppLog.Error("CAMT.054 XML schema deserialization failed.", importException);
            throw importException;
        }
        catch (Exception exception) when (
            exception is XmlException or IOException or UnauthorizedAccessException)
        {
            var importException = new InvalidOperationException(
                AppText.T("ErrorCamt054UnsupportedFile"),
                exception);
            AppLog.Error("CAMT.054 XML schema deserialization failed.", importException);
            throw importException;
        }
    }

    /// <summary>
    /// With these settings a DTD makes the reader throw XmlException, and the null resolver stops
    /// external resources being fetched. Both readers share these settings.
    /// </summary>
    private static readonly XmlReaderSettings ReaderSettings = new()
    {
        DtdProcessing = DtdProcessing.Prohibit,
        XmlResolver = null,
        IgnoreComments = false,
        IgnoreWhitespace = false
    };
    /// <summary>
    /// Built once per version and reused, since constructing an XmlSerializer for a type is costly.
    /// </summary>
    private static readonly XmlSerializer V02Serializer = new(typeof(Generated.V02.Document));
    private static readonly XmlSerializer V04Serializer = new(typeof(Generated.V04.Document));
    private static readonly XmlSerializer V08Serializer = new(typeof(Generated.V08.Document));
}
