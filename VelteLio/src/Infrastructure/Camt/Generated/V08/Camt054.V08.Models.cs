/*
 * Defines three camt.054.001.08 types for XmlSerializer: a creditor reference type choice of code
 * or proprietary text, and return reason information. That information holds a reason choice of
 * the same two forms and a list of additional text lines.
 */
namespace VelteLio.Infrastructure.Camt.Generated.V08
{
    [System.Xml.Serialization.XmlType(Namespace = "urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
    public sealed class CreditorReferenceType1Choice
    {
        [System.Xml.Serialization.XmlElement("Cd", Namespace = "urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
        public string Cd { get; set; }

        [System.Xml.Serialization.XmlElement("Prtry", Namespace = "urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
        public string Prtry { get; set; }
    }

    [System.Xml.Serialization.XmlType(Namespace = "urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
    public sealed class ReturnReasonInformation10
    {
        [System.Xml.Serialization.XmlElement("Rsn", Namespace = "urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
        public ReturnReason5Choice Rsn { get; set; }

        /// <summary>
        /// Each AddtlInf element becomes one item in document order. The initializer leaves an
        /// empty list, not null, when there are none.
        /// </summary>
        [System.Xml.Serialization.XmlElement("AddtlInf", Namespace = "urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
        public System.Collections.Generic.List<string> AddtlInf { get; set; } = new System.Collections.Generic.List<string>();

        [System.Xml.Serialization.XmlAnyElement]
        public System.Xml.XmlElement[] Any { get; set; }
    }

    /// <summary>
    /// Cd and Prtry are separate strings, and this class has no Any member, so other children of
    /// Rsn are not kept.
    /// </summary>
    [System.Xml.Serialization.XmlType(Namespace = "urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
    public sealed class ReturnReason5Choice
    {
        [System.Xml.Serialization.XmlElement("Cd", Namespace = "urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
        public string Cd { get; set; }

        [System.Xml.Serialization.XmlElement("Prtry", Namespace = "urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
        public string Prtry { get; set; }
    }
}
