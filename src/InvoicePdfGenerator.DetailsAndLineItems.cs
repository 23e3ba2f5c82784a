/*
 * Draws the middle sections of the invoice PDF with QuestPDF. These are the Szczegóły block
 * (dates, flags, annotations, prepayment installments and advance-invoice references), the Pozycje
 * table with an optional GTIN/index table and the grand total, and the per-rate tax summary. Each
 * Compose method appends items to the shared ColumnDescriptor, so the order of calls sets their
 * position on the page; the document builders call Details, then LineItems, then TaxSummary.
 * Optional rows, columns and sections appear only when the parsed InvoiceData holds a value for
 * them. Table cells are emitted through HCell, DataCell and DataCellRight in strict column order.
 */
using System.Collections.Generic;
using System.Linq;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace KSeFBatch.Services;

/// <summary>
/// Generates a PDF representation of an invoice according to Polish tax law requirements.
/// </summary>
public partial class InvoicePdfGenerator
{
    /// <summary>
    /// Starts with a grey rule and heading, then a row of two parts: the dates on the left and,
    /// only when IssuePlace is set, the place of issue on the right. Without an issue place, the
    /// date column is the only RelativeItem and takes the full width.
    /// </summary>
    private void ComposeDetails(ColumnDescriptor column, InvoiceData data)
    {
        column.Item().PaddingVertical(5).LineHorizontal(1).LineColor(Colors.Grey.Lighten1);
        column.Item().PaddingTop(5).Text("Szczegóły").FontSize(12).Bold();

        // Dates
        column.Item().PaddingTop(5).Row(row =>
        {
            row.RelativeItem().Column(col =>
            {
                col.Item().Text($"Data wystawienia, z zastrzeżeniem art. 106na ust. 1 ustawy: {FormatDate(data.IssueDate)}").FontSize(9);
                
                if (!string.IsNullOrEmpty(data.DeliveryDate))
                {
                    col.Item().Text($"Data dokonania lub zakończenia dostawy towarów lub wykonania usługi: {FormatDate(data.DeliveryDate)}").FontSize(9);
                }
                
                // The period line needs both ends; a period with only a start date or only an end
                // date is not printed.
                if (!string.IsNullOrEmpty(data.ServicePeriodFrom) && !string.IsNullOrEmpty(data.ServicePeriodTo))
                {
                    col.Item().Text($"Okres, którego dotyczy faktura: od {FormatDate(data.ServicePeriodFrom)} do {FormatDate(data.ServicePeriodTo)}").FontSize(9);
                }
            });

            if (!string.IsNullOrEmpty(data.IssuePlace))
            {
                row.RelativeItem().Column(col =>
                {
                    col.Item().Text($"Miejsce wystawienia: {data.IssuePlace}").FontSize(9);
                });
            }
        });

        // WZ
        if (data.WZDocuments.Count > 0)
        {
            // For example, WZ documents ["WZ/1", "WZ/2"] become the single line "Dokumenty WZ:
            // WZ/1, WZ/2".
            column.Item().PaddingTop(3).Text($"Dokumenty WZ: {string.Join(", ", data.WZDocuments)}").FontSize(9);
        }

        // Exchange rate
        if (data.ExchangeRateZ.HasValue)
        {
            // Uses the decimal's default ToString, so the current culture sets the separator and
            // the scale read from the XML is kept; for example, 4.2500 prints with all four
            // decimals.
            column.Item().PaddingTop(3).Text($"Kurs waluty: {data.ExchangeRateZ.Value}").FontSize(9);
        }

        // FP flag
        if (data.FP)
        {
            column.Item().PaddingTop(3).Text("Faktura, o której mowa w art. 109 ust. 3d ustawy").FontSize(9);
        }

        // TP flag
        if (data.TP)
        {
            column.Item().PaddingTop(3).Text("Istniejące powiązania między nabywcą a dokonującym dostawy towarów lub usługodawcą").FontSize(9);
        }

        // ZwrotAkcyzy
        if (data.ZwrotAkcyzy)
        {
            column.Item().PaddingTop(3).Text("Informacja dodatkowa dla rolników ubiegających się o zwrot podatku akcyzowego").FontSize(9);
        }

        // Annotations
        ComposeAdnotacje(column, data);

        // Prepayment installments
        if (data.PrepaymentInstallments.Count > 0)
        {
            column.Item().PaddingTop(5).Text("Zaliczki częściowe").FontSize(10).Bold();
            column.Item().PaddingTop(3).Table(table =>
            {
                table.ColumnsDefinition(c =>
                {
                    // Fixed widths of 25 + 120 + 120 points, so this table does not stretch to the
                    // page width.
                    c.ConstantColumn(25);
                    c.ConstantColumn(120);
                    c.ConstantColumn(120);
                });

                table.Header(header =>
                {
                    HCell(header, "Lp.");
                    HCell(header, "Data otrzymania płatności");
                    HCell(header, "Kwota płatności");
                });

                // Lp. counts from 1 in list order, and the three cells per installment fill one
                // table row.
                int idx = 1;
                foreach (var inst in data.PrepaymentInstallments)
                {
                    DataCell(table, idx.ToString(), true);
                    DataCell(table, FormatDate(inst.Date), true);
                    DataCellRight(table, FormatDecimal(inst.Amount));
                    idx++;
                }
            });
        }

        // Advance invoices
        if (data.AdvanceInvoiceRefs.Count > 0)
        {
            column.Item().PaddingTop(5).Text("Faktury zaliczkowe").FontSize(10).Bold();
            foreach (var aref in data.AdvanceInvoiceRefs)
            {
                // The KSeF number wins when present. Otherwise the local number is printed, marked
                // as issued outside KSeF if the flag is set.
                if (!string.IsNullOrEmpty(aref.KsefNumber))
                {
                    column.Item().Text($"- {aref.KsefNumber}").FontSize(9);
                }
                else if (aref.IssuedOutsideKSeF && !string.IsNullOrEmpty(aref.Number))
                {
                    column.Item().Text($"- {aref.Number} (wystawiona poza KSeF)").FontSize(9);
                }
                else if (!string.IsNullOrEmpty(aref.Number))
                {
                    column.Item().Text($"- {aref.Number}").FontSize(9);
                }
            }
        }
    }

