/*
 * Maps part of an ISO 20022 camt.054.001.02 notification onto classes that
 * System.Xml.Serialization.XmlSerializer can fill. A report entry carries amount, credit or debit
 * indicator, status, booking and value dates and a bank transaction code, plus entry details that
 * each list individual transactions. A transaction carries references, amount, debtor, remittance
 * information and a return reason. Every mapped element is bound to the camt.054.001.02 namespace,
 * and all leaf values are strings, so parsing numbers and dates is left to the caller. Most
 * classes also have an Any array that receives child elements with no named property, so content
 * outside this subset is kept instead of dropped.
 */
namespace VelteLio.Infrastructure.Camt.Generated.V02;

/// <summary>
/// Account of the notification with only its identification mapped; other account children are
/// collected in Any.
/// </summary>
[System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.02")]
public sealed class CashAccount20
{

    [System.Xml.Serialization.XmlElementAttribute("Id", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.02")]
    public AccountIdentification4Choice Id { get; set; }

    [System.Xml.Serialization.XmlAnyElementAttribute()]
    public System.Xml.XmlElement[] Any { get; set; }
}

/// <summary>
/// Only the IBAN form of the account identifier is mapped; an account identified another way leaves
/// IBAN null and its identifier element ends up in Any.
/// </summary>
[System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.02")]
public sealed class AccountIdentification4Choice
{

    [System.Xml.Serialization.XmlElementAttribute("IBAN", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.02")]
    public string IBAN { get; set; }

    [System.Xml.Serialization.XmlAnyElementAttribute()]
    public System.Xml.XmlElement[] Any { get; set; }
}

/// <summary>
/// One booked entry of the notification. Indicator and status are raw text, so comparisons need the
/// exact codes from the file, such as "CRDT" for a credit in CdtDbtInd.
/// </summary>
[System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.02")]
public sealed class ReportEntry2
{

    [System.Xml.Serialization.XmlElementAttribute("NtryRef", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.02")]
    public string NtryRef { get; set; }

    [System.Xml.Serialization.XmlElementAttribute("Amt", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.02")]
    public ActiveOrHistoricCurrencyAndAmount Amt { get; set; }

    [System.Xml.Serialization.XmlElementAttribute("CdtDbtInd", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.02")]
    public string CdtDbtInd { get; set; }

    /// <summary>
    /// Reversal flag kept as text rather than bool, so a caller has to accept both XML boolean
    /// spellings, "true" and "1", itself.
    /// </summary>
    [System.Xml.Serialization.XmlElementAttribute("RvslInd", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.02")]
    public string RvslInd { get; set; }

    [System.Xml.Serialization.XmlElementAttribute("Sts", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.02")]
    public string Sts { get; set; }

    /// <summary>
    /// Booking and value dates share one choice type, so either may arrive as a plain date or as a
    /// date-time.
    /// </summary>
    [System.Xml.Serialization.XmlElementAttribute("BookgDt", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.02")]
    public DateAndDateTimeChoice BookgDt { get; set; }

    [System.Xml.Serialization.XmlElementAttribute("ValDt", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.02")]
    public DateAndDateTimeChoice ValDt { get; set; }

    [System.Xml.Serialization.XmlElementAttribute("AcctSvcrRef", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.02")]
    public string AcctSvcrRef { get; set; }

    [System.Xml.Serialization.XmlElementAttribute("BkTxCd", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.02")]
    public BankTransactionCodeStructure4 BkTxCd { get; set; }

    [System.Xml.Serialization.XmlElementAttribute("AmtDtls", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.02")]
    public AmountAndCurrencyExchange3 AmtDtls { get; set; }

    [System.Xml.Serialization.XmlAnyElementAttribute()]
    public System.Xml.XmlElement[] Any { get; set; }

    /// <summary>
    /// Starts as an empty list, so an entry without NtryDtls elements yields no details instead of
    /// null; each repeated NtryDtls element becomes one list item.
    /// </summary>
    [System.Xml.Serialization.XmlElementAttribute("NtryDtls", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.02")]
    public System.Collections.Generic.List<EntryDetails1> NtryDtls { get; set; } = new System.Collections.Generic.List<EntryDetails1>();
}

/// <summary>
/// Holds the date in Dt or the date-time in DtTm, the two forms the schema allows. Both are
/// strings, so a malformed value does not stop deserialization and only fails when the caller
/// parses it; a reader must check both properties.
/// </summary>
[System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.02")]
public sealed class DateAndDateTimeChoice
{

    [System.Xml.Serialization.XmlElementAttribute("Dt", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.02")]
    public string Dt { get; set; }

    [System.Xml.Serialization.XmlElementAttribute("DtTm", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.02")]
    public string DtTm { get; set; }
}

/// <summary>
/// TxDtls starts empty and collects every repeated TxDtls child, so entry details without
/// transactions give an empty list, never null.
/// </summary>
[System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.02")]
public sealed class EntryDetails1
{

    [System.Xml.Serialization.XmlAnyElementAttribute()]
    public System.Xml.XmlElement[] Any { get; set; }

    [System.Xml.Serialization.XmlElementAttribute("TxDtls", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.02")]
    public System.Collections.Generic.List<EntryTransaction2> TxDtls { get; set; } = new System.Collections.Generic.List<EntryTransaction2>();
}

/// <summary>
/// One transaction inside an entry's details. Every reference-typed property stays null when its
/// element is absent, so each must be checked before it is dereferenced.
/// </summary>
[System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.02")]
public sealed class EntryTransaction2
{

    [System.Xml.Serialization.XmlElementAttribute("Refs", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.02")]
    public TransactionReferences2 Refs { get; set; }

    /// <summary>
    /// Transaction amount, separate from the entry's own Amt; an entry that bundles several
    /// transactions holds their total at entry level and each share here.
    /// </summary>
    [System.Xml.Serialization.XmlElementAttribute("Amt", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.02")]
    public ActiveOrHistoricCurrencyAndAmount Amt { get; set; }

    [System.Xml.Serialization.XmlElementAttribute("CdtDbtInd", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.02")]
    public string CdtDbtInd { get; set; }

    [System.Xml.Serialization.XmlElementAttribute("AmtDtls", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.02")]
    public AmountAndCurrencyExchange3 AmtDtls { get; set; }

    [System.Xml.Serialization.XmlElementAttribute("BkTxCd", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.02")]
    public BankTransactionCodeStructure4 BkTxCd { get; set; }

    /// <summary>
    /// Only the debtor side of the related parties is mapped; creditor and other party elements are
    /// collected in Any.
    /// </summary>
    [System.Xml.Serialization.XmlElementAttribute("RltdPties", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.02")]
    public TransactionParty2 RltdPties { get; set; }

    [System.Xml.Serialization.XmlElementAttribute("RmtInf", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.02")]
    public RemittanceInformation5 RmtInf { get; set; }

    /// <summary>
    /// Stays null unless the transaction carries return information.
    /// </summary>
    [System.Xml.Serialization.XmlElementAttribute("RtrInf", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.02")]
    public ReturnReasonInformation10 RtrInf { get; set; }

    [System.Xml.Serialization.XmlAnyElementAttribute()]
    public System.Xml.XmlElement[] Any { get; set; }
}

/// <summary>
/// Each reference is an independent string that may be null when the bank leaves it out; none is
/// required by this class.
/// </summary>
[System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.02")]
public sealed class TransactionReferences2
{

    [System.Xml.Serialization.XmlElementAttribute("AcctSvcrRef", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.02")]
    public string AcctSvcrRef { get; set; }

    [System.Xml.Serialization.XmlElementAttribute("EndToEndId", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.02")]
    public string EndToEndId { get; set; }

    [System.Xml.Serialization.XmlElementAttribute("TxId", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.02")]
    public string TxId { get; set; }

    [System.Xml.Serialization.XmlElementAttribute("ClrSysRef", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.02")]
    public string ClrSysRef { get; set; }

    [System.Xml.Serialization.XmlAnyElementAttribute()]
    public System.Xml.XmlElement[] Any { get; set; }
}

/// <summary>
/// Wraps the transaction amount in TxAmt/Amt; further amount details such as instructed or
/// counter-value amounts land in Any.
/// </summary>
[System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.02")]
public sealed class AmountAndCurrencyExchange3
{

    [System.Xml.Serialization.XmlElementAttribute("TxAmt", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.02")]
    public AmountAndCurrencyExchangeDetails3 TxAmt { get; set; }

    [System.Xml.Serialization.XmlAnyElementAttribute()]
    public System.Xml.XmlElement[] Any { get; set; }
}

[System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.02")]
public sealed class AmountAndCurrencyExchangeDetails3
{

    [System.Xml.Serialization.XmlElementAttribute("Amt", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.02")]
    public ActiveOrHistoricCurrencyAndAmount Amt { get; set; }

    [System.Xml.Serialization.XmlAnyElementAttribute()]
    public System.Xml.XmlElement[] Any { get; set; }
}

/// <summary>
/// The amount is the element text and the currency its Ccy attribute: &lt;Amt
/// Ccy="CHF"&gt;125.50&lt;/Amt&gt; gives Value "125.50" and Ccy "CHF". Value stays a string with a
/// dot separator, so it should be parsed with the invariant culture; a culture using a decimal
/// comma would misread it.
/// </summary>
[System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.02")]
public sealed class ActiveOrHistoricCurrencyAndAmount
{

    [System.Xml.Serialization.XmlTextAttribute()]
    public string Value { get; set; }

    [System.Xml.Serialization.XmlAttributeAttribute("Ccy")]
    public string Ccy { get; set; }
}

[System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.02")]
public sealed class TransactionParty2
{

    [System.Xml.Serialization.XmlElementAttribute("Dbtr", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.02")]
    public PartyIdentification32 Dbtr { get; set; }

    [System.Xml.Serialization.XmlAnyElementAttribute()]
    public System.Xml.XmlElement[] Any { get; set; }
}

/// <summary>
/// Pty nests another PartyIdentification32, so a name can appear at Dbtr/Nm or one level deeper at
/// Dbtr/Pty/Nm, and a reader looking for it must check both places.
/// </summary>
[System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.02")]
public sealed class PartyIdentification32
{

    [System.Xml.Serialization.XmlElementAttribute("Nm", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.02")]
    public string Nm { get; set; }

    [System.Xml.Serialization.XmlElementAttribute("Pty", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.02")]
    public PartyIdentification32 Pty { get; set; }

    [System.Xml.Serialization.XmlAnyElementAttribute()]
    public System.Xml.XmlElement[] Any { get; set; }
}

/// <summary>
/// Unstructured lines (Ustrd) and structured blocks (Strd) both start as empty lists and collect
/// every repeated element; either, both or neither can be present for one transaction.
/// </summary>
[System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.02")]
public sealed class RemittanceInformation5
{

    [System.Xml.Serialization.XmlAnyElementAttribute()]
    public System.Xml.XmlElement[] Any { get; set; }

    [System.Xml.Serialization.XmlElementAttribute("Ustrd", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.02")]
    public System.Collections.Generic.List<string> Ustrd { get; set; } = new System.Collections.Generic.List<string>();

    [System.Xml.Serialization.XmlElementAttribute("Strd", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.02")]
    public System.Collections.Generic.List<StructuredRemittanceInformation7> Strd { get; set; } = new System.Collections.Generic.List<StructuredRemittanceInformation7>();
}

/// <summary>
/// Only the creditor reference is mapped from a structured block; any other structured content is
/// collected in Any.
/// </summary>
[System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.02")]
public sealed class StructuredRemittanceInformation7
{

    [System.Xml.Serialization.XmlElementAttribute("CdtrRefInf", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.02")]
    public CreditorReferenceInformation2 CdtrRefInf { get; set; }

    [System.Xml.Serialization.XmlAnyElementAttribute()]
    public System.Xml.XmlElement[] Any { get; set; }
}

[System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.02")]
public sealed class CreditorReferenceInformation2
{

    /// <summary>
    /// The reference text exactly as sent; no spaces, case or check digits are normalized or
    /// validated here.
    /// </summary>
    [System.Xml.Serialization.XmlElementAttribute("Ref", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.02")]
    public string Ref { get; set; }

    [System.Xml.Serialization.XmlAnyElementAttribute()]
    public System.Xml.XmlElement[] Any { get; set; }
}

/// <summary>
/// Only the domain form of the bank transaction code is mapped; a proprietary code lands in Any.
/// </summary>
[System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.02")]
public sealed class BankTransactionCodeStructure4
{

    [System.Xml.Serialization.XmlElementAttribute("Domn", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.02")]
    public BankTransactionCodeStructure5 Domn { get; set; }

    [System.Xml.Serialization.XmlAnyElementAttribute()]
    public System.Xml.XmlElement[] Any { get; set; }
}

/// <summary>
/// Has no Any array, so any child other than Cd and Fmly is not retained when the entry is read.
/// </summary>
[System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.02")]
public sealed class BankTransactionCodeStructure5
{

    [System.Xml.Serialization.XmlElementAttribute("Cd", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.02")]
    public string Cd { get; set; }

    [System.Xml.Serialization.XmlElementAttribute("Fmly", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.02")]
    public BankTransactionCodeStructure6 Fmly { get; set; }
}

/// <summary>
/// Family code and sub-family code are plain strings and, like the domain code, are not validated
/// against any list of codes.
/// </summary>
[System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.02")]
public sealed class BankTransactionCodeStructure6
{

    [System.Xml.Serialization.XmlElementAttribute("Cd", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.02")]
    public string Cd { get; set; }

    [System.Xml.Serialization.XmlElementAttribute("SubFmlyCd", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.02")]
    public string SubFmlyCd { get; set; }
}

/// <summary>
/// AddtlInf starts empty and collects every repeated free-text line of the return reason.
/// </summary>
[System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.02")]
public sealed class ReturnReasonInformation10
{

    [System.Xml.Serialization.XmlElementAttribute("Rsn", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.02")]
    public ReturnReason5Choice Rsn { get; set; }

    [System.Xml.Serialization.XmlAnyElementAttribute()]
    public System.Xml.XmlElement[] Any { get; set; }

    [System.Xml.Serialization.XmlElementAttribute("AddtlInf", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.02")]
    public System.Collections.Generic.List<string> AddtlInf { get; set; } = new System.Collections.Generic.List<string>();
}

/// <summary>
/// Reason given either as an ISO code in Cd or as proprietary text in Prtry; both are strings and
/// the class does not enforce that only one is set.
/// </summary>
[System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.02")]
public sealed class ReturnReason5Choice
{

    [System.Xml.Serialization.XmlElementAttribute("Cd", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.02")]
    public string Cd { get; set; }

    [System.Xml.Serialization.XmlElementAttribute("Prtry", Namespace="urn:iso:std:iso:20022:tech:xsd:camt.054.001.02")]
    public string Prtry { get; set; }
}
