/*
 * Maps the V08 camt.054 XML namespace onto plain classes that XmlSerializer fills. Document holds
 * one notification message, which holds a group header and a list of account notifications, each
 * with entries, entry details and per-transaction records. Every typed element is bound to the
 * same ISO 20022 namespace, and most classes carry an XmlAnyElement array that collects child
 * elements no typed member claims. Leaf values such as amounts, dates, indicators and counts stay
 * as raw element text in strings, so nothing is parsed or validated during deserialization.
 * Repeating elements go into Lists initialised empty, so a missing element leaves an empty list
 * rather than null.
 */
#pragma warning disable CS1591

namespace VelteLio.Infrastructure.Camt.Generated.V08
{
    /// <summary>
    /// Root type for the V08 serializer in Camt054SchemaDeserializer. XmlSerializer rejects a root
    /// whose name or namespace differs from this XmlRoot with an InvalidOperationException, which
    /// is why Parse reads the root namespace before choosing this type. This class has no Any
    /// member, so any other children of the root are skipped.
    /// </summary>
    [System.Xml.Serialization.XmlRootAttribute("Document", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
    public sealed class Document {

        /// <summary>
        /// Null when the root has no such child in the V08 namespace; deserialization still
        /// succeeds in that case, so readers must expect the null.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute("BkToCstmrDbtCdtNtfctn", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
        public BankToCustomerDebitCreditNotificationV08 BkToCstmrDbtCdtNtfctn { get; set; }
    }

    /// <summary>
    /// One message: its header and every Ntfctn element, in document order.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
    public sealed class BankToCustomerDebitCreditNotificationV08 {

        [System.Xml.Serialization.XmlElementAttribute("GrpHdr", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
        public GroupHeader81 GrpHdr { get; set; }

        /// <summary>
        /// Receives, as raw XmlElement nodes, every child that matches no typed member of this
        /// class, including a known name in another namespace. The Any members on the classes below
        /// work the same way.
        /// </summary>
        [System.Xml.Serialization.XmlAnyElementAttribute()]
        public System.Xml.XmlElement[] Any { get; set; }

        /// <summary>
        /// Each Ntfctn element adds one AccountNotification17; an empty list means the message had
        /// none.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute("Ntfctn", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
        public System.Collections.Generic.List<AccountNotification17> Ntfctn { get; set; } = new System.Collections.Generic.List<AccountNotification17>();
    }

    /// <summary>
    /// Only MsgId is typed. Every other header child is kept raw in Any, so reading another header
    /// field means adding a typed property here.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
    public sealed class GroupHeader81 {

        [System.Xml.Serialization.XmlElementAttribute("MsgId", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
        public string MsgId { get; set; }

        [System.Xml.Serialization.XmlAnyElementAttribute()]
        public System.Xml.XmlElement[] Any { get; set; }
    }

    /// <summary>
    /// One account's notification: Id is its own text identifier, Acct names the account, and Ntry
    /// lists its entries in document order.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
    public sealed class AccountNotification17 {

        [System.Xml.Serialization.XmlElementAttribute("Id", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
        public string Id { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("Acct", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
        public CashAccount39 Acct { get; set; }

        [System.Xml.Serialization.XmlAnyElementAttribute()]
        public System.Xml.XmlElement[] Any { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("Ntry", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
        public System.Collections.Generic.List<ReportEntry10> Ntry { get; set; } = new System.Collections.Generic.List<ReportEntry10>();
    }

    /// <summary>
    /// The account is identified through AccountIdentification4Choice, the same type CashAccount38
    /// uses for DbtrAcct, so a change to that type affects both.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
    public sealed class CashAccount39 {

        [System.Xml.Serialization.XmlElementAttribute("Id", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
        public AccountIdentification4Choice Id { get; set; }

        [System.Xml.Serialization.XmlAnyElementAttribute()]
        public System.Xml.XmlElement[] Any { get; set; }
    }

    /// <summary>
    /// Only IBAN is typed. An account identified any other way leaves IBAN null and its
    /// identification element in Any, so callers that need an account number must handle that null.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
    public sealed class AccountIdentification4Choice {

        [System.Xml.Serialization.XmlElementAttribute("IBAN", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
        public string IBAN { get; set; }

        [System.Xml.Serialization.XmlAnyElementAttribute()]
        public System.Xml.XmlElement[] Any { get; set; }
    }

    /// <summary>
    /// One Ntry element: amount, indicators, status, dates, references, bank code, amount details,
    /// charges and free text, plus NtryDtls with the transaction breakdown.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
    public sealed class ReportEntry10 {

        [System.Xml.Serialization.XmlElementAttribute("NtryRef", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
        public string NtryRef { get; set; }

        /// <summary>
        /// Amt is null when the element is absent. Otherwise its text and currency arrive as
        /// strings in ActiveOrHistoricCurrencyAndAmount.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute("Amt", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
        public ActiveOrHistoricCurrencyAndAmount Amt { get; set; }

        /// <summary>
        /// CdtDbtInd here and RvslInd below are stored as the raw text. Any text value deserializes
        /// without error, and interpreting it is left to the reader of the object.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute("CdtDbtInd", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
        public string CdtDbtInd { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("RvslInd", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
        public string RvslInd { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("Sts", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
        public EntryStatus1Choice Sts { get; set; }

        /// <summary>
        /// BookgDt and ValDt share one choice type, so either may arrive as Dt or as DtTm, and a
        /// reader has to check both.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute("BookgDt", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
        public DateAndDateTime2Choice BookgDt { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("ValDt", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
        public DateAndDateTime2Choice ValDt { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("AcctSvcrRef", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
        public string AcctSvcrRef { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("BkTxCd", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
        public BankTransactionCodeStructure4 BkTxCd { get; set; }

        /// <summary>
        /// Entry-level amount details. EntryTransaction10 has its own AmtDtls, and the two are
        /// filled independently.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute("AmtDtls", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
        public AmountAndCurrencyExchange3 AmtDtls { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("Chrgs", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
        public Charges6 Chrgs { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("AddtlNtryInf", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
        public string AddtlNtryInf { get; set; }

        [System.Xml.Serialization.XmlAnyElementAttribute()]
        public System.Xml.XmlElement[] Any { get; set; }

        /// <summary>
        /// Each NtryDtls element adds one EntryDetails9 in document order.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute("NtryDtls", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
        public System.Collections.Generic.List<EntryDetails9> NtryDtls { get; set; } = new System.Collections.Generic.List<EntryDetails9>();
    }

    /// <summary>
    /// Status as Cd or Prtry text. Nothing here stops both or neither from being set, and with no
    /// Any member any other child is ignored.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
    public sealed class EntryStatus1Choice {

        [System.Xml.Serialization.XmlElementAttribute("Cd", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
        public string Cd { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("Prtry", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
        public string Prtry { get; set; }
    }

    /// <summary>
    /// Neither value is converted to a date type, so a malformed date or a time zone suffix in DtTm
    /// passes through unchanged for the caller to parse.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
    public sealed class DateAndDateTime2Choice {

        [System.Xml.Serialization.XmlElementAttribute("Dt", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
        public string Dt { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("DtTm", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
        public string DtTm { get; set; }
    }

    /// <summary>
    /// One NtryDtls group: an optional batch summary in Btch and the individual transactions in
    /// TxDtls. The two are independent, and nothing ties Btch.NbOfTxs to TxDtls.Count.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
    public sealed class EntryDetails9 {

        [System.Xml.Serialization.XmlElementAttribute("Btch", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
        public BatchInformation2 Btch { get; set; }

        [System.Xml.Serialization.XmlAnyElementAttribute()]
        public System.Xml.XmlElement[] Any { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("TxDtls", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
        public System.Collections.Generic.List<EntryTransaction10> TxDtls { get; set; } = new System.Collections.Generic.List<EntryTransaction10>();
    }

    /// <summary>
    /// NbOfTxs is a string, not a number, and TtlAmt is not checked against the TxDtls amounts. For
    /// example, NbOfTxs "3" with two TxDtls elements deserializes without complaint.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
    public sealed class BatchInformation2 {

        [System.Xml.Serialization.XmlElementAttribute("MsgId", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
        public string MsgId { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("PmtInfId", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
        public string PmtInfId { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("NbOfTxs", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
        public string NbOfTxs { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("TtlAmt", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
        public ActiveOrHistoricCurrencyAndAmount TtlAmt { get; set; }

        [System.Xml.Serialization.XmlAnyElementAttribute()]
        public System.Xml.XmlElement[] Any { get; set; }
    }

    /// <summary>
    /// Per-transaction record with its own amount, indicator, bank code and charges, which can
    /// differ from the enclosing ReportEntry10. Entry-level values are not copied down, so a
    /// transaction without its own Amt has Amt null even when the entry has one.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
    public sealed class EntryTransaction10 {

        [System.Xml.Serialization.XmlElementAttribute("Refs", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
        public TransactionReferences6 Refs { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("Amt", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
        public ActiveOrHistoricCurrencyAndAmount Amt { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("CdtDbtInd", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
        public string CdtDbtInd { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("AmtDtls", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
        public AmountAndCurrencyExchange3 AmtDtls { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("BkTxCd", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
        public BankTransactionCodeStructure4 BkTxCd { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("Chrgs", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
        public Charges6 Chrgs { get; set; }

        /// <summary>
        /// Only Dbtr and DbtrAcct are typed on TransactionParties6; any other party element stays
        /// in its Any.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute("RltdPties", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
        public TransactionParties6 RltdPties { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("RmtInf", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
        public RemittanceInformation16 RmtInf { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("RtrInf", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
        public ReturnReasonInformation10 RtrInf { get; set; }

        [System.Xml.Serialization.XmlAnyElementAttribute()]
        public System.Xml.XmlElement[] Any { get; set; }
    }

    /// <summary>
    /// Every reference is optional text and may be null, and references not listed here go to Any.
    /// Nothing here ranks them, so which one identifies a transaction is up to the reader.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
    public sealed class TransactionReferences6 {

        [System.Xml.Serialization.XmlElementAttribute("MsgId", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
        public string MsgId { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("AcctSvcrRef", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
        public string AcctSvcrRef { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("PmtInfId", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
        public string PmtInfId { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("InstrId", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
        public string InstrId { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("EndToEndId", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
        public string EndToEndId { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("TxId", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
        public string TxId { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("ClrSysRef", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
        public string ClrSysRef { get; set; }

        [System.Xml.Serialization.XmlAnyElementAttribute()]
        public System.Xml.XmlElement[] Any { get; set; }
    }

    /// <summary>
    /// InstdAmt, TxAmt and CntrValAmt share one details type. Each can carry its own Ccy, so the
    /// three may be in different currencies, and any of them may be null.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
    public sealed class AmountAndCurrencyExchange3 {

        [System.Xml.Serialization.XmlElementAttribute("InstdAmt", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
        public AmountAndCurrencyExchangeDetails3 InstdAmt { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("TxAmt", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
        public AmountAndCurrencyExchangeDetails3 TxAmt { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("CntrValAmt", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
        public AmountAndCurrencyExchangeDetails3 CntrValAmt { get; set; }

        [System.Xml.Serialization.XmlAnyElementAttribute()]
        public System.Xml.XmlElement[] Any { get; set; }
    }

    /// <summary>
    /// Only Amt is typed; any other child of these amount elements is kept in Any.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
    public sealed class AmountAndCurrencyExchangeDetails3 {

        [System.Xml.Serialization.XmlElementAttribute("Amt", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
        public ActiveOrHistoricCurrencyAndAmount Amt { get; set; }

        [System.Xml.Serialization.XmlAnyElementAttribute()]
        public System.Xml.XmlElement[] Any { get; set; }
    }

    /// <summary>
    /// Value takes the element's text content and Ccy its attribute, both verbatim. For an Amt
    /// element with Ccy EUR and text 12.50, Value is "12.50" and Ccy is "EUR". No decimal
    /// conversion happens here, so culture settings matter only where Value is later parsed.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
    public sealed class ActiveOrHistoricCurrencyAndAmount {

        [System.Xml.Serialization.XmlTextAttribute()]
        public string Value { get; set; }

        /// <summary>
        /// Declared without a namespace, so only the unprefixed Ccy attribute binds; a
        /// namespace-qualified Ccy would leave this null.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute("Ccy")]
        public string Ccy { get; set; }
    }

    /// <summary>
    /// The structured Domn tree is typed; any other child of BkTxCd is held raw in Any.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
    public sealed class BankTransactionCodeStructure4 {

        [System.Xml.Serialization.XmlElementAttribute("Domn", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
        public BankTransactionCodeStructure5 Domn { get; set; }

        [System.Xml.Serialization.XmlAnyElementAttribute()]
        public System.Xml.XmlElement[] Any { get; set; }
    }

    /// <summary>
    /// A full code is read as Domn.Cd, then Fmly.Cd, then Fmly.SubFmlyCd, and any of them can be
    /// null. This class and BankTransactionCodeStructure6 have no Any member, so other children are
    /// ignored.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
    public sealed class BankTransactionCodeStructure5 {

        [System.Xml.Serialization.XmlElementAttribute("Cd", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
        public string Cd { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("Fmly", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
        public BankTransactionCodeStructure6 Fmly { get; set; }
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
    public sealed class BankTransactionCodeStructure6 {

        [System.Xml.Serialization.XmlElementAttribute("Cd", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
        public string Cd { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("SubFmlyCd", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
        public string SubFmlyCd { get; set; }
    }

    /// <summary>
    /// TtlChrgsAndTaxAmt is a separate total. The Rcrd list is not summed or compared with it here,
    /// so the two can disagree.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
    public sealed class Charges6 {

        [System.Xml.Serialization.XmlElementAttribute("TtlChrgsAndTaxAmt", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
        public ActiveOrHistoricCurrencyAndAmount TtlChrgsAndTaxAmt { get; set; }

        [System.Xml.Serialization.XmlAnyElementAttribute()]
        public System.Xml.XmlElement[] Any { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("Rcrd", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
        public System.Collections.Generic.List<ChargesRecord3> Rcrd { get; set; } = new System.Collections.Generic.List<ChargesRecord3>();
    }

    /// <summary>
    /// ChrgInclInd is raw text rather than a bool, so a value such as "true" or "1" is kept as
    /// written and the reader decides how to interpret it.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
    public sealed class ChargesRecord3 {

        [System.Xml.Serialization.XmlElementAttribute("Amt", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
        public ActiveOrHistoricCurrencyAndAmount Amt { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("CdtDbtInd", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
        public string CdtDbtInd { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("ChrgInclInd", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
        public string ChrgInclInd { get; set; }

        [System.Xml.Serialization.XmlAnyElementAttribute()]
        public System.Xml.XmlElement[] Any { get; set; }
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
    public sealed class TransactionParties6 {

        [System.Xml.Serialization.XmlElementAttribute("Dbtr", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
        public Party40Choice Dbtr { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("DbtrAcct", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
        public CashAccount38 DbtrAcct { get; set; }

        [System.Xml.Serialization.XmlAnyElementAttribute()]
        public System.Xml.XmlElement[] Any { get; set; }
    }

    /// <summary>
    /// Same identification choice as CashAccount39: only an IBAN is typed, and other forms land in
    /// Any.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
    public sealed class CashAccount38 {

        [System.Xml.Serialization.XmlElementAttribute("Id", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
        public AccountIdentification4Choice Id { get; set; }

        [System.Xml.Serialization.XmlAnyElementAttribute()]
        public System.Xml.XmlElement[] Any { get; set; }
    }

    /// <summary>
    /// A name can bind inside Pty as Pty.Nm or directly as Nm on this class. Both are typed, so
    /// code looking for the party name has to check both places.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
    public sealed class Party40Choice {

        [System.Xml.Serialization.XmlElementAttribute("Pty", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
        public PartyIdentification135 Pty { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("Nm", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
        public string Nm { get; set; }

        [System.Xml.Serialization.XmlAnyElementAttribute()]
        public System.Xml.XmlElement[] Any { get; set; }
    }

    /// <summary>
    /// Only Nm is typed; every other child of Pty is kept in Any.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
    public sealed class PartyIdentification135 {

        [System.Xml.Serialization.XmlElementAttribute("Nm", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
        public string Nm { get; set; }

        [System.Xml.Serialization.XmlAnyElementAttribute()]
        public System.Xml.XmlElement[] Any { get; set; }
    }

    /// <summary>
    /// Each Ustrd element becomes one list item in document order, so two Ustrd lines give a
    /// two-item list. Strd elements are collected into a separate list, so the interleaving between
    /// Ustrd and Strd elements is lost.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
    public sealed class RemittanceInformation16 {

        [System.Xml.Serialization.XmlAnyElementAttribute()]
        public System.Xml.XmlElement[] Any { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("Ustrd", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
        public System.Collections.Generic.List<string> Ustrd { get; set; } = new System.Collections.Generic.List<string>();

        [System.Xml.Serialization.XmlElementAttribute("Strd", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
        public System.Collections.Generic.List<StructuredRemittanceInformation16> Strd { get; set; } = new System.Collections.Generic.List<StructuredRemittanceInformation16>();
    }

    /// <summary>
    /// CdtrRefInf is single-valued, while each AddtlRmtInf element adds one string to its list.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
    public sealed class StructuredRemittanceInformation16 {

        [System.Xml.Serialization.XmlElementAttribute("CdtrRefInf", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
        public CreditorReferenceInformation2 CdtrRefInf { get; set; }

        [System.Xml.Serialization.XmlAnyElementAttribute()]
        public System.Xml.XmlElement[] Any { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("AddtlRmtInf", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
        public System.Collections.Generic.List<string> AddtlRmtInf { get; set; } = new System.Collections.Generic.List<string>();
    }

    /// <summary>
    /// Ref holds the reference text, and Tp carries its type through CreditorReferenceType2; either
    /// may be null.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
    public sealed class CreditorReferenceInformation2 {

        [System.Xml.Serialization.XmlElementAttribute("Tp", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
        public CreditorReferenceType2 Tp { get; set; }

        [System.Xml.Serialization.XmlElementAttribute("Ref", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
        public string Ref { get; set; }

        [System.Xml.Serialization.XmlAnyElementAttribute()]
        public System.Xml.XmlElement[] Any { get; set; }
    }

    /// <summary>
    /// Only CdOrPrtry is mapped and there is no Any member, so any other child of Tp is skipped
    /// during deserialization.
    /// </summary>
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
    public sealed class CreditorReferenceType2 {

        [System.Xml.Serialization.XmlElementAttribute("CdOrPrtry", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.08")]
        public CreditorReferenceType1Choice CdOrPrtry { get; set; }
    }
}