    /// <summary>
    /// Collects the annotation texts first and draws the Adnotacje heading only if at least one
    /// exists, so an invoice with no flags gets no empty heading. The order of the checks sets the
    /// order of the bullets.
    /// </summary>
    private void ComposeAdnotacje(ColumnDescriptor column, InvoiceData data)
    {
        var annotations = new List<string>();
        if (data.Adnotacje.P_16 == "1") annotations.Add("Metoda kasowa");
        if (data.Adnotacje.P_17 == "1") annotations.Add("Samofakturowanie");
        if (data.Adnotacje.P_18 == "1") annotations.Add("Odwrotne obciążenie");
        if (data.Adnotacje.P_18A == "1") annotations.Add("Mechanizm podzielonej płatności");
        if (data.Adnotacje.P_23 == "1") annotations.Add("Procedura uproszczona (art. 135)");
        if (data.Adnotacje.HasExemption)
        {
            // For example, basis "art. 43" gives "Zwolnienie od podatku - podstawa: art. 43",
            // while an empty basis gives just "Zwolnienie od podatku".
            var basis = !string.IsNullOrEmpty(data.Adnotacje.ExemptionBasis)
                ? $" - podstawa: {data.Adnotacje.ExemptionBasis}" : "";
            annotations.Add($"Zwolnienie od podatku{basis}");
        }
        if (data.Adnotacje.HasNewTransport) annotations.Add("Wewnątrzwspólnotowa dostawa nowych środków transportu");
        if (data.Adnotacje.HasMargin)
        {
            annotations.Add(data.Adnotacje.MarginType);
        }

        if (annotations.Count > 0)
        {
            column.Item().PaddingTop(5).Text("Adnotacje").FontSize(10).Bold();
            foreach (var ann in annotations)
            {
                column.Item().Text($"• {ann}").FontSize(9);
            }
        }
    }

