/*
 * Binds the full entry tree of a camt.054.001.04 notification for XmlSerializer. Document holds
 * one notification; each notification holds an account and its entries; each entry holds amounts,
 * dates, transaction codes, charges and entry details. Each entry detail holds an optional batch
 * and a list of transactions with references, parties, remittance text and return reasons. Every
 * leaf value, including amounts, dates, counts and indicators, is kept as raw text, so nothing
 * here parses or checks it. Repeated elements become lists that start empty, and most classes
 * gather unmatched children in an Any array.
 */
namespace VelteLio.Infrastructure.Camt.Generated.V04
{
    /// <summary>
    /// The root name and this namespace must both match, so a document from another camt.054
    /// version must be read with the classes of its own namespace; here it throws an
    /// InvalidOperationException.
    /// </summary>
    [System.Xml.Serialization.XmlRoot("Document", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
    public sealed class Document
    {
        [System.Xml.Serialization.XmlElement("BkToCstmrDbtCdtNtfctn", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
        public BankToCustomerDebitCreditNotificationV04 BkToCstmrDbtCdtNtfctn { get; set; }
    }

    [System.Xml.Serialization.XmlType(Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
    public sealed class BankToCustomerDebitCreditNotificationV04
    {
        [System.Xml.Serialization.XmlElement("GrpHdr", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
        public GroupHeader GrpHdr { get; set; }

        /// <summary>
        /// Each Ntfctn child is appended in document order with no wrapper element. A message
        /// without any leaves the initialized empty list, so loops need no null check.
        /// </summary>
        [System.Xml.Serialization.XmlElement("Ntfctn", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
        public System.Collections.Generic.List<AccountNotification> Ntfctn { get; set; } = new System.Collections.Generic.List<AccountNotification>();

        /// <summary>
        /// Collects child elements that match no member as XmlElement nodes. It has no initializer,
        /// unlike the lists, so code reading it has to allow for null.
        /// </summary>
        [System.Xml.Serialization.XmlAnyElement]
        public System.Xml.XmlElement[] Any { get; set; }
    }

    [System.Xml.Serialization.XmlType(Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
    public sealed class GroupHeader
    {
        [System.Xml.Serialization.XmlElement("MsgId", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
        public string MsgId { get; set; }

        [System.Xml.Serialization.XmlAnyElement]
        public System.Xml.XmlElement[] Any { get; set; }
    }

    [System.Xml.Serialization.XmlType(Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
    public sealed class AccountNotification
    {
        [System.Xml.Serialization.XmlElement("Id", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
        public string Id { get; set; }

        [System.Xml.Serialization.XmlElement("Acct", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
        public CashAccount Acct { get; set; }

        [System.Xml.Serialization.XmlElement("Ntry", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
        public System.Collections.Generic.List<ReportEntry> Ntry { get; set; } = new System.Collections.Generic.List<ReportEntry>();

        [System.Xml.Serialization.XmlAnyElement]
        public System.Xml.XmlElement[] Any { get; set; }
    }

    /// <summary>
    /// Reused both for the notified account and for DbtrAcct in TransactionParties, so a change
    /// here affects both places.
    /// </summary>
    [System.Xml.Serialization.XmlType(Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
    public sealed class CashAccount
    {
        [System.Xml.Serialization.XmlElement("Id", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
        public AccountIdentificationChoice Id { get; set; }

        [System.Xml.Serialization.XmlAnyElement]
        public System.Xml.XmlElement[] Any { get; set; }
    }

    /// <summary>
    /// Only the IBAN form is mapped. An account identified another way leaves IBAN null, and its
    /// identifying element ends up in Any.
    /// </summary>
    [System.Xml.Serialization.XmlType(Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
    public sealed class AccountIdentificationChoice
    {
        [System.Xml.Serialization.XmlElement("IBAN", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
        public string IBAN { get; set; }

        [System.Xml.Serialization.XmlAnyElement]
        public System.Xml.XmlElement[] Any { get; set; }
    }

    /// <summary>
    /// ReportEntry shares AmountDetails, BankTransactionCode and Charges with EntryTransaction, so
    /// entry-level and transaction-level amounts and codes can be read by the same code.
    /// </summary>
    [System.Xml.Serialization.XmlType(Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
    public sealed class ReportEntry
    {
        [System.Xml.Serialization.XmlElement("NtryRef", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
        public string NtryRef { get; set; }

        [System.Xml.Serialization.XmlElement("Amt", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
        public CurrencyAmount Amt { get; set; }

        /// <summary>
        /// Holds the indicator text as received, such as CRDT or DBIT. No enum conversion happens,
        /// so comparisons must use the exact code string.
        /// </summary>
        [System.Xml.Serialization.XmlElement("CdtDbtInd", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
        public string CdtDbtInd { get; set; }

        /// <summary>
        /// Kept as a string, so "true" or "false" is not converted to bool. A missing element gives
        /// null rather than false.
        /// </summary>
        [System.Xml.Serialization.XmlElement("RvslInd", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
        public string RvslInd { get; set; }

        [System.Xml.Serialization.XmlElement("Sts", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
        public string Sts { get; set; }

        /// <summary>
        /// Booking and value dates share DateChoice, where either the date or the date-time child
        /// is filled.
        /// </summary>
        [System.Xml.Serialization.XmlElement("BookgDt", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
        public DateChoice BookgDt { get; set; }

        [System.Xml.Serialization.XmlElement("ValDt", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
        public DateChoice ValDt { get; set; }

        [System.Xml.Serialization.XmlElement("AcctSvcrRef", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
        public string AcctSvcrRef { get; set; }

        [System.Xml.Serialization.XmlElement("BkTxCd", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
        public BankTransactionCode BkTxCd { get; set; }

        [System.Xml.Serialization.XmlElement("AmtDtls", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
        public AmountDetails AmtDtls { get; set; }

        [System.Xml.Serialization.XmlElement("Chrgs", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
        public Charges Chrgs { get; set; }

        /// <summary>
        /// One entry can carry several EntryDetails blocks, each with its own transactions.
        /// Reaching every transaction therefore means walking NtryDtls and then each TxDtls. An
        /// entry without details gives an empty list.
        /// </summary>
        [System.Xml.Serialization.XmlElement("NtryDtls", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
        public System.Collections.Generic.List<EntryDetails> NtryDtls { get; set; } = new System.Collections.Generic.List<EntryDetails>();

        [System.Xml.Serialization.XmlElement("AddtlNtryInf", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
        public string AddtlNtryInf { get; set; }

        [System.Xml.Serialization.XmlAnyElement]
        public System.Xml.XmlElement[] Any { get; set; }
    }

    /// <summary>
    /// For a date element with only a Dt child, Dt holds its text and DtTm stays null. There is no
    /// Any member, so other children are not kept.
    /// </summary>
    [System.Xml.Serialization.XmlType(Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
    public sealed class DateChoice
    {
        [System.Xml.Serialization.XmlElement("Dt", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
        public string Dt { get; set; }

        [System.Xml.Serialization.XmlElement("DtTm", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
        public string DtTm { get; set; }
    }

    /// <summary>
    /// Btch is null when no Btch element is present, while TxDtls still lists the transactions of
    /// this detail block.
    /// </summary>
    [System.Xml.Serialization.XmlType(Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
    public sealed class EntryDetails
    {
        [System.Xml.Serialization.XmlElement("Btch", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
        public BatchInformation Btch { get; set; }

        [System.Xml.Serialization.XmlElement("TxDtls", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
        public System.Collections.Generic.List<EntryTransaction> TxDtls { get; set; } = new System.Collections.Generic.List<EntryTransaction>();

        [System.Xml.Serialization.XmlAnyElement]
        public System.Xml.XmlElement[] Any { get; set; }
    }

    [System.Xml.Serialization.XmlType(Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
    public sealed class BatchInformation
    {
        [System.Xml.Serialization.XmlElement("MsgId", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
        public string MsgId { get; set; }

        [System.Xml.Serialization.XmlElement("PmtInfId", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
        public string PmtInfId { get; set; }

        /// <summary>
        /// The count stays text, so a value such as "3" has to be parsed before it can be compared
        /// with TxDtls.Count.
        /// </summary>
        [System.Xml.Serialization.XmlElement("NbOfTxs", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
        public string NbOfTxs { get; set; }

        [System.Xml.Serialization.XmlElement("TtlAmt", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
        public CurrencyAmount TtlAmt { get; set; }

        [System.Xml.Serialization.XmlAnyElement]
        public System.Xml.XmlElement[] Any { get; set; }
    }

    /// <summary>
    /// Amt and CdtDbtInd here are read independently of the enclosing ReportEntry fields; nothing
    /// links them or checks them against each other.
    /// </summary>
    [System.Xml.Serialization.XmlType(Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
    public sealed class EntryTransaction
    {
        [System.Xml.Serialization.XmlElement("Refs", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
        public TransactionReferences Refs { get; set; }

        [System.Xml.Serialization.XmlElement("Amt", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
        public CurrencyAmount Amt { get; set; }

        [System.Xml.Serialization.XmlElement("CdtDbtInd", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
        public string CdtDbtInd { get; set; }

        [System.Xml.Serialization.XmlElement("AmtDtls", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
        public AmountDetails AmtDtls { get; set; }

        [System.Xml.Serialization.XmlElement("BkTxCd", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
        public BankTransactionCode BkTxCd { get; set; }

        [System.Xml.Serialization.XmlElement("Chrgs", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
        public Charges Chrgs { get; set; }

        /// <summary>
        /// Only debtor name and debtor account are mapped. Any other party element under RltdPties
        /// lands in that class's Any array.
        /// </summary>
        [System.Xml.Serialization.XmlElement("RltdPties", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
        public TransactionParties RltdPties { get; set; }

        [System.Xml.Serialization.XmlElement("RmtInf", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
        public RemittanceInformation RmtInf { get; set; }

        [System.Xml.Serialization.XmlElement("RtrInf", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
        public ReturnReasonInformation RtrInf { get; set; }

        [System.Xml.Serialization.XmlAnyElement]
        public System.Xml.XmlElement[] Any { get; set; }
    }

    /// <summary>
    /// Each reference is optional text and stays null when its element is missing, so matching on
    /// EndToEndId or TxId needs a null check first.
    /// </summary>
    [System.Xml.Serialization.XmlType(Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
    public sealed class TransactionReferences
    {
        [System.Xml.Serialization.XmlElement("MsgId", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
        public string MsgId { get; set; }

        [System.Xml.Serialization.XmlElement("AcctSvcrRef", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
        public string AcctSvcrRef { get; set; }

        [System.Xml.Serialization.XmlElement("PmtInfId", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
        public string PmtInfId { get; set; }

        [System.Xml.Serialization.XmlElement("InstrId", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
        public string InstrId { get; set; }

        [System.Xml.Serialization.XmlElement("EndToEndId", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
        public string EndToEndId { get; set; }

        [System.Xml.Serialization.XmlElement("TxId", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
        public string TxId { get; set; }

        [System.Xml.Serialization.XmlElement("ClrSysRef", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
        public string ClrSysRef { get; set; }

        [System.Xml.Serialization.XmlAnyElement]
        public System.Xml.XmlElement[] Any { get; set; }
    }

    /// <summary>
    /// Each amount is wrapped in an AmountDetailsItem. The instructed amount text is therefore
    /// AmtDtls.InstdAmt.Amt.Value, with its currency in AmtDtls.InstdAmt.Amt.Ccy, and any of those
    /// levels may be null.
    /// </summary>
    [System.Xml.Serialization.XmlType(Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
    public sealed class AmountDetails
    {
        [System.Xml.Serialization.XmlElement("InstdAmt", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
        public AmountDetailsItem InstdAmt { get; set; }

        [System.Xml.Serialization.XmlElement("TxAmt", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
        public AmountDetailsItem TxAmt { get; set; }

        [System.Xml.Serialization.XmlElement("CntrValAmt", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
        public AmountDetailsItem CntrValAmt { get; set; }

        [System.Xml.Serialization.XmlAnyElement]
        public System.Xml.XmlElement[] Any { get; set; }
    }

    /// <summary>
    /// Only Amt is mapped; all other children of the item are kept in Any.
    /// </summary>
    [System.Xml.Serialization.XmlType(Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
    public sealed class AmountDetailsItem
    {
        [System.Xml.Serialization.XmlElement("Amt", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
        public CurrencyAmount Amt { get; set; }

        [System.Xml.Serialization.XmlAnyElement]
        public System.Xml.XmlElement[] Any { get; set; }
    }

    /// <summary>
    /// Maps an amount element's attribute and text, so &lt;Amt Ccy="EUR"&gt;12.50&lt;/Amt&gt; gives
    /// Ccy "EUR" and Value "12.50". Value stays a string, and parsing it is left to code that reads
    /// these objects.
    /// </summary>
    [System.Xml.Serialization.XmlType(Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
    public sealed class CurrencyAmount
    {
        /// <summary>
        /// No namespace is given, so the attribute is read unqualified rather than in the camt
        /// namespace.
        /// </summary>
        [System.Xml.Serialization.XmlAttribute("Ccy")]
        public string Ccy { get; set; }

        [System.Xml.Serialization.XmlText]
        public string Value { get; set; }
    }

    /// <summary>
    /// Only the domain part is mapped; any other child of BkTxCd goes to Any.
    /// </summary>
    [System.Xml.Serialization.XmlType(Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
    public sealed class BankTransactionCode
    {
        [System.Xml.Serialization.XmlElement("Domn", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
        public BankTransactionDomain Domn { get; set; }

        [System.Xml.Serialization.XmlAnyElement]
        public System.Xml.XmlElement[] Any { get; set; }
    }

    /// <summary>
    /// Domain and family nest one level each, so a full code reads as BkTxCd.Domn.Cd,
    /// BkTxCd.Domn.Fmly.Cd and BkTxCd.Domn.Fmly.SubFmlyCd. For PMNT, RCDT and ESCT, those three
    /// hold the parts in that order. Neither this class nor the family class keeps unknown
    /// children.
    /// </summary>
    [System.Xml.Serialization.XmlType(Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
    public sealed class BankTransactionDomain
    {
        [System.Xml.Serialization.XmlElement("Cd", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
        public string Cd { get; set; }

        [System.Xml.Serialization.XmlElement("Fmly", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
        public BankTransactionFamily Fmly { get; set; }
    }

    [System.Xml.Serialization.XmlType(Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
    public sealed class BankTransactionFamily
    {
        [System.Xml.Serialization.XmlElement("Cd", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
        public string Cd { get; set; }

        [System.Xml.Serialization.XmlElement("SubFmlyCd", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
        public string SubFmlyCd { get; set; }
    }

    /// <summary>
    /// Charge records are listed in Rcrd in document order, and TtlChrgsAndTaxAmt is read
    /// separately. Nothing checks that the records add up to the total.
    /// </summary>
    [System.Xml.Serialization.XmlType(Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
    public sealed class Charges
    {
        [System.Xml.Serialization.XmlElement("Rcrd", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
        public System.Collections.Generic.List<ChargeRecord> Rcrd { get; set; } = new System.Collections.Generic.List<ChargeRecord>();

        [System.Xml.Serialization.XmlElement("TtlChrgsAndTaxAmt", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
        public CurrencyAmount TtlChrgsAndTaxAmt { get; set; }

        [System.Xml.Serialization.XmlAnyElement]
        public System.Xml.XmlElement[] Any { get; set; }
    }

    [System.Xml.Serialization.XmlType(Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
    public sealed class ChargeRecord
    {
        [System.Xml.Serialization.XmlElement("Amt", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
        public CurrencyAmount Amt { get; set; }

        [System.Xml.Serialization.XmlElement("CdtDbtInd", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
        public string CdtDbtInd { get; set; }

        /// <summary>
        /// Stays text such as "true"; it is not converted to bool, and it is null when absent.
        /// </summary>
        [System.Xml.Serialization.XmlElement("ChrgInclInd", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
        public string ChrgInclInd { get; set; }

        [System.Xml.Serialization.XmlAnyElement]
        public System.Xml.XmlElement[] Any { get; set; }
    }

    [System.Xml.Serialization.XmlType(Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
    public sealed class TransactionParties
    {
        [System.Xml.Serialization.XmlElement("Dbtr", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
        public PartyIdentification Dbtr { get; set; }

        [System.Xml.Serialization.XmlElement("DbtrAcct", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
        public CashAccount DbtrAcct { get; set; }

        [System.Xml.Serialization.XmlAnyElement]
        public System.Xml.XmlElement[] Any { get; set; }
    }

    [System.Xml.Serialization.XmlType(Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
    public sealed class PartyIdentification
    {
        [System.Xml.Serialization.XmlElement("Nm", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
        public string Nm { get; set; }

        /// <summary>
        /// The type nests itself, so a name can sit at either level.
        /// &lt;Dbtr&gt;&lt;Pty&gt;&lt;Nm&gt;X&lt;/Nm&gt;&lt;/Pty&gt;&lt;/Dbtr&gt; yields Dbtr.Nm
        /// null and Dbtr.Pty.Nm "X", while a Dbtr with Nm directly fills Dbtr.Nm. Readers should
        /// check both.
        /// </summary>
        [System.Xml.Serialization.XmlElement("Pty", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
        public PartyIdentification Pty { get; set; }

        [System.Xml.Serialization.XmlAnyElement]
        public System.Xml.XmlElement[] Any { get; set; }
    }

    [System.Xml.Serialization.XmlType(Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
    public sealed class RemittanceInformation
    {
        /// <summary>
        /// Each Ustrd element becomes its own list item in document order. Two lines of free text
        /// give a two-item list, which readers must join themselves.
        /// </summary>
        [System.Xml.Serialization.XmlElement("Ustrd", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
        public System.Collections.Generic.List<string> Ustrd { get; set; } = new System.Collections.Generic.List<string>();

        [System.Xml.Serialization.XmlElement("Strd", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
        public System.Collections.Generic.List<StructuredRemittanceInformation> Strd { get; set; } = new System.Collections.Generic.List<StructuredRemittanceInformation>();

        [System.Xml.Serialization.XmlAnyElement]
        public System.Xml.XmlElement[] Any { get; set; }
    }

    /// <summary>
    /// Several Strd blocks can appear on one transaction; each pairs an optional creditor reference
    /// with its own list of extra remittance lines.
    /// </summary>
    [System.Xml.Serialization.XmlType(Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
    public sealed class StructuredRemittanceInformation
    {
        [System.Xml.Serialization.XmlElement("CdtrRefInf", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
        public CreditorReferenceInformation CdtrRefInf { get; set; }

        [System.Xml.Serialization.XmlElement("AddtlRmtInf", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
        public System.Collections.Generic.List<string> AddtlRmtInf { get; set; } = new System.Collections.Generic.List<string>();

        [System.Xml.Serialization.XmlAnyElement]
        public System.Xml.XmlElement[] Any { get; set; }
    }

    /// <summary>
    /// The reference text is Ref, and its type sits two levels down in Tp.CdOrPrtry, as either Cd
    /// or Prtry.
    /// </summary>
    [System.Xml.Serialization.XmlType(Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
    public sealed class CreditorReferenceInformation
    {
        [System.Xml.Serialization.XmlElement("Tp", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
        public CreditorReferenceType Tp { get; set; }

        [System.Xml.Serialization.XmlElement("Ref", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
        public string Ref { get; set; }

        [System.Xml.Serialization.XmlAnyElement]
        public System.Xml.XmlElement[] Any { get; set; }
    }

    /// <summary>
    /// There is no Any member, so children other than CdOrPrtry are not kept.
    /// </summary>
    [System.Xml.Serialization.XmlType(Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
    public sealed class CreditorReferenceType
    {
        [System.Xml.Serialization.XmlElement("CdOrPrtry", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
        public CreditorReferenceTypeChoice CdOrPrtry { get; set; }
    }

    [System.Xml.Serialization.XmlType(Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
    public sealed class CreditorReferenceTypeChoice
    {
        [System.Xml.Serialization.XmlElement("Cd", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
        public string Cd { get; set; }

        [System.Xml.Serialization.XmlElement("Prtry", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
        public string Prtry { get; set; }
    }

    /// <summary>
    /// The reason is read from Rsn.Cd or Rsn.Prtry. AddtlInf holds the free-text lines in order and
    /// is empty when none are present.
    /// </summary>
    [System.Xml.Serialization.XmlType(Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
    public sealed class ReturnReasonInformation
    {
        [System.Xml.Serialization.XmlElement("Rsn", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
        public ReturnReasonChoice Rsn { get; set; }

        [System.Xml.Serialization.XmlElement("AddtlInf", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
        public System.Collections.Generic.List<string> AddtlInf { get; set; } = new System.Collections.Generic.List<string>();

        [System.Xml.Serialization.XmlAnyElement]
        public System.Xml.XmlElement[] Any { get; set; }
    }

    [System.Xml.Serialization.XmlType(Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
    public sealed class ReturnReasonChoice
    {
        [System.Xml.Serialization.XmlElement("Cd", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
        public string Cd { get; set; }

        [System.Xml.Serialization.XmlElement("Prtry", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.04")]
        public string Prtry { get; set; }
    }
}
