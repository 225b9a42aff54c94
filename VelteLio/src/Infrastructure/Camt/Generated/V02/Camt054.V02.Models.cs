/*
 * Maps the top levels of a camt.054.001.02 notification for
 * System.Xml.Serialization.XmlSerializer. A Document root holds one notification, and that
 * notification holds a group header with the message id and a list of account notifications, each
 * with an id, an account and its entries. Children that match no member are collected in the Any
 * array of the classes that have one.
 */
namespace VelteLio.Infrastructure.Camt.Generated.V02
{
    /// <summary>
    /// XmlSerializer checks both the root name and this namespace, so a Document from another
    /// camt.054 version fails with an InvalidOperationException instead of being read partly.
    /// </summary>
    [System.Xml.Serialization.XmlRoot("Document", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.02")]
    public sealed class Document
    {
        [System.Xml.Serialization.XmlElement("BkToCstmrDbtCdtNtfctn", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.02")]
        public BankToCustomerDebitCreditNotificationV02 BkToCstmrDbtCdtNtfctn { get; set; }
    }

    [System.Xml.Serialization.XmlType(Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.02")]
    public sealed class BankToCustomerDebitCreditNotificationV02
    {
        [System.Xml.Serialization.XmlElement("GrpHdr", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.02")]
        public GroupHeader42 GrpHdr { get; set; }

        /// <summary>
        /// Repeated Ntfctn elements are appended in document order without a wrapper element. When
        /// none are present, the initializer leaves an empty list rather than null.
        /// </summary>
        [System.Xml.Serialization.XmlElement("Ntfctn", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.02")]
        public System.Collections.Generic.List<AccountNotification2> Ntfctn { get; set; } = new System.Collections.Generic.List<AccountNotification2>();

        [System.Xml.Serialization.XmlAnyElement]
        public System.Xml.XmlElement[] Any { get; set; }
    }

    /// <summary>
    /// Only MsgId is mapped here, so every other header child is kept as raw XML in Any.
    /// </summary>
    [System.Xml.Serialization.XmlType(Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.02")]
    public sealed class GroupHeader42
    {
        [System.Xml.Serialization.XmlElement("MsgId", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.02")]
        public string MsgId { get; set; }

        [System.Xml.Serialization.XmlAnyElement]
        public System.Xml.XmlElement[] Any { get; set; }
    }

    [System.Xml.Serialization.XmlType(Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.02")]
    public sealed class AccountNotification2
    {
        [System.Xml.Serialization.XmlElement("Id", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.02")]
        public string Id { get; set; }

        [System.Xml.Serialization.XmlElement("Acct", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.02")]
        public CashAccount20 Acct { get; set; }

        [System.Xml.Serialization.XmlElement("Ntry", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.02")]
        public System.Collections.Generic.List<ReportEntry2> Ntry { get; set; } = new System.Collections.Generic.List<ReportEntry2>();

        [System.Xml.Serialization.XmlAnyElement]
        public System.Xml.XmlElement[] Any { get; set; }
    }
}