    /// <summary>
    /// The heading and the price-mode notice are drawn even for an invoice without items. The
    /// notice, header text and amount column all follow the invoice-level IsGrossPriced.
    /// </summary>
    private void ComposeLineItems(ColumnDescriptor column, InvoiceData data)
    {
        column.Item().PaddingVertical(5).LineHorizontal(1).LineColor(Colors.Grey.Lighten1);
        column.Item().PaddingTop(5).Text("Pozycje").FontSize(12).Bold();

        // Price mode notice
        var priceMode = data.IsGrossPriced ? "brutto" : "netto";
        column.Item().PaddingTop(3).Text($"Faktura wystawiona w cenach {priceMode} w walucie {data.Currency}").FontSize(9);

        column.Item().PaddingTop(5);

        // Returning here also skips the GTIN/index table and the closing "Kwota należności ogółem"
        // line.
        if (data.LineItems.Count == 0)
            return;

        // Determine which optional columns are present
        var hasStanPrzed = data.LineItems.Any(i => !string.IsNullOrEmpty(i.StanPrzed));
        // Each flag is computed once over all items, so every row gets the same set of columns.
        // For example, one discounted item out of three adds the Rabat column, and the other two
        // get empty cells in it.
        var hasVatAmount = data.LineItems.Any(i => i.VatAmount != 0);
        var hasGTU = data.LineItems.Any(i => !string.IsNullOrEmpty(i.GTU));
        var hasDiscount = data.LineItems.Any(i => i.Discount.HasValue);
        var hasExchangeRate = data.LineItems.Any(i => i.ExchangeRate.HasValue);
        var hasVatRate = data.LineItems.Any(i => !string.IsNullOrEmpty(i.VatRate));

        column.Item().Table(table =>
        {
            // Build column definitions
            table.ColumnsDefinition(c =>
            {
                // QuestPDF fills a table cell by cell, left to right. The column definitions,
                // header cells and data cells must therefore add the optional columns under the
                // same flags and in the same order, or values shift into the wrong columns. The
                // name column is the only relative one and takes the width left after the fixed
                // columns.
                c.ConstantColumn(25); // Lp
                c.RelativeColumn(3); // Nazwa
                c.ConstantColumn(65); // Cena jedn.
                c.ConstantColumn(40); // Ilosc
                c.ConstantColumn(40); // Miara
                if (hasDiscount) c.ConstantColumn(45);
                if (hasVatRate) c.ConstantColumn(55);
                c.ConstantColumn(80); // Wartosc sprzedazy
                if (hasVatAmount) c.ConstantColumn(80); // VAT
                if (hasGTU) c.ConstantColumn(50); // GTU
                if (hasStanPrzed) c.ConstantColumn(35);
                if (hasExchangeRate) c.ConstantColumn(55);
            });

            table.Header(header =>
            {
                HCell(header, "Lp.");
                HCell(header, "Nazwa towaru lub usługi");
                HCell(header, data.IsGrossPriced ? "Cena jedn. brutto" : "Cena jedn. netto");
                HCell(header, "Ilość");
                HCell(header, "Miara");
                if (hasDiscount) HCell(header, "Rabat");
                if (hasVatRate) HCell(header, "Stawka podatku");
                HCell(header, data.IsGrossPriced ? "Wartość sprzedaży brutto" : "Wartość sprzedaży netto");
                if (hasVatAmount) HCell(header, "Wartość sprzedaży vat");
                if (hasGTU) HCell(header, "GTU");
                if (hasStanPrzed) HCell(header, "Stan przed");
                if (hasExchangeRate) HCell(header, "Kurs waluty");
            });

            int lineNum = 1;
            foreach (var item in data.LineItems)
            {
                DataCell(table, lineNum.ToString(), true);
                // Description with additional details
                var descParts = item.Description;
                var extras = new List<string>();
                if (!string.IsNullOrEmpty(item.PKWiU)) extras.Add($"PKWiU: {item.PKWiU}");
                if (!string.IsNullOrEmpty(item.CN)) extras.Add($"CN: {item.CN}");
                if (!string.IsNullOrEmpty(item.PKOB)) extras.Add($"PKOB: {item.PKOB}");
                if (!string.IsNullOrEmpty(item.P_6A)) extras.Add($"Data: {FormatDate(item.P_6A)}");
                if (item.ExciseDuty.HasValue) extras.Add($"Akcyza: {FormatDecimal(item.ExciseDuty.Value)}");
                if (!string.IsNullOrEmpty(item.Procedura)) extras.Add($"Proc: {item.Procedura}");
                if (extras.Count > 0) descParts += "\n" + string.Join(" | ", extras);

                DataCell(table, descParts, false);
                // A null unit price or quantity gives an empty cell, so each row still has the
                // full number of cells.
                DataCellRight(table, item.UnitPrice.HasValue ? FormatDecimal(item.UnitPrice.Value) : "");
                DataCellRight(table, item.Quantity.HasValue ? FormatQuantity(item.Quantity.Value) : "");
                DataCell(table, item.Unit, true);
                if (hasDiscount) DataCellRight(table, item.Discount.HasValue ? FormatDecimal(item.Discount.Value) : "");
                if (hasVatRate) DataCell(table, MapVatRate(item.VatRate), true);
                // For example, in a gross-priced invoice an item with net 100 and gross 123 shows
                // 123 here.
                DataCellRight(table, FormatDecimal(data.IsGrossPriced ? item.GrossAmount : item.NetAmount));
                if (hasVatAmount) DataCellRight(table, FormatDecimal(item.VatAmount));
                if (hasGTU) DataCell(table, item.GTU, true);
                if (hasStanPrzed) DataCell(table, item.StanPrzed == "1" ? "Tak" : item.StanPrzed, true);
                // The custom format "0.0000" always shows four decimals, such as 4.2567, with the
                // current culture's decimal separator.
                if (hasExchangeRate) DataCellRight(table, item.ExchangeRate.HasValue ? item.ExchangeRate.Value.ToString("0.0000") : "");

                lineNum++;
            }
        });

        // GTIN / Indeks
        if (data.LineItems.Any(i => !string.IsNullOrEmpty(i.GTIN) || !string.IsNullOrEmpty(i.Indeks)))
        {
            // A separate three-column table listing only items that carry a GTIN or an index.
            column.Item().PaddingTop(5).Table(table =>
            {
                table.ColumnsDefinition(cols =>
                {
                    cols.ConstantColumn(40);
                    cols.RelativeColumn(2);
                    cols.RelativeColumn(3);
                });

                table.Header(header =>
                {
                    HCell(header, "Lp.");
                    HCell(header, "GTIN");
                    HCell(header, "Indeks");
                });

                int lineNum2 = 1;
                foreach (var item in data.LineItems)
                {
                    if (!string.IsNullOrEmpty(item.GTIN) || !string.IsNullOrEmpty(item.Indeks))
                    {
                        DataCell(table, lineNum2.ToString(), true);
                        DataCell(table, item.GTIN, true);
                        DataCell(table, item.Indeks, true);
                    }
                    // The counter also advances for skipped items, so Lp. here matches the item's
                    // Lp. in the main table; if only the third item has a GTIN, it is listed as 3.
                    lineNum2++;
                }
            });
        }

        // Totals after line items
        column.Item().PaddingTop(5).AlignRight().Text($"Kwota należności ogółem: {FormatDecimal(data.GrossAmount)} {data.Currency}").FontSize(11).Bold();
    }

