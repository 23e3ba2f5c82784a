/*
 * Holds the invoice model that XML parsing fills and PDF rendering reads, plus shared QuestPDF
 * building blocks and text helpers. InvoiceData is a plain mutable container: string members
 * default to empty strings, list members to empty lists, and optional amounts are nullable so a
 * missing value stays distinct from zero. The QR page methods each start a new page and lay out
 * fixed-width QR images beside explanatory text and verification links. The cell helpers give
 * every table cell the same border, padding and 8pt text. Val and Dec are the XML lookups used
 * throughout parsing, and the format helpers turn numbers and ISO dates into Polish-style display
 * text.
 */
using System.Globalization;
using System.Xml.Linq;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace KSeFBatch.Services;

public partial class InvoicePdfGenerator
{
    /// <summary>
    /// Filled by ParseInvoiceXmlAsync and then only read by the compose methods. Strings start as
    /// empty rather than null, so renderers can test with string.IsNullOrEmpty. Non-nullable
    /// decimals fall back to 0 when their element is missing, while nullable ones stay null to mark
    /// an amount that was never given.
    /// </summary>
    private class InvoiceData
    {
        public string KsefNumber { get; set; } = "";
        public string VerificationUrl { get; set; } = "";
        public string CertificateVerificationUrl { get; set; } = "";
        /// <summary>
        /// These defaults match the fallbacks the parser uses when RodzajFaktury or KodWaluty are
        /// absent, so an unparsed instance and a parsed one with those elements missing look the
        /// same.
        /// </summary>
        public string InvoiceType { get; set; } = "VAT";
        public bool IsPreview { get; set; } = false;

        public string InvoiceNumber { get; set; } = "";
        public string Currency { get; set; } = "PLN";
        public string IssueDate { get; set; } = "";
        public string DeliveryDate { get; set; } = "";
        public string IssuePlace { get; set; } = "";
        public string SystemInfo { get; set; } = "";
        public string ServicePeriodFrom { get; set; } = "";
        public string ServicePeriodTo { get; set; } = "";

        public string CorrectionReason { get; set; } = "";
        public string CorrectionType { get; set; } = "";
        public string CorrectionPeriod { get; set; } = "";
        public string CorrectedInvoiceNumber { get; set; } = "";

        /// <summary>
        /// Each list starts empty and is filled in document order, one entry per matching XML
        /// element. An absent section leaves its list empty, never null.
        /// </summary>
        public List<CorrectedInvoiceData> CorrectedInvoices { get; set; } = new();
        public List<CorrectedBuyerData> CorrectedBuyers { get; set; } = new();
        public bool IsGrossPriced { get; set; } = false;
        public bool IsCorrection { get; set; } = false;
        public CorrectedPartyData? CorrectedSeller { get; set; }
        public decimal? PreCorrectionAmount { get; set; }
        public decimal? PreCorrectionExchangeRate { get; set; }
        public AuthorizedEntityData? AuthorizedEntity { get; set; }

        public SubjectData Seller { get; set; } = new();
        public SubjectData Buyer { get; set; } = new();

        public List<ThirdPartyData> ThirdParties { get; set; } = new();

        public List<string> WZDocuments { get; set; } = new();
        public List<PrepaymentInstallment> PrepaymentInstallments { get; set; } = new();
        public List<AdvanceInvoiceRef> AdvanceInvoiceRefs { get; set; } = new();

        public AdnotacjeData Adnotacje { get; set; } = new();

        public List<InvoiceLineItem> LineItems { get; set; } = new();

        /// <summary>
        /// Net amounts per rate bucket default to 0 when their element is absent. The W-suffixed
        /// VAT values and VatAmountSpecial stay null instead, so a renderer can tell a missing
        /// value from a zero one.
        /// </summary>
        public decimal NetAmount23 { get; set; }
        public decimal VatAmount23 { get; set; }
        public decimal? VatAmount23W { get; set; }

        public decimal NetAmount8 { get; set; }
        public decimal VatAmount8 { get; set; }
        public decimal? VatAmount8W { get; set; }

        public decimal NetAmount5 { get; set; }
        public decimal VatAmount5 { get; set; }
        public decimal? VatAmount5W { get; set; }

        public decimal NetAmountTaxi { get; set; }
        public decimal VatAmountTaxi { get; set; }
        public decimal? VatAmountTaxiW { get; set; }

        public decimal NetAmountSpecial { get; set; }
        public decimal? VatAmountSpecial { get; set; }

