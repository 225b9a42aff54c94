/*
 * Holds the ISO 20022 camt.054 XML namespace URIs for versions 02, 04 and 08.
 */
namespace VelteLio.Infrastructure.Camt;

internal static class Camt054SchemaNamespaces
{
    internal const string V02 = "urn:iso:std:iso:20022:tech:xsd:camt.054.001.02";
    internal const string V04 = "urn:iso:std:iso:20022:tech:xsd:camt.054.001.04";
    internal const string V08 = "urn:iso:std:iso:20022:tech:xsd:camt.054.001.08";
}