    /// <summary>
    /// Builds one row per rate bucket whose net or tax is non-zero. The fixed order is 23%, 8%, 5%,
    /// taxi, special procedure, then the zero-rate and non-taxed buckets, numbered from 1.
    /// </summary>
    private void ComposeTaxSummary(ColumnDescriptor column, InvoiceData data)
    {
        column.Item().PaddingTop(10).Text("Podsumowanie stawek podatku").FontSize(12).Bold();
        column.Item().PaddingTop(5);

        // Build tax rate rows
        var taxRows = new List<(string Rate, decimal Net, decimal Vat, decimal Gross)>();

        // Determine VAT values (prefer PLN equivalent if available)
        decimal vat23Val = data.VatAmount23W ?? data.VatAmount23;
        // As for the 23% value above, each ?? takes the W amount when it is not null and the plain
        // amount otherwise; a W amount of 0 is still used.
        decimal vat8Val = data.VatAmount8W ?? data.VatAmount8;
        decimal vat5Val = data.VatAmount5W ?? data.VatAmount5;
        decimal vatTaxiVal = data.VatAmountTaxiW ?? data.VatAmountTaxi;

        // A bucket is listed if either its net or its tax is non-zero, so a row with zero net but
        // non-zero tax still appears.
        if (data.NetAmount23 != 0 || vat23Val != 0)
            taxRows.Add(("23% lub 22%", data.NetAmount23, vat23Val, data.NetAmount23 + data.VatAmount23));

        if (data.NetAmount8 != 0 || vat8Val != 0)
            taxRows.Add(("8% lub 7%", data.NetAmount8, vat8Val, data.NetAmount8 + data.VatAmount8));

        if (data.NetAmount5 != 0 || vat5Val != 0)
            taxRows.Add(("5%", data.NetAmount5, vat5Val, data.NetAmount5 + data.VatAmount5));

        if (data.NetAmountTaxi != 0 || vatTaxiVal != 0)
            taxRows.Add(("Ryczałt taxi", data.NetAmountTaxi, vatTaxiVal, data.NetAmountTaxi + data.VatAmountTaxi));

        // Special-procedure tax is optional, and null counts as 0 in both the tax and the gross
        // cell.
        if (data.NetAmountSpecial != 0)
            taxRows.Add(("Proc. szczególna (XII/6a)", data.NetAmountSpecial, data.VatAmountSpecial ?? 0m, data.NetAmountSpecial + (data.VatAmountSpecial ?? 0)));

        // Zero-rate and non-taxed buckets show a tax of 0 and a gross equal to their net.
        if (data.NetAmount0_1 != 0)
            taxRows.Add(("0% (krajowa)", data.NetAmount0_1, 0, data.NetAmount0_1));

        if (data.NetAmount0_2 != 0)
            taxRows.Add(("0% (WDT)", data.NetAmount0_2, 0, data.NetAmount0_2));

        if (data.NetAmount0_3 != 0)
            taxRows.Add(("0% (eksport)", data.NetAmount0_3, 0, data.NetAmount0_3));

        if (data.NetAmountZw != 0)
            taxRows.Add(("Zwolnione", data.NetAmountZw, 0, data.NetAmountZw));

        if (data.NetAmountOutside != 0)
            taxRows.Add(("Poza terytorium kraju", data.NetAmountOutside, 0, data.NetAmountOutside));

        if (data.NetAmountEUServices != 0)
            taxRows.Add(("Usługi art. 100 ust. 1 pkt 4", data.NetAmountEUServices, 0, data.NetAmountEUServices));

        if (data.NetAmountReverse != 0)
            taxRows.Add(("Odwrotne obciążenie", data.NetAmountReverse, 0, data.NetAmountReverse));

        if (data.NetAmountMargin != 0)
            taxRows.Add(("Procedura marży", data.NetAmountMargin, 0, data.NetAmountMargin));

        // Fallback: if no tax rows were populated, compute from totals
        if (taxRows.Count == 0)
        {
            // Used only when no bucket produced a row, and always gives a single 23% row. For
            // example, gross 123 with VatAmount23 23 gives net 100 and tax 23. Gross 50 with no
            // VAT at all gives net 50, then tax falls back to VatAmount23, which is 0.
            var totalNet = data.GrossAmount - data.VatAmount23 - data.VatAmount8 - data.VatAmount5;
            var totalVat = data.VatAmount23 + data.VatAmount8 + data.VatAmount5;
            if (totalNet <= 0) totalNet = data.NetAmount23; // fallback
            if (totalVat <= 0) totalVat = data.VatAmount23;
            taxRows.Add(("23% lub 22%", totalNet, totalVat, data.GrossAmount));
        }

        // The header switches to the PLN title if any of the four W amounts exists, even when only
        // one rate has one.
        var vatColumnTitle = data.VatAmount23W.HasValue || data.VatAmount8W.HasValue || data.VatAmount5W.HasValue || data.VatAmountTaxiW.HasValue
            ? "Kwota podatku PLN"
            : "Kwota podatku";

        column.Item().Table(table =>
        {
            table.ColumnsDefinition(columns =>
            {
                // Three fixed 90-point amount columns; the rate label takes the remaining width.
                columns.ConstantColumn(25); // Lp
                columns.RelativeColumn(1); // Stawka
                columns.ConstantColumn(90); // Netto
                columns.ConstantColumn(90); // VAT
                columns.ConstantColumn(90); // Brutto
            });

            table.Header(header =>
            {
                HCell(header, "Lp.");
                HCell(header, "Stawka podatku");
                HCell(header, "Kwota netto");
                HCell(header, vatColumnTitle);
                HCell(header, "Kwota brutto");
            });

            int idx = 1;
            foreach (var row in taxRows)
            {
                DataCell(table, idx.ToString(), true);
                DataCell(table, row.Rate, true);
                DataCellRight(table, FormatDecimal(row.Net));
                DataCellRight(table, FormatDecimal(row.Vat));
                DataCellRight(table, FormatDecimal(row.Gross));
                idx++;
            }
        });
    }

}