        public decimal NetAmount0_1 { get; set; }
        public decimal NetAmount0_2 { get; set; }
        public decimal NetAmount0_3 { get; set; }
        public decimal NetAmountZw { get; set; }
        public decimal NetAmountOutside { get; set; }
        public decimal NetAmountEUServices { get; set; }
        public decimal NetAmountReverse { get; set; }
        public decimal NetAmountMargin { get; set; }

        public decimal GrossAmount { get; set; }
        /// <summary>
        /// Taken from the settlement section's DoZaplaty when that section exists; otherwise the
        /// parser copies GrossAmount here.
        /// </summary>
        public decimal AmountToPay { get; set; }
        public decimal? ExchangeRateZ { get; set; }

        public List<SettlementItem> Charges { get; set; } = new();
        public List<SettlementItem> Deductions { get; set; } = new();
        public decimal? ChargesTotal { get; set; }
        public decimal? DeductionsTotal { get; set; }
        public decimal? AmountToSettle { get; set; }
        public decimal? PaidAmount { get; set; }

        public SkontoData? Skonto { get; set; }
        public decimal? ContractExchangeRate { get; set; }
        public bool IntermediaryEntity { get; set; }
        public bool FP { get; set; }
        public bool TP { get; set; }
        public bool ZwrotAkcyzy { get; set; }
        public AdvanceOrderData? AdvanceOrder { get; set; }

        public string PaymentForm { get; set; } = "";
        public string PaymentDueDate { get; set; } = "";
        public string PaymentDate { get; set; } = "";
        public List<BankAccountData> BankAccounts { get; set; } = new();
        public List<BankAccountData> FactorBankAccounts { get; set; } = new();
        public List<PartialPayment> PartialPayments { get; set; } = new();
        /// <summary>
        /// These three read only the first bank account. They return empty strings when the list is
        /// empty, and any further accounts are ignored by them.
        /// </summary>
        public string BankAccountNumber => BankAccounts.FirstOrDefault()?.AccountNumber ?? "";
        public string BankName => BankAccounts.FirstOrDefault()?.BankName ?? "";
        public string BankSwift => BankAccounts.FirstOrDefault()?.SWIFT ?? "";
        public string PaymentDescription { get; set; } = "";
        public List<PaymentTermData> PaymentTerms { get; set; } = new();
        public string PaymentLink { get; set; } = "";
        public string IPKSeF { get; set; } = "";

        public List<ContractData> Contracts { get; set; } = new();
        public List<OrderData> Orders { get; set; } = new();
        public List<string> BatchNumbers { get; set; } = new();
        public string DeliveryTerms { get; set; } = "";
        public string ContractCurrency { get; set; } = "";
        public List<TransportData> Transports { get; set; } = new();

        public string RegistryFullName { get; set; } = "";
        public string RegistryKRS { get; set; } = "";
        public string RegistryREGON { get; set; } = "";
        public string RegistryBDO { get; set; } = "";
        public string FooterText { get; set; } = "";

        public List<ExtraInfo> ExtraInfos { get; set; } = new();
        public List<AttachmentBlock> Attachments { get; set; } = new();
    }

    /// <summary>
    /// Appended at the end of the document column. The page break forces the QR section onto a
    /// fresh page. The image sits in a fixed 180pt column and the text takes the remaining width.
    /// The hyperlink target and the visible text are the same VerificationUrl, so the printed link
    /// shows exactly where it leads. The "Wytworzona w" line appears only when SystemInfo is
    /// non-empty.
    /// </summary>
    private void ComposeQrPage(ColumnDescriptor column, InvoiceData data, byte[] qrCodeImage)
    {
        column.Item().PageBreak();
        column.Item().LineHorizontal(1f).LineColor(Colors.Grey.Lighten1);
        column.Item().PaddingTop(10).Text("Sprawdź, czy Twoja faktura znajduje się w KSeF!").FontSize(11).Bold();
        column.Item().PaddingTop(10).Row(row =>
        {
            row.ConstantItem(180).Image(qrCodeImage);
            row.RelativeItem().PaddingLeft(20).Column(col =>
            {
                col.Item().PaddingTop(20).Text("Nie możesz zeskanować kodu z obrazka? Kliknij w link weryfikacyjny i przejdź do weryfikacji faktury!").FontSize(9).FontColor(Colors.Red.Medium);
                col.Item().PaddingTop(10).Hyperlink(data.VerificationUrl).Text(data.VerificationUrl).FontSize(8).FontColor(Colors.Blue.Medium).Underline();
            });
        });
        column.Item().PaddingTop(10).LineHorizontal(1f).LineColor(Colors.Grey.Lighten1);
        if (!string.IsNullOrEmpty(data.SystemInfo))
        {
            column.Item().PaddingTop(8).Text(text =>
            {
                text.Span("Wytworzona w: ").Bold().FontSize(8);
                text.Span(data.SystemInfo).FontSize(8);
            });
        }
    }

