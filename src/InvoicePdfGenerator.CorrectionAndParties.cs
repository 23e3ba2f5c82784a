/*
 * Renders the corrective-invoice section and the parties section of an invoice PDF into a QuestPDF
 * column supplied by the caller. Both methods append items in statement order, so the printed
 * order is the order of the code. They read one InvoiceData and keep no state of their own, and
 * they rely on the class's mapping and formatting helpers for codes, countries, dates and amounts.
 * Nearly every field is optional: a line is written only when its value is present, so sparse data
 * yields little more than headings and separators.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace KSeFBatch.Services;

public partial class InvoicePdfGenerator
{
    /// <summary>
    /// Starts with a rule and a heading, then adds one line per filled-in field. CorrectedInvoices
    /// and CorrectedBuyers are read through Count without a null check, so both must be non-null
    /// collections, even if they are empty.
    /// </summary>
    private void ComposeCorrectionData(ColumnDescriptor column, InvoiceData data)
    {
        column.Item().PaddingVertical(5).LineHorizontal(1).LineColor(Colors.Grey.Lighten1);
        column.Item().Text("Dane faktury korygowanej").Bold().FontSize(12);
        // An item with padding and no content adds only a fixed 3-point vertical gap under the
        // heading.
        column.Item().PaddingTop(3);

        if (!string.IsNullOrEmpty(data.CorrectionReason))
        {
            // Both spans are built inside one Text call, so the label and the reason form a single
            // paragraph and wrap together.
            column.Item().Text(text =>
            {
                text.Span("Przyczyna korekty: ").FontSize(9);
                text.Span(data.CorrectionReason).FontSize(9);
            });
        }

        // The raw correction type code is passed through MapCorrectionType rather than printed as
        // it stands.
        if (!string.IsNullOrEmpty(data.CorrectionType))
            column.Item().Text($"Typ korekty: {MapCorrectionType(data.CorrectionType)}").FontSize(9);

        if (!string.IsNullOrEmpty(data.CorrectionPeriod))
            column.Item().Text($"Okres faktury korygowanej: {data.CorrectionPeriod}").FontSize(9);

        if (!string.IsNullOrEmpty(data.CorrectedInvoiceNumber))
            column.Item().Text($"Poprawny numer faktury korygowanej: {data.CorrectedInvoiceNumber}").FontSize(9);

        // The extra gap is added only when at least one corrected invoice exists, so an empty list
        // leaves no blank space.
        if (data.CorrectedInvoices.Count > 0)
        {
            column.Item().PaddingTop(5);
            // The counter is incremented before it is printed, so the labels are 1-based: with two
            // invoices they read "Faktura korygowana 1" and "Faktura korygowana 2".
            int korIdx = 0;
            foreach (var kor in data.CorrectedInvoices)
            {
                korIdx++;
                column.Item().PaddingTop(3).Text($"Faktura korygowana {korIdx}").Bold().FontSize(9);
                column.Item().Text($"  Data wystawienia: {FormatDate(kor.Date)}").FontSize(8);
                column.Item().Text($"  Numer: {kor.Number}").FontSize(8);
                // A KSeF number takes precedence over the outside-KSeF note, which appears only
                // when no number is set. If there is no number and the flag is false, neither line
                // is written.
                if (!string.IsNullOrEmpty(kor.KsefNumber))
                    column.Item().Text($"  Numer KSeF: {kor.KsefNumber}").FontSize(8);
                else if (kor.IssuedOutsideKSeF)
                    column.Item().Text("  Faktura wystawiona poza KSeF").FontSize(8).Italic();
            }
        }

        if (data.CorrectedSeller != null)
        {
            column.Item().PaddingTop(5).Text("Dane sprzedawcy na fakturze korygowanej:").Bold().FontSize(9);
            column.Item().Text($"  NIP: {data.CorrectedSeller.NIP}").FontSize(8);
            column.Item().Text($"  Nazwa: {data.CorrectedSeller.Name}").FontSize(8);
            if (data.CorrectedSeller.Address != null && !data.CorrectedSeller.Address.IsEmpty)
                column.Item().Text($"  Adres: {data.CorrectedSeller.Address.Line1} {data.CorrectedSeller.Address.Line2}".Trim()).FontSize(8);
        }

        // The heading is repeated for every corrected buyer and carries no index, unlike the
        // numbered corrected invoices above.
        if (data.CorrectedBuyers.Count > 0)
        {
            foreach (var kb in data.CorrectedBuyers)
            {
                column.Item().PaddingTop(3).Text("Dane nabywcy na fakturze korygowanej:").Bold().FontSize(9);
                column.Item().Text($"  NIP: {kb.NIP}").FontSize(8);
                column.Item().Text($"  Nazwa: {kb.Name}").FontSize(8);
                if (kb.Address != null && !kb.Address.IsEmpty)
                    column.Item().Text($"  Adres: {kb.Address.Line1} {kb.Address.Line2}".Trim()).FontSize(8);
            }
        }

        // The amount goes through FormatDecimal and is followed by the invoice's own Currency. The
        // exchange rate on the next line uses the value's default string conversion instead.
        if (data.PreCorrectionAmount.HasValue)
            column.Item().PaddingTop(3).Text($"Kwota przed korektą: {FormatDecimal(data.PreCorrectionAmount.Value)} {data.Currency}").FontSize(9);

        if (data.PreCorrectionExchangeRate.HasValue)
            column.Item().Text($"Kurs waluty przed korektą: {data.PreCorrectionExchangeRate.Value}").FontSize(9);
    }

    /// <summary>
    /// Draws a rule, then a row with the seller on the left and the buyer on the right. Third
    /// parties and the authorized entity follow at full width below that row. Seller and Buyer are
    /// dereferenced directly, so both must be non-null.
    /// </summary>
    private void ComposeParties(ColumnDescriptor column, InvoiceData data)
    {
        column.Item().PaddingVertical(5).LineHorizontal(1).LineColor(Colors.Grey.Lighten1);
        // Each RelativeItem has the same default weight, so the two party columns split the row
        // width equally.
        column.Item().PaddingTop(5).Row(row =>
        {
            // Sprzedawca
            row.RelativeItem().Column(col =>
            {
                col.Item().Text("Sprzedawca").Bold().FontSize(12);
                col.Item().PaddingTop(5);
                if (!string.IsNullOrEmpty(data.Seller.PrefiksPodatnika))
                    col.Item().Text($"Prefiks podatnika: {data.Seller.PrefiksPodatnika}").FontSize(9);
                col.Item().Text($"NIP: {data.Seller.NIP}").FontSize(9);
                col.Item().Text($"Nazwa: {data.Seller.Name}").FontSize(9);
                if (!string.IsNullOrEmpty(data.Seller.NrEORI))
                    col.Item().Text($"EORI: {data.Seller.NrEORI}").FontSize(9);
                if (!string.IsNullOrEmpty(data.Seller.StatusInfoPodatnika))
                    col.Item().Text($"Status: {MapStatusInfoPodatnika(data.Seller.StatusInfoPodatnika)}").FontSize(9);

                // An address block appears only when the address is non-null and not IsEmpty.
                // Line1 is always printed, Line2 only when it is non-empty, and the country code
                // goes through MapCountry.
                if (data.Seller.Address != null && !data.Seller.Address.IsEmpty)
                {
                    col.Item().PaddingTop(5).Text("Adres").FontSize(9).Underline();
                    col.Item().Text(data.Seller.Address.Line1).FontSize(9);
                    if (!string.IsNullOrEmpty(data.Seller.Address.Line2))
                        col.Item().Text(data.Seller.Address.Line2).FontSize(9);
                    col.Item().Text(MapCountry(data.Seller.Address.Country)).FontSize(9);
                }
                if (data.Seller.CorrespondenceAddress != null && !data.Seller.CorrespondenceAddress.IsEmpty)
                {
                    col.Item().PaddingTop(5).Text("Adres do korespondencji").FontSize(9).Underline();
                    col.Item().Text(data.Seller.CorrespondenceAddress.Line1).FontSize(9);
                    if (!string.IsNullOrEmpty(data.Seller.CorrespondenceAddress.Line2))
                        col.Item().Text(data.Seller.CorrespondenceAddress.Line2).FontSize(9);
                    col.Item().Text(MapCountry(data.Seller.CorrespondenceAddress.Country)).FontSize(9);
                }
                // The contact heading is written only when at least one of email and phone exists,
                // so there is never an empty "Dane kontaktowe" block.
                if (!string.IsNullOrEmpty(data.Seller.Email) || !string.IsNullOrEmpty(data.Seller.Phone))
                {
                    col.Item().PaddingTop(5).Text("Dane kontaktowe").FontSize(9).Underline();
                    if (!string.IsNullOrEmpty(data.Seller.Email))
                        col.Item().Text(data.Seller.Email).FontSize(9);
                    if (!string.IsNullOrEmpty(data.Seller.Phone))
                        col.Item().Text(data.Seller.Phone).FontSize(9);
                }
            });

            // Nabywca
            row.RelativeItem().Column(col =>
            {
                col.Item().Text("Nabywca").Bold().FontSize(12);
                col.Item().PaddingTop(5);
                // Only the first identifier that matches is shown, in this order: VAT-UE, other
                // tax ID, internal ID, the no-ID flag, and finally NIP. For example, a buyer with
                // both NrVatUE and NIP shows only the VAT-UE line. NIP is the fallback and is
                // printed even when it is empty.
                if (!string.IsNullOrEmpty(data.Buyer.NrVatUE))
                    col.Item().Text($"Numer VAT-UE: {data.Buyer.KodUE} {data.Buyer.NrVatUE}").FontSize(9);
                else if (!string.IsNullOrEmpty(data.Buyer.NrID))
                    col.Item().Text($"Identyfikator podatkowy inny: {data.Buyer.IdKodKraju} {data.Buyer.NrID}").FontSize(9);
                else if (!string.IsNullOrEmpty(data.Buyer.IDWew))
                    col.Item().Text($"ID wewnętrzny: {data.Buyer.IDWew}").FontSize(9);
                else if (data.Buyer.BrakID)
                    col.Item().Text("Brak identyfikatora").FontSize(9);
                else
                    col.Item().Text($"NIP: {data.Buyer.NIP}").FontSize(9);
                col.Item().Text($"Nazwa: {data.Buyer.Name}").FontSize(9);
                if (!string.IsNullOrEmpty(data.Buyer.NrEORI))
                    col.Item().Text($"EORI: {data.Buyer.NrEORI}").FontSize(9);
                if (!string.IsNullOrEmpty(data.Buyer.IDNabywcy))
                    col.Item().Text($"ID nabywcy: {data.Buyer.IDNabywcy}").FontSize(9);

                if (data.Buyer.Address != null && !data.Buyer.Address.IsEmpty)
                {
                    col.Item().PaddingTop(5).Text("Adres").FontSize(9).Underline();
                    col.Item().Text(data.Buyer.Address.Line1).FontSize(9);
                    if (!string.IsNullOrEmpty(data.Buyer.Address.Line2))
                        col.Item().Text(data.Buyer.Address.Line2).FontSize(9);
                    col.Item().Text(MapCountry(data.Buyer.Address.Country)).FontSize(9);
                }
                if (data.Buyer.CorrespondenceAddress != null && !data.Buyer.CorrespondenceAddress.IsEmpty)
                {
                    col.Item().PaddingTop(5).Text("Adres do korespondencji").FontSize(9).Underline();
                    col.Item().Text(data.Buyer.CorrespondenceAddress.Line1).FontSize(9);
                    if (!string.IsNullOrEmpty(data.Buyer.CorrespondenceAddress.Line2))
                        col.Item().Text(data.Buyer.CorrespondenceAddress.Line2).FontSize(9);
                    col.Item().Text(MapCountry(data.Buyer.CorrespondenceAddress.Country)).FontSize(9);
                }
                // For the buyer, a client number alone is enough to open the contact block, and it
                // is listed after email and phone.
                if (!string.IsNullOrEmpty(data.Buyer.Email) || !string.IsNullOrEmpty(data.Buyer.Phone) || !string.IsNullOrEmpty(data.Buyer.ClientNumber))
                {
                    col.Item().PaddingTop(5).Text("Dane kontaktowe").FontSize(9).Underline();
                    if (!string.IsNullOrEmpty(data.Buyer.Email))
                        col.Item().Text(data.Buyer.Email).FontSize(9);
                    if (!string.IsNullOrEmpty(data.Buyer.Phone))
                        col.Item().Text(data.Buyer.Phone).FontSize(9);
                    if (!string.IsNullOrEmpty(data.Buyer.ClientNumber))
                        col.Item().Text($"Numer klienta: {data.Buyer.ClientNumber}").FontSize(9);
                }
            });
        });

        // Each third party gets a bold name line followed by its optional details, and the gap
        // above the first one appears only when the list is non-empty.
        if (data.ThirdParties.Count > 0)
        {
            column.Item().PaddingTop(5);
            foreach (var tp in data.ThirdParties)
            {
                column.Item().PaddingTop(5).Text($"Podmiot trzeci: {tp.Name}").Bold().FontSize(10);
                // Here NIP is checked first, whereas for the buyer it is the last fallback. If no
                // identifier is set and BrakID is false, no identifier line is written at all.
                if (!string.IsNullOrEmpty(tp.NIP))
                    column.Item().Text($"NIP: {tp.NIP}").FontSize(9);
                else if (!string.IsNullOrEmpty(tp.NrVatUE))
                    column.Item().Text($"Numer VAT-UE: {tp.KodUE} {tp.NrVatUE}").FontSize(9);
                else if (!string.IsNullOrEmpty(tp.NrID))
                    column.Item().Text($"Identyfikator podatkowy inny: {tp.IdKodKraju} {tp.NrID}").FontSize(9);
                else if (!string.IsNullOrEmpty(tp.IDWew))
                    column.Item().Text($"ID wewnętrzny: {tp.IDWew}").FontSize(9);
                else if (tp.BrakID)
                    column.Item().Text("Brak identyfikatora").FontSize(9);
                if (!string.IsNullOrEmpty(tp.NrEORI))
                    column.Item().Text($"EORI: {tp.NrEORI}").FontSize(9);
                // A role code is mapped unless it is empty or "Inny", in which case the free-text
                // RoleDescription is used. For example, Role "Inny" with description "Agent"
                // prints "Rola: Agent".
                var roleDesc = !string.IsNullOrEmpty(tp.Role) && tp.Role != "Inny"
                    ? MapRolaPodmiotu3(tp.Role)
                    : tp.RoleDescription;
                if (!string.IsNullOrEmpty(roleDesc))
                    column.Item().Text($"Rola: {roleDesc}").FontSize(9);
                // The share is printed as it is stored, followed by a percent sign, with no
                // scaling or rounding.
                if (tp.Share.HasValue)
                    column.Item().Text($"Udział: {tp.Share.Value}%").FontSize(9);
                if (tp.Address != null && !tp.Address.IsEmpty)
                    column.Item().Text($"Adres: {tp.Address.Line1} {tp.Address.Line2}".Trim()).FontSize(9);
                if (!string.IsNullOrEmpty(tp.ClientNumber))
                    column.Item().Text($"Nr klienta: {tp.ClientNumber}").FontSize(9);
            }
        }

        // Podmiot upoważniony
        if (data.AuthorizedEntity != null)
        {
            // The authorized entity's Role is printed verbatim, without the mapping used for
            // third-party roles.
            column.Item().PaddingTop(5).Text($"Podmiot upoważniony: {data.AuthorizedEntity.Name}").Bold().FontSize(10);
            if (!string.IsNullOrEmpty(data.AuthorizedEntity.NIP))
                column.Item().Text($"NIP: {data.AuthorizedEntity.NIP}").FontSize(9);
            if (!string.IsNullOrEmpty(data.AuthorizedEntity.Role))
                column.Item().Text($"Rola: {data.AuthorizedEntity.Role}").FontSize(9);
            if (data.AuthorizedEntity.Address != null && !data.AuthorizedEntity.Address.IsEmpty)
                column.Item().Text($"Adres: {data.AuthorizedEntity.Address.Line1} {data.AuthorizedEntity.Address.Line2}".Trim()).FontSize(9);
        }
    }
}
