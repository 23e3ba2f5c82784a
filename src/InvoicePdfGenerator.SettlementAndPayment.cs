/*
 * Renders three sections of the invoice PDF into a QuestPDF column: a numbered table of extra
 * key/value information, a settlement block with charges, deductions and the final amount, and a
 * payment block with status, partial payments, form, terms, bank and factor accounts, skonto, link
 * and KSeF payment identifier. Each method appends items to the column it is given, so the output
 * appears wherever the caller invokes it. Settlement and payment return early, adding nothing,
 * when none of their inputs are set, while the extra-info section has no such check. Table cells
 * go through the shared helpers HCell, DataCell, DataCellRight and BankDetailRow, and amounts and
 * dates through FormatDecimal and FormatDate.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace KSeFBatch.Services;

/// <summary>
/// Composition methods for extra-info, settlement, and payment sections of the invoice PDF.
/// </summary>
public partial class InvoicePdfGenerator
{
    /// <summary>
    /// Has no early return, so an empty ExtraInfos still renders both headings and the table header
    /// row with no data rows; rows follow the enumeration order of ExtraInfos.
    /// </summary>
    private void ComposeExtraInfo(ColumnDescriptor column, InvoiceData data)
    {
        // Section title
        column.Item().PaddingTop(10).Text("Dodatkowe informacje").FontSize(12).Bold();
        column.Item().PaddingTop(3).Text("Dodatkowy opis").FontSize(9).Bold();
        // An empty padded item works as a 5-point spacer before the table.
        column.Item().PaddingTop(5);

        column.Item().Table(table =>
        {
            table.ColumnsDefinition(columns =>
            {
                // The Lp. column is fixed at 25 points and the remaining width is split 1:2, e.g.
                // 300 points left gives 100 for the type and 200 for the content.
                columns.ConstantColumn(25);
                columns.RelativeColumn(1f);
                columns.RelativeColumn(2f);
            });

            table.Header(header =>
            {
                HCell(header, "Lp.");
                HCell(header, "Rodzaj informacji");
                HCell(header, "Treść informacji");
            });

            // A 1-based running counter fills the Lp. column, independent of any index in the
            // data.
            int idx = 1;
            foreach (var info in data.ExtraInfos)
            {
                DataCell(table, idx.ToString(), center: true);
                DataCell(table, info.Key);
                DataCell(table, info.Value);
                idx++;
            }
        });
    }

    private void ComposeSettlement(ColumnDescriptor column, InvoiceData data)
    {
        // The section is skipped only when there are no charges, no deductions, no explicit
        // AmountToSettle, and AmountToPay is non-positive or equal to GrossAmount. For example,
        // gross 1230 and AmountToPay 1230 with no charges omits it, while AmountToPay 1000 renders
        // "Do zapłaty". Each way past this check shows at least one block below, so the heading
        // never appears on its own.
        if (data.Charges.Count == 0 && data.Deductions.Count == 0 &&
            data.AmountToSettle == null &&
            (data.AmountToPay <= 0 || data.AmountToPay == data.GrossAmount))
            return;

        // ROZLICZENIE
        column.Item().PaddingTop(10).Text("Rozliczenie").FontSize(12).Bold();

        // Obciążenia
        if (data.Charges.Count > 0)
        {
            column.Item().PaddingTop(5).Text("Obciążenia").FontSize(9).Bold();
            column.Item().PaddingTop(3).Table(table =>
            {
                table.ColumnsDefinition(columns =>
                {
                    columns.ConstantColumn(25);
                    // Amounts get a fixed 100-point column and the reason takes the rest.
                    columns.ConstantColumn(100);
                    columns.RelativeColumn(1f);
                });

                table.Header(header =>
                {
                    HCell(header, "Lp.");
                    HCell(header, "Kwota");
                    HCell(header, "Powód");
                });

                int idx = 1;
                foreach (var item in data.Charges)
                {
                    DataCell(table, idx.ToString(), center: true);
                    DataCellRight(table, FormatDecimal(item.Amount));
                    DataCell(table, item.Reason);
                    idx++;
                }
            });

            // The total is printed only when supplied; the code does not add up the rows, so the
            // value shown is the one given.
            if (data.ChargesTotal != null)
            {
                column.Item().AlignRight().Text($"Suma obciążeń: {FormatDecimal(data.ChargesTotal.Value)} {data.Currency}").FontSize(9);
            }
        }

        // Odliczenia
        if (data.Deductions.Count > 0)
        {
            column.Item().PaddingTop(5).Text("Odliczenia").FontSize(9).Bold();
            // Deductions use the same three-column layout as charges.
            column.Item().PaddingTop(3).Table(table =>
            {
                table.ColumnsDefinition(columns =>
                {
                    columns.ConstantColumn(25);
                    columns.ConstantColumn(100);
                    columns.RelativeColumn(1f);
                });

                table.Header(header =>
                {
                    HCell(header, "Lp.");
                    HCell(header, "Kwota");
                    HCell(header, "Powód");
                });

                int idx = 1;
                foreach (var item in data.Deductions)
                {
                    DataCell(table, idx.ToString(), center: true);
                    DataCellRight(table, FormatDecimal(item.Amount));
                    DataCell(table, item.Reason);
                    idx++;
                }
            });

            if (data.DeductionsTotal != null)
            {
                column.Item().AlignRight().Text($"Suma odliczeń: {FormatDecimal(data.DeductionsTotal.Value)} {data.Currency}").FontSize(9);
            }
        }

        // Do zapłaty/zwrotu
        if (data.AmountToSettle != null)
        {
            // An explicit AmountToSettle takes precedence, so at most one closing amount line is
            // printed.
            column.Item().PaddingTop(5).AlignRight().Text($"Do rozliczenia/zwrotu: {FormatDecimal(data.AmountToSettle.Value)} {data.Currency}").FontSize(11).Bold();
        }
        else if (data.AmountToPay > 0 && data.AmountToPay != data.GrossAmount)
        {
            column.Item().PaddingTop(5).AlignRight().Text($"Do zapłaty: {FormatDecimal(data.AmountToPay)} {data.Currency}").FontSize(11).Bold();
        }
    }

    private void ComposePayment(ColumnDescriptor column, InvoiceData data)
    {
        // The section is omitted only when all eleven inputs are empty. PaymentDueDate alone keeps
        // the section but is not printed in this method, so the output is then just the heading
        // and the "Brak zapłaty" line.
        if (string.IsNullOrEmpty(data.PaymentForm) && string.IsNullOrEmpty(data.PaymentDueDate) &&
            data.BankAccounts.Count == 0 && data.PaidAmount == null &&
            data.PartialPayments.Count == 0 && string.IsNullOrEmpty(data.PaymentDescription) &&
            data.PaymentTerms.Count == 0 && data.Skonto == null && data.FactorBankAccounts.Count == 0 &&
            string.IsNullOrEmpty(data.PaymentLink) && string.IsNullOrEmpty(data.IPKSeF))
            return;

        // PŁATNOŚĆ
        column.Item().PaddingTop(10).Text("Płatność").FontSize(12).Bold();

        // Empty padded item used as a 5-point spacer.
        column.Item().PaddingTop(5);

        // Payment status
        if (data.PaidAmount != null)
        {
            // The mere presence of PaidAmount marks the invoice as paid; its value is not printed.
            column.Item().Text("Informacja o płatności: Zapłacono").FontSize(9);
            if (!string.IsNullOrEmpty(data.PaymentDate))
                column.Item().Text($"Data zapłaty: {FormatDate(data.PaymentDate)}").FontSize(9);
        }
        else if (data.PartialPayments.Count == 0)
        {
            // "Brak zapłaty" appears only when there is neither a paid amount nor any partial
            // payment.
            column.Item().Text("Informacja o płatności: Brak zapłaty").FontSize(9);
        }

        // This check is independent of PaidAmount, so when both are set the "Zapłacono" and
        // "Zapłacono częściowo" lines both appear.
        if (data.PartialPayments.Count > 0)
        {
            column.Item().Text("Informacja o płatności: Zapłacono częściowo").FontSize(9);
            column.Item().PaddingTop(3).Table(table =>
            {
                table.ColumnsDefinition(columns =>
                {
                    columns.ConstantColumn(25);
                    columns.ConstantColumn(100);
                    columns.ConstantColumn(100);
                    columns.RelativeColumn(1f);
                });

                table.Header(header =>
                {
                    HCell(header, "Lp.");
                    HCell(header, "Kwota");
                    HCell(header, "Data");
                    HCell(header, "Forma/Opis");
                });

                int idx = 1;
                foreach (var pp in data.PartialPayments)
                {
                    DataCell(table, idx.ToString(), center: true);
                    DataCellRight(table, FormatDecimal(pp.Amount));
                    DataCell(table, FormatDate(pp.Date), center: true);
                    // Shows the partial payment's form when it has one, otherwise falls back to
                    // its description.
                    DataCell(table, !string.IsNullOrEmpty(pp.PaymentForm) ? pp.PaymentForm : pp.PaymentDescription);
                    idx++;
                }
            });
        }

        // Payment form
        if (!string.IsNullOrEmpty(data.PaymentForm))
        {
            column.Item().Text($"Forma płatności: {data.PaymentForm}").FontSize(9);
        }

        // Payment description
        if (!string.IsNullOrEmpty(data.PaymentDescription))
        {
            column.Item().Text($"Opis płatności: {data.PaymentDescription}").FontSize(9);
        }

        // Payment terms
        if (data.PaymentTerms.Count > 0)
        {
            // The term table has a fixed 150-point date column and a flexible description column.
            column.Item().PaddingTop(5).Table(table =>
            {
                table.ColumnsDefinition(columns =>
                {
                    columns.ConstantColumn(150);
                    columns.RelativeColumn();
                });

                // These labels are ordinary first-row cells rather than a table.Header section as
                // used by the other tables.
                table.Cell().Border(1).BorderColor(Colors.Grey.Lighten1).Padding(4).Text("Termin płatności").FontSize(9).Bold();
                table.Cell().Border(1).BorderColor(Colors.Grey.Lighten1).Padding(4).Text("Opis terminu").FontSize(9).Bold();

                foreach (var pt in data.PaymentTerms)
                {
                    // A term without a date shows "-".
                    table.Cell().Border(1).BorderColor(Colors.Grey.Lighten1).Padding(4).Text(!string.IsNullOrEmpty(pt.Date) ? FormatDate(pt.Date) : "-").FontSize(9);
                    // The description is built only when a quantity is present, e.g. quantity
                    // "14", unit "dni", event "doręczenia" gives "14 dni od doręczenia"; otherwise
                    // the cell is empty.
                    string desc = "";
                    if (!string.IsNullOrEmpty(pt.DescriptionQuantity))
                        desc = $"{pt.DescriptionQuantity} {pt.DescriptionUnit} od {pt.DescriptionEvent}";
                    table.Cell().Border(1).BorderColor(Colors.Grey.Lighten1).Padding(4).Text(desc).FontSize(8);
                }
            });
        }

        // Bank accounts
        if (data.BankAccounts.Count > 0)
        {
            column.Item().PaddingTop(10).Text("Numer rachunku bankowego").FontSize(12).Bold();
            column.Item().PaddingTop(5);

            foreach (var ba in data.BankAccounts)
            {
                // Each account gets its own two-column table, followed by a 3-point spacer.
                column.Item().Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.ConstantColumn(120);
                        columns.RelativeColumn(1f);
                    });

                    // The account number row is always added, even if empty, while SWIFT, bank
                    // name and description rows appear only when non-empty.
                    BankDetailRow(table, "Pełny numer rachunku", ba.AccountNumber);
                    if (!string.IsNullOrEmpty(ba.SWIFT))
                        BankDetailRow(table, "Kod SWIFT", ba.SWIFT);
                    if (!string.IsNullOrEmpty(ba.BankName))
                        BankDetailRow(table, "Nazwa banku", ba.BankName);
                    if (!string.IsNullOrEmpty(ba.Description))
                        BankDetailRow(table, "Opis", ba.Description);
                });
                column.Item().PaddingTop(3);
            }
        }

        // Factor bank accounts
        if (data.FactorBankAccounts.Count > 0)
        {
            // Factor accounts get a smaller 10-point heading than the 12-point bank account
            // heading.
            column.Item().PaddingTop(5).Text("Rachunek faktora").FontSize(10).Bold();
            foreach (var fa in data.FactorBankAccounts)
            {
                column.Item().PaddingTop(3).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.ConstantColumn(120);
                        columns.RelativeColumn(1f);
                    });

                    // Unlike regular accounts, factor accounts have no description row, and
                    // spacing comes from the padding on each table instead of a separate spacer.
                    BankDetailRow(table, "Numer rachunku", fa.AccountNumber);
                    if (!string.IsNullOrEmpty(fa.SWIFT))
                        BankDetailRow(table, "Kod SWIFT", fa.SWIFT);
                    if (!string.IsNullOrEmpty(fa.BankName))
                        BankDetailRow(table, "Nazwa banku", fa.BankName);
                });
            }
        }

        // Skonto
        if (data.Skonto != null)
        {
            column.Item().PaddingTop(5).Text("Skonto").FontSize(10).Bold();
            column.Item().Text($"Warunki: {data.Skonto.Conditions}").FontSize(9);
            // Skonto.Amount is interpolated as is, not passed through FormatDecimal like the other
            // amounts.
            column.Item().Text($"Wysokość: {data.Skonto.Amount}").FontSize(9);
        }

        // Payment link
        if (!string.IsNullOrEmpty(data.PaymentLink))
        {
            column.Item().PaddingTop(5).Text("Link do płatności:").FontSize(9).Bold();
            // The item is clickable through Hyperlink, and its visible text is the same URL.
            column.Item().Hyperlink(data.PaymentLink).Text(data.PaymentLink).FontSize(8).FontColor(Colors.Blue.Medium).Underline();
        }

        // IPKSeF
        if (!string.IsNullOrEmpty(data.IPKSeF))
        {
            // The KSeF payment identifier is printed without formatting.
            column.Item().PaddingTop(3).Text($"Identyfikator płatności KSeF: {data.IPKSeF}").FontSize(9);
        }
    }
}