    /// <summary>
    /// Offline variant with two stacked rows. qrCode1 is paired with VerificationUrl and the
    /// "OFFLINE" caption; qrCode2 is paired with CertificateVerificationUrl and the "CERTYFIKAT"
    /// caption. Callers must pass both images in that order, because swapping them swaps which
    /// image sits next to which link. The link font sizes differ per row (7pt and 6pt).
    /// </summary>
    private void ComposeOfflineQrPage(ColumnDescriptor column, InvoiceData data, byte[] qrCode1, byte[] qrCode2)
    {
        column.Item().PageBreak();
        column.Item().LineHorizontal(1f).LineColor(Colors.Grey.Lighten1);
        column.Item().PaddingTop(10).Text("Faktura wystawiona w trybie offline").FontSize(11).Bold();
        column.Item().PaddingTop(10).Row(row =>
        {
            row.ConstantItem(180).Column(col =>
            {
                col.Item().Image(qrCode1);
                col.Item().PaddingTop(4).AlignCenter().Text("OFFLINE").FontSize(10).Bold();
            });
            row.RelativeItem().PaddingLeft(20).Column(col =>
            {
                col.Item().PaddingTop(20).Text("Kod weryfikacyjny faktury").FontSize(9).Bold();
                col.Item().PaddingTop(5).Text("Zeskanuj kod QR lub kliknij link, aby zweryfikować fakturę w KSeF.").FontSize(9).FontColor(Colors.Red.Medium);
                col.Item().PaddingTop(10).Hyperlink(data.VerificationUrl).Text(data.VerificationUrl).FontSize(7).FontColor(Colors.Blue.Medium).Underline();
            });
        });
        column.Item().PaddingTop(15).LineHorizontal(1f).LineColor(Colors.Grey.Lighten2);
        column.Item().PaddingTop(10).Row(row =>
        {
            row.ConstantItem(180).Column(col =>
            {
                col.Item().Image(qrCode2);
                col.Item().PaddingTop(4).AlignCenter().Text("CERTYFIKAT").FontSize(10).Bold();
            });
            row.RelativeItem().PaddingLeft(20).Column(col =>
            {
                col.Item().PaddingTop(20).Text("Kod weryfikacyjny wystawcy").FontSize(9).Bold();
                col.Item().PaddingTop(5).Text("Zeskanuj kod QR lub kliknij link, aby zweryfikować tożsamość wystawcy faktury.").FontSize(9).FontColor(Colors.Red.Medium);
                col.Item().PaddingTop(10).Hyperlink(data.CertificateVerificationUrl).Text(data.CertificateVerificationUrl).FontSize(6).FontColor(Colors.Blue.Medium).Underline();
            });
        });
        column.Item().PaddingTop(10).LineHorizontal(1f).LineColor(Colors.Grey.Lighten1);
        if (!string.IsNullOrEmpty(data.SystemInfo))
        {
            column.Item().PaddingTop(8).Text(text =>
            {
                text.Span("Wytworzona w: ").Bold().FontSize(8);
                text.Span(data.SystemInfo).FontSize(8);
            });
        }
    }

    /// <summary>
    /// One party's identification, address and contact details. Address is initialised with null!,
    /// which only silences the nullable warning: a SubjectData created with new() has a null
    /// Address until one is assigned. Country defaults to "PL" here and separately on AddressData.
    /// </summary>
    private class SubjectData
    {
        public string NIP { get; set; } = "";
        public bool BrakID { get; set; }
        public string KodUE { get; set; } = "";
        public string NrVatUE { get; set; } = "";
        public string NrID { get; set; } = "";
        public string IdKodKraju { get; set; } = "";
        public string IDWew { get; set; } = "";
        public string Name { get; set; } = "";
        public string VatPrefix { get; set; } = "";
        public AddressData Address { get; set; } = null!;
        public AddressData? CorrespondenceAddress { get; set; }
        public string Country { get; set; } = "PL";
        public string NrEORI { get; set; } = "";
        public string PrefiksPodatnika { get; set; } = "";
        public string StatusInfoPodatnika { get; set; } = "";
        public string IDNabywcy { get; set; } = "";
        public string Email { get; set; } = "";
        public string Phone { get; set; } = "";
        public string ClientNumber { get; set; } = "";
    }

