/*
 * Holds the camt.054.001.04 namespace, the same string as Camt054SchemaNamespaces.V04.
 */
namespace VelteLio.Infrastructure.Camt.Generated.V04;

/// <summary>camt.054.001.04.</summary>
internal static class Schema
{
    internal const string Namespace = "urn:iso:std:iso:20022:tech:xsd:camt.054.001.04";
}
