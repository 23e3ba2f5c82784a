/*
 * Plain property bags for values read from FA(3) invoice XML, nested inside InvoicePdfGenerator so
 * that only its parsing and Compose methods can reach them. Text fields start as empty strings, so
 * rendering code tests absence with string.IsNullOrEmpty and never meets null. Optional numbers
 * are nullable decimals, and their HasValue decides whether a cell, column or line is drawn.
 * Amounts that are always expected are plain decimals. Collections start empty rather than null,
 * so code can count or iterate them without a null check.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace KSeFBatch.Services;

/// <summary>
/// Generates human-readable PDF from FA(3) XML.
/// Uses QuestPDF to render a clean Polish invoice layout.
/// </summary>
public partial class InvoicePdfGenerator
{
    // ---- Data model extracted from XML ----
    private class CorrectedInvoiceData
    {
        public string Date { get; set; } = "";
        public string Number { get; set; } = "";
        public string KsefNumber { get; set; } = "";
        public bool IssuedOutsideKSeF { get; set; }
    }

    private class CorrectedPartyData
    {
        public string VatPrefix { get; set; } = "";
        public string NIP { get; set; } = "";
        public string Name { get; set; } = "";
        /// <summary>
        /// Nested addresses are nullable, unlike the string fields beside them, so a party without
        /// an address element has no AddressData object at all.
        /// </summary>
        public AddressData? Address { get; set; }
    }

    private class CorrectedBuyerData
    {
        public string NIP { get; set; } = "";
        public string Name { get; set; } = "";
        public AddressData? Address { get; set; }
        public string IDNabywcy { get; set; } = "";
    }

    private class ThirdPartyData
    {
        public string IDNabywcy { get; set; } = "";
        public string NrEORI { get; set; } = "";
        public string NIP { get; set; } = "";
        public string KodUE { get; set; } = "";
        public string NrVatUE { get; set; } = "";
        public string NrID { get; set; } = "";
        /// <summary>
        /// This is a flag rather than text; in ParseSubject, the SubjectData field of the same name
        /// is true when the BrakID element holds any non-empty value.
        /// </summary>
        public bool BrakID { get; set; }
        public string IdKodKraju { get; set; } = "";
        public string IDWew { get; set; } = "";
        public string Name { get; set; } = "";
        public AddressData? Address { get; set; }
        public AddressData? CorrespondenceAddress { get; set; }
        public string Email { get; set; } = "";
        public string Phone { get; set; } = "";
        public string Role { get; set; } = "";
        public string RoleDescription { get; set; } = "";
        public string ClientNumber { get; set; } = "";
        /// <summary>
        /// Null means no share was given; it is different from a share of zero.
        /// </summary>
        public decimal? Share { get; set; }
    }

    private class AuthorizedEntityData
    {
        public string NrEORI { get; set; } = "";
        public string NIP { get; set; } = "";
        public string Name { get; set; } = "";
        public AddressData? Address { get; set; }
        public string Email { get; set; } = "";
        public string Phone { get; set; } = "";
        public string Role { get; set; } = "";
    }

    /// <summary>
    /// ComposeAdnotacje compares P_16, P_17, P_18, P_18A and P_23 with the exact text "1". Any
    /// other value, including an empty string, adds no annotation line.
    /// </summary>
    private class AdnotacjeData
    {
        public bool HasExemption { get; set; }
        public string P_16 { get; set; } = "";
        public string P_17 { get; set; } = "";
        public string P_18 { get; set; } = "";
        public string P_18A { get; set; } = "";
        public bool HasNewTransport { get; set; }
        public string P_23 { get; set; } = "";
        /// <summary>
        /// When HasMargin is true, MarginType is printed as it stands as the annotation text, with
        /// no fixed wording added.
        /// </summary>
        public bool HasMargin { get; set; }
        /// <summary>
        /// ExemptionBasis is added after " - podstawa: " only when it is non-empty and HasExemption
        /// is set.
        /// </summary>
        public string ExemptionBasis { get; set; } = "";
        public string ExemptionBasisType { get; set; } = "";
        public string P_42_5 { get; set; } = "";
        public string MarginType { get; set; } = "";
    }

    private class OrderData
    {
        public string Date { get; set; } = "";
        public string Number { get; set; } = "";
    }

    private class ContractData
    {
        public string Date { get; set; } = "";
        public string Number { get; set; } = "";
    }

    /// <summary>
    /// One row of the Pozycje table drawn by ComposeLineItems. A null Quantity or UnitPrice leaves
    /// its cell blank instead of showing 0.
    /// </summary>
    private class InvoiceLineItem
    {
        public decimal? Quantity { get; set; }
        public string Unit { get; set; } = "";
        public decimal? UnitPrice { get; set; }
        /// <summary>
        /// ComposeLineItems prints GrossAmount instead of NetAmount when the invoice as a whole is
        /// gross-priced. If VatAmount is 0 on every item, the VAT column is left out.
        /// </summary>
        public decimal NetAmount { get; set; }
        public decimal VatAmount { get; set; }
        public decimal GrossAmount { get; set; }
        /// <summary>
        /// Printed through MapVatRate, so for example "23" becomes "23%" and "zw" becomes "zw.". A
        /// non-empty rate on any item adds the rate column.
        /// </summary>
        public string VatRate { get; set; } = "";
        public string Description { get; set; } = "";
        public string UU_ID { get; set; } = "";
        /// <summary>
        /// Any non-empty value on any item adds the "Stan przed" column. "1" is shown as "Tak" and
        /// other values are shown as they stand.
        /// </summary>
        public string StanPrzed { get; set; } = "";
        public string P_6A { get; set; } = "";
        public string Indeks { get; set; } = "";
        public string GTIN { get; set; } = "";
        public string PKWiU { get; set; } = "";
        public string CN { get; set; } = "";
        public string PKOB { get; set; } = "";
        public bool IsGrossPriced { get; set; }
        /// <summary>
        /// Discount and ExchangeRate each add their own column as soon as one item has a value;
        /// items without a value get an empty cell there.
        /// </summary>
        public decimal? Discount { get; set; }
        public string P_12_XII { get; set; } = "";
        public string GTU { get; set; } = "";
        public bool P_12_Zal_15 { get; set; }
        public string Procedura { get; set; } = "";
        public decimal? ExciseDuty { get; set; }
        public decimal? ExchangeRate { get; set; }
    }

    private class PartialPayment
    {
        public decimal Amount { get; set; }
        public string Date { get; set; } = "";
        public string PaymentForm { get; set; } = "";
        public string PaymentDescription { get; set; } = "";
    }

    private class SettlementItem
    {
        public decimal Amount { get; set; }
        public string Reason { get; set; } = "";
    }

    private class BankAccountData
    {
        public string AccountNumber { get; set; } = "";
        public string SWIFT { get; set; } = "";
        public string BankName { get; set; } = "";
        public string Description { get; set; } = "";
    }

    private class PaymentTermData
    {
        public string Date { get; set; } = "";
        public string DescriptionQuantity { get; set; } = "";
        public string DescriptionUnit { get; set; } = "";
        public string DescriptionEvent { get; set; } = "";
    }

    private class SkontoData
    {
        public string Conditions { get; set; } = "";
        public string Amount { get; set; } = "";
    }

    private class PrepaymentInstallment
    {
        /// <summary>
        /// Rendered by ComposeDetails as one numbered row of the Zaliczki częściowe table, showing
        /// Date and Amount.
        /// </summary>
        public decimal Amount { get; set; }
        public string Date { get; set; } = "";
        public decimal? ExchangeRate { get; set; }
    }

    /// <summary>
    /// ComposeDetails prefers KsefNumber. Number is shown only when KsefNumber is empty, with a
    /// "(wystawiona poza KSeF)" note if IssuedOutsideKSeF is true. An entry with both empty prints
    /// nothing.
    /// </summary>
    private class AdvanceInvoiceRef
    {
        public string Number { get; set; } = "";
        public string KsefNumber { get; set; } = "";
        public bool IssuedOutsideKSeF { get; set; }
    }

    private class TransportData
    {
        public string TransportType { get; set; } = "";
        public string TransportDescription { get; set; } = "";
        public string CarrierName { get; set; } = "";
        public string OrderNumber { get; set; } = "";
        public string CargoType { get; set; } = "";
        public string PackagingUnit { get; set; } = "";
        public string StartDateTime { get; set; } = "";
        public string EndDateTime { get; set; } = "";
        public string FromAddress { get; set; } = "";
        public string ToAddress { get; set; } = "";
    }

    /// <summary>
    /// A non-null InvoiceData.AdvanceOrder adds the advance-order section to the document.
    /// </summary>
    private class AdvanceOrderData
    {
        public decimal TotalValue { get; set; }
        public List<AdvanceOrderLine> Lines { get; set; } = new List<AdvanceOrderLine>();
    }

    private class AdvanceOrderLine
    {
        public string Description { get; set; } = "";
        public string Unit { get; set; } = "";
        public decimal? Quantity { get; set; }
        public decimal? UnitPrice { get; set; }
        public decimal? NetAmount { get; set; }
        public decimal? VatAmount { get; set; }
        public string VatRate { get; set; } = "";
    }

    /// <summary>
    /// A key/value text pair. At least one entry in InvoiceData.ExtraInfos adds the
    /// extra-information section.
    /// </summary>
    private class ExtraInfo
    {
        public string Key { get; set; } = "";
        public string Value { get; set; } = "";
    }

    /// <summary>
    /// One entry in InvoiceData.Attachments; an empty list leaves out the attachments section.
    /// MetaData is a list of pairs rather than a dictionary, so it keeps the XML order and can hold
    /// the same key more than once.
    /// </summary>
    private class AttachmentBlock
    {
        public string Header { get; set; } = "";
        public List<KeyValuePair<string, string>> MetaData { get; set; } = new List<KeyValuePair<string, string>>();
        public List<string> TextParagraphs { get; set; } = new List<string>();
        public List<AttachmentTable> Tables { get; set; } = new List<AttachmentTable>();
    }

    private class AttachmentTable
    {
        public List<KeyValuePair<string, string>> MetaData { get; set; } = new List<KeyValuePair<string, string>>();
        public string Description { get; set; } = "";
        public List<string> ColumnHeaders { get; set; } = new List<string>();
        /// <summary>
        /// Each inner list is one row of cell texts. All cells are stored as strings, so any number
        /// formatting comes from the source.
        /// </summary>
        public List<List<string>> Rows { get; set; } = new List<List<string>>();
        public List<string> SummaryRow { get; set; } = new List<string>();
    }
}