    private class AddressData
    {
        public string Country { get; set; } = "PL";
        public string Line1 { get; set; } = "";
        public string Line2 { get; set; } = "";
        /// <summary>
        /// True when both lines are null or empty. Country is not checked, so an address holding
        /// only a country code still counts as empty.
        /// </summary>
        public bool IsEmpty => string.IsNullOrEmpty(Line1) && string.IsNullOrEmpty(Line2);
    }

    /// <summary>
    /// Header cell with a white background and bold 8pt text. Each call adds exactly one cell to
    /// the header.
    /// </summary>
    private void HCell(TableCellDescriptor header, string text)
    {
        header.Cell()
            .Border(1)
            .BorderColor(Colors.Grey.Lighten1)
            .Background(Colors.White)
            .Padding(4)
            .Text(text)
            .Bold()
            .FontSize(8);
    }

    /// <summary>
    /// Plain bordered 8pt body cell with the default left alignment. Each call consumes one column
    /// slot of the current row.
    /// </summary>
    private void DataCell(TableDescriptor table, string text, bool center = true)
    {
        table.Cell()
            .Border(1)
            .BorderColor(Colors.Grey.Lighten1)
            .Padding(4)
            .Text(text)
            .FontSize(center ? 8 : 8);
    }

    /// <summary>
    /// Same frame as DataCell but right-aligned, which suits amounts so their digits line up in a
    /// column.
    /// </summary>
    private void DataCellRight(TableDescriptor table, string text)
    {
        table.Cell()
            .Border(1)
            .BorderColor(Colors.Grey.Lighten1)
            .Padding(4)
            .AlignRight()
            .Text(text)
            .FontSize(8);
    }

    /// <summary>
    /// Adds two cells per call, a bold label and then its value. The table therefore needs an even
    /// column count, typically two, or the label/value pairs drift across rows.
    /// </summary>
    private void BankDetailRow(TableDescriptor table, string label, string value)
    {
        table.Cell().Border(1).BorderColor(Colors.Grey.Lighten1).Padding(4).Text(label).FontSize(8).Bold();
        table.Cell().Border(1).BorderColor(Colors.Grey.Lighten1).Padding(4).Text(value).FontSize(8);
    }

    /// <summary>
    /// Walks the path one child name at a time, each in namespace ns, taking the first matching
    /// child at every step. It returns null as soon as the parent or any step is missing. An empty
    /// path returns the parent's own Value. Value concatenates all descendant text. Example:
    /// Val(fa, ns, "OkresFa", "P_6_Od") reads the text of the first Fa/OkresFa/P_6_Od.
    /// </summary>
    private string? Val(XElement? parent, XNamespace ns, params string[] path)
    {
        XElement? e = parent;
        foreach (var p in path)
        {
            e = e?.Element(ns + p);
            if (e == null) return null;
        }
        return e?.Value;
    }

    /// <summary>
    /// Parses with the invariant culture, so a dot is the decimal separator whatever the machine's
    /// locale. A missing element or unparsable text gives null. Callers add ?? 0m where a number is
    /// required and keep the null where absence matters.
    /// </summary>
    private decimal? Dec(XElement? parent, XNamespace ns, params string[] path)
    {
        var v = Val(parent, ns, path);
        return decimal.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : null;
    }

    /// <summary>
    /// Uses the pl-PL "N2" pattern: two decimals, a comma as the decimal mark and grouped
    /// thousands. For example, 1234.5 renders as 1 234,50 with the culture's group separator. A new
    /// CultureInfo is built on every call.
    /// </summary>
    private string FormatDecimal(decimal value)
    {
        return value.ToString("N2", new CultureInfo("pl-PL"));
    }

    private string FormatQuantity(decimal value)
    {
        // Whole values go through an int cast and print without grouping, so 1500 gives "1500".
        // This requires the value to fit in int; the decimal-to-int cast throws OverflowException
        // beyond that range. Fractional values use pl-PL grouping with up to six decimals and no
        // trailing zeros, so 1234.5 gives "1 234,5".
        return value == Math.Floor(value)
            ? ((int)value).ToString()
            : value.ToString("#,##0.######", new CultureInfo("pl-PL"));
    }

    /// <summary>
    /// Parses with the current culture's rules and prints day.month.year; the dots are literal
    /// characters and any time part is dropped. Input that fails to parse, including an empty
    /// string, is returned unchanged, so an empty date stays empty.
    /// </summary>
    private string FormatDate(string isoDate)
    {
        if (DateTime.TryParse(isoDate, out DateTime dt))
            return dt.ToString("dd.MM.yyyy");
        return isoDate;
    }
}
