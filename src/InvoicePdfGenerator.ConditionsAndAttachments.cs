/*
 * Renders the optional sections of the invoice preview PDF into a QuestPDF column: transaction
 * conditions, registries, the footer, the order behind an advance invoice, and attachments. Each
 * Compose method appends items to the ColumnDescriptor it is given, so sections appear in the
 * order the methods are called. ComposeTransactionConditions and ComposeAdvanceOrder check their
 * own data and add nothing when it is absent. ComposeRegistry, ComposeFooterInfo and
 * ComposeAttachments always write their heading. HasRegistryData applies the same test that
 * ComposeRegistry uses for its parts. Tables share the HCell/DataCell helpers, and QuestPDF places
 * cells left to right, wrapping to a new row when the columns are full.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace KSeFBatch.Services;

/// <summary>
/// Generowanie wizualizacji faktury PDF (FA(3)) do podglądu przed wysyłką do KSeF.
/// Używa biblioteki QuestPDF.
/// </summary>
public partial class InvoicePdfGenerator
{
    /// <summary>
    /// Emits the "Warunki transakcji" section with its sub-parts in a fixed order: contracts,
    /// orders, batch numbers, delivery terms, contract exchange rate, transports, and the
    /// intermediary note. Each sub-part is written only when its data is present.
    /// </summary>
    private void ComposeTransactionConditions(ColumnDescriptor column, InvoiceData data)
    {
        // This guard must cover every sub-part the body can render. If one were missing, that data
        // would be suppressed; if one were extra, a heading with nothing under it would appear.
        if (data.Orders.Count == 0
            && data.Contracts.Count == 0
            && data.BatchNumbers.Count == 0
            && string.IsNullOrEmpty(data.DeliveryTerms)
            && !data.ContractExchangeRate.HasValue
            && data.Transports.Count == 0
            && !data.IntermediaryEntity)
            return;

        column.Item().PaddingTop(10).Text("Warunki transakcji").FontSize(12).Bold();
        // An empty padded item acts only as a vertical spacer before the first sub-part.
        column.Item().PaddingTop(5);

        // Contracts
        if (data.Contracts.Count > 0)
        {
            column.Item().Text("Umowy").FontSize(9).Bold();
            // Two equal columns, so each contract must add exactly two cells (date, number). A
            // third cell would start a new row and shift every later contract.
            column.Item().PaddingTop(3).Table(table =>
            {
                table.ColumnsDefinition(columns =>
                {
                    columns.RelativeColumn(1);
                    columns.RelativeColumn(1);
                });
                table.Header(header =>
                {
                    HCell(header, "Data umowy");
                    HCell(header, "Numer umowy");
                });
                foreach (var c in data.Contracts)
                {
                    DataCell(table, FormatDate(c.Date));
                    DataCell(table, c.Number);
                }
            });
        }

        // Orders
        if (data.Orders.Count > 0)
        {
            column.Item().PaddingTop(3).Text("Zamówienia").FontSize(9).Bold();
            column.Item().PaddingTop(3).Table(table =>
            {
                table.ColumnsDefinition(columns =>
                {
                    columns.RelativeColumn(1);
                    columns.RelativeColumn(1);
                });
                table.Header(header =>
                {
                    HCell(header, "Data zamówienia");
                    HCell(header, "Numer zamówienia");
                });
                foreach (var o in data.Orders)
                {
                    DataCell(table, FormatDate(o.Date));
                    DataCell(table, o.Number);
                }
            });
        }

        // Batch numbers
        if (data.BatchNumbers.Count > 0)
        {
            // Joins all batch numbers into one line, e.g. ["A1","B2"] gives "Numery partii towaru:
            // A1, B2".
            column.Item().PaddingTop(3).Text($"Numery partii towaru: {string.Join(", ", data.BatchNumbers)}").FontSize(9);
        }

        // Delivery terms
        if (!string.IsNullOrEmpty(data.DeliveryTerms))
        {
            column.Item().PaddingTop(3).Text($"Warunki dostawy: {data.DeliveryTerms}").FontSize(9);
        }

        // Contract exchange rate
        if (data.ContractExchangeRate.HasValue)
        {
            // The rate is interpolated directly rather than through FormatDecimal, so it uses the
            // default formatting of its type. If ContractCurrency is null, only the number is
            // shown.
            column.Item().PaddingTop(3).Text($"Kurs umowny: {data.ContractExchangeRate.Value} {data.ContractCurrency}").FontSize(9);
        }

        // Transports
        if (data.Transports.Count > 0)
        {
            column.Item().PaddingTop(5).Text("Transport").FontSize(9).Bold();
            // A 1-based counter labels each transport, so the third entry prints "Transport 3: …".
            // Each detail line below is written only when its field is non-empty and is indented
            // by two spaces.
            var tidx = 1;
            foreach (var tr in data.Transports)
            {
                column.Item().PaddingTop(3).Text($"Transport {tidx}: {tr.TransportType}").FontSize(9);
                if (!string.IsNullOrEmpty(tr.CarrierName))
                    column.Item().Text($"  Przewoźnik: {tr.CarrierName}").FontSize(8);
                if (!string.IsNullOrEmpty(tr.OrderNumber))
                    column.Item().Text($"  Nr zlecenia: {tr.OrderNumber}").FontSize(8);
                if (!string.IsNullOrEmpty(tr.CargoType))
                    column.Item().Text($"  Ładunek: {tr.CargoType}").FontSize(8);
                if (!string.IsNullOrEmpty(tr.FromAddress))
                    column.Item().Text($"  Z: {tr.FromAddress}").FontSize(8);
                if (!string.IsNullOrEmpty(tr.ToAddress))
                    column.Item().Text($"  Do: {tr.ToAddress}").FontSize(8);
                // Start and end times are printed exactly as stored strings, with no date
                // formatting applied.
                if (!string.IsNullOrEmpty(tr.StartDateTime))
                    column.Item().Text($"  Rozpoczęcie: {tr.StartDateTime}").FontSize(8);
                if (!string.IsNullOrEmpty(tr.EndDateTime))
                    column.Item().Text($"  Zakończenie: {tr.EndDateTime}").FontSize(8);
                tidx++;
            }
        }

        // Intermediary entity
        if (data.IntermediaryEntity)
        {
            // Only the flag is read; when it is set, a fixed sentence is printed.
            column.Item().PaddingTop(3).Text("Dostawa dokonana przez podmiot, o którym mowa w art. 22 ust. 2d ustawy").FontSize(9);
        }
    }

    /// <summary>
    /// Returns true when at least one of the four registry fields is non-empty. ComposeRegistry
    /// itself always writes its "Rejestry" heading.
    /// </summary>
    private bool HasRegistryData(InvoiceData data)
    {
        return !string.IsNullOrEmpty(data.RegistryFullName)
            || !string.IsNullOrEmpty(data.RegistryKRS)
            || !string.IsNullOrEmpty(data.RegistryREGON)
            || !string.IsNullOrEmpty(data.RegistryBDO);
    }

    private void ComposeRegistry(ColumnDescriptor column, InvoiceData data)
    {
        column.Item().PaddingTop(10).Text("Rejestry").FontSize(12).Bold();
        column.Item().PaddingTop(5);

        // KRS/REGON table
        if (!string.IsNullOrEmpty(data.RegistryFullName) || !string.IsNullOrEmpty(data.RegistryKRS) || !string.IsNullOrEmpty(data.RegistryREGON))
        {
            // Column definitions, header cells and data cells are guarded by the same three
            // conditions in the same order, so the cell count always matches the column count. For
            // example, with only KRS and REGON set, the table has two 100-point columns, a "KRS |
            // REGON" header and one data row. The full name, when present, takes the remaining
            // width.
            column.Item().Table(table =>
            {
                table.ColumnsDefinition(columns =>
                {
                    if (!string.IsNullOrEmpty(data.RegistryFullName))
                        columns.RelativeColumn(1);
                    if (!string.IsNullOrEmpty(data.RegistryKRS))
                        columns.ConstantColumn(100);
                    if (!string.IsNullOrEmpty(data.RegistryREGON))
                        columns.ConstantColumn(100);
                });

                table.Header(header =>
                {
                    if (!string.IsNullOrEmpty(data.RegistryFullName))
                        HCell(header, "Pełna nazwa");
                    if (!string.IsNullOrEmpty(data.RegistryKRS))
                        HCell(header, "KRS");
                    if (!string.IsNullOrEmpty(data.RegistryREGON))
                        HCell(header, "REGON");
                });

                if (!string.IsNullOrEmpty(data.RegistryFullName))
                    DataCell(table, data.RegistryFullName, false);
                if (!string.IsNullOrEmpty(data.RegistryKRS))
                    DataCell(table, data.RegistryKRS);
                if (!string.IsNullOrEmpty(data.RegistryREGON))
                    DataCell(table, data.RegistryREGON);
            });
        }

        // BDO
        if (!string.IsNullOrEmpty(data.RegistryBDO))
        {
            // A one-column table of 200 points, so the "BDO" label cell and the value cell stack
            // vertically instead of sitting side by side.
            column.Item().PaddingTop(5).Table(table =>
            {
                table.ColumnsDefinition(columns =>
                {
                    columns.ConstantColumn(200);
                });
                table.Cell().Border(1).BorderColor(Colors.Grey.Lighten1).Padding(4).Text("BDO").FontSize(8).Bold();
                table.Cell().Border(1).BorderColor(Colors.Grey.Lighten1).Padding(4).Text(data.RegistryBDO).FontSize(8);
            });
        }
    }

    /// <summary>
    /// Writes the heading and a bordered box containing FooterText without checking whether the
    /// text is empty.
    /// </summary>
    private void ComposeFooterInfo(ColumnDescriptor column, InvoiceData data)
    {
        column.Item().PaddingTop(10).Text("Pozostałe informacje").FontSize(12).Bold();
        column.Item().PaddingTop(5);
        column.Item().Border(1).BorderColor(Colors.Grey.Lighten1).Padding(5).Column(col =>
        {
            col.Item().Text("Stopka faktury").FontSize(9).Bold();
            col.Item().PaddingTop(3).Text(data.FooterText).FontSize(8);
        });
    }

    private void ComposeAdvanceOrder(ColumnDescriptor column, InvoiceData data)
    {
        // An invoice with no advance order produces no output at all from this method.
        if (data.AdvanceOrder == null) return;

        column.Item().PaddingTop(10).Text("Zamówienie / Umowa (faktura zaliczkowa)").FontSize(12).Bold();
        // The total uses the invoice-level Currency; the lines below show no currency of their
        // own.
        column.Item().PaddingTop(3).Text($"Wartość zamówienia: {FormatDecimal(data.AdvanceOrder.TotalValue)} {data.Currency}").FontSize(9).Bold();

        if (data.AdvanceOrder.Lines.Count > 0)
        {
            column.Item().PaddingTop(5).Table(table =>
            {
                table.ColumnsDefinition(columns =>
                {
                    columns.ConstantColumn(25);  // Lp
                    columns.RelativeColumn(3);    // Nazwa
                    columns.ConstantColumn(50);   // Ilość
                    columns.ConstantColumn(40);   // Miara
                    columns.ConstantColumn(65);   // Cena netto
                    columns.ConstantColumn(80);   // Wartość netto
                    columns.ConstantColumn(50);   // Stawka
                });

                table.Header(header =>
                {
                    HCell(header, "Lp.");
                    HCell(header, "Nazwa");
                    HCell(header, "Ilość");
                    HCell(header, "Miara");
                    HCell(header, "Cena netto");
                    HCell(header, "Wartość netto");
                    HCell(header, "Stawka");
                });

                // The Lp. column is numbered from 1 in list order.
                int idx = 1;
                foreach (var line in data.AdvanceOrder.Lines)
                {
                    DataCell(table, idx.ToString());
                    DataCell(table, line.Description, false);
                    // Missing quantity, price or net amount still produce an empty cell. This
                    // keeps seven cells per line so later values do not slide into the wrong
                    // column.
                    DataCellRight(table, line.Quantity.HasValue ? FormatQuantity(line.Quantity.Value) : "");
                    DataCell(table, line.Unit);
                    DataCellRight(table, line.UnitPrice.HasValue ? FormatDecimal(line.UnitPrice.Value) : "");
                    DataCellRight(table, line.NetAmount.HasValue ? FormatDecimal(line.NetAmount.Value) : "");
                    DataCell(table, MapVatRate(line.VatRate));
                    idx++;
                }
            });
        }
    }

    /// <summary>
    /// For each attachment block, renders in order: its optional header, a key/value metadata
    /// table, the text paragraphs, and then each of its tables. The "Załącznik" heading is written
    /// even when Attachments is empty.
    /// </summary>
    private void ComposeAttachments(ColumnDescriptor column, InvoiceData data)
    {
        column.Item().PaddingTop(10).Text("Załącznik").FontSize(12).Bold();

        foreach (var block in data.Attachments)
        {
            if (!string.IsNullOrEmpty(block.Header))
            {
                column.Item().PaddingTop(8).Text(block.Header).FontSize(10).Bold();
            }

            // Metadata
            if (block.MetaData.Count > 0)
            {
                column.Item().PaddingTop(3).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.RelativeColumn(1);
                        columns.RelativeColumn(2);
                    });
                    table.Header(header =>
                    {
                        HCell(header, "Klucz");
                        HCell(header, "Wartość");
                    });
                    foreach (var kv in block.MetaData)
                    {
                        DataCell(table, kv.Key, false);
                        DataCell(table, kv.Value, false);
                    }
                });
            }

            // Text paragraphs
            if (block.TextParagraphs.Count > 0)
            {
                // A spacer before the paragraphs, each of which becomes its own 8-point text item.
                column.Item().PaddingTop(3);
                foreach (var para in block.TextParagraphs)
                {
                    column.Item().Text(para).FontSize(8);
                }
            }

            // Tables
            foreach (var tbl in block.Tables)
            {
                if (tbl.MetaData.Count > 0)
                {
                    column.Item().PaddingTop(5);
                    foreach (var kv in tbl.MetaData)
                    {
                        // Unlike block metadata, table metadata is printed as plain "key: value"
                        // lines rather than as a table.
                        column.Item().Text($"{kv.Key}: {kv.Value}").FontSize(8);
                    }
                }

                if (!string.IsNullOrEmpty(tbl.Description))
                {
                    column.Item().PaddingTop(3).Text(tbl.Description).FontSize(8).Italic();
                }

                // A table with no column headers is skipped entirely, even if it has rows, because
                // the column count comes only from ColumnHeaders.
                if (tbl.ColumnHeaders.Count > 0)
                {
                    column.Item().PaddingTop(5).Table(table =>
                    {
                        table.ColumnsDefinition(columns =>
                        {
                            // One equal relative column per header; for example, three headers
                            // give three columns of one third each.
                            for (int i = 0; i < tbl.ColumnHeaders.Count; i++)
                                columns.RelativeColumn(1);
                        });

                        table.Header(header =>
                        {
                            foreach (var h in tbl.ColumnHeaders)
                                HCell(header, h);
                        });

                        foreach (var row in tbl.Rows)
                        {
                            for (int i = 0; i < tbl.ColumnHeaders.Count; i++)
                            {
                                // Each row is fitted to the header count. With three headers, a
                                // two-value row gets an empty third cell, and values beyond the
                                // third are dropped, so the grid stays aligned.
                                var val = i < row.Count ? row[i] : "";
                                DataCell(table, val, false);
                            }
                        }

                        if (tbl.SummaryRow.Count > 0)
                        {
                            for (int i = 0; i < tbl.ColumnHeaders.Count; i++)
                            {
                                var val = i < tbl.SummaryRow.Count ? tbl.SummaryRow[i] : "";
                                // The summary row follows the same pad-or-truncate rule. It is set
                                // apart from the data rows by a grey background and bold text.
                                table.Cell().Border(1).BorderColor(Colors.Grey.Lighten1).Background(Colors.Grey.Lighten3).Padding(4).Text(val).FontSize(8).Bold();
                            }
                        }
                    });
                }
            }
        }
    }
}
