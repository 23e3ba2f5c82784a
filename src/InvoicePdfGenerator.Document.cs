/*
 * Holds the XML-to-model helpers, the code-to-label maps, QR rendering and the three QuestPDF
 * document builders of InvoicePdfGenerator. ParseSubject and ParseAddress turn party elements into
 * SubjectData and AddressData. The Map methods translate FA(3) codes into Polish display text and
 * fall back to text built from the raw code for unknown values. GenerateQrPngAsync parses the
 * invoice, hashes its raw bytes and encodes a verification URL as a PNG. The three document
 * builders share one page setup and section order, and differ only in the last QR page: one image,
 * two images, or none.
 */
using System.Xml.Linq;
using QRCoder;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Microsoft.Extensions.Logging;

namespace KSeFBatch.Services;

/// <summary>
/// Generator PDF dla faktur KSeF.
/// Uwzględnia sekcje: Nagłówek, Podmioty, DokFakt, FaWiersz,
/// Platnosc, WarunkiTransakcji, Rozliczenie, ZamowienieDotyczy, Stopka, Zalacznik,
/// RodzajFaktury (VAT/KOR/ZAL/ROZ/UPR)
/// </summary>
public partial class InvoicePdfGenerator
{
    #region Parsowanie XML

    /// <summary>
    /// A missing child element leaves the matching fields untouched, and lookups that find nothing
    /// fall back through ?? to empty text. A subject without DaneIdentyfikacyjne therefore still
    /// yields usable empty identifiers.
    /// </summary>
    private SubjectData ParseSubject(XElement el, XNamespace ns)
    {
        var s = new SubjectData();

        var di = el.Element(ns + "DaneIdentyfikacyjne");
        if (di is not null)
        {
            s.NIP = Val(di, ns, "NIP") ?? "";
            s.KodUE = Val(di, ns, "KodUE") ?? "";
            s.NrVatUE = Val(di, ns, "NrVatUE") ?? "";
            s.NrID = Val(di, ns, "NrID") ?? "";
            s.IdKodKraju = Val(di, ns, "KodKraju") ?? "";
            s.IDWew = Val(di, ns, "IDWew") ?? "";
            // Only the presence of non-empty BrakID content matters; the content itself is not
            // kept.
            s.BrakID = !string.IsNullOrEmpty(Val(di, ns, "BrakID"));
            s.Name = Val(di, ns, "Nazwa") ?? "";
        }

        var adres = el.Element(ns + "Adres");
        if (adres is not null)
        {
            s.Address = ParseAddress(adres, ns);
            // Country falls back to "PL" here, while ParseAddress keeps an empty country for the
            // same missing KodKraju. Country is set only when an Adres element exists.
            s.Country = Val(adres, ns, "KodKraju") ?? "PL";
        }

        var adresKoresp = el.Element(ns + "AdresKoresp");
        if (adresKoresp is not null)
            s.CorrespondenceAddress = ParseAddress(adresKoresp, ns);

        var dk = el.Element(ns + "DaneKontaktowe");
        if (dk is not null)
        {
            s.Email = Val(dk, ns, "Email") ?? "";
            s.Phone = Val(dk, ns, "Telefon") ?? "";
        }

        // NrKlienta is read directly under the subject element, not from one of the child groups
        // above.
        s.ClientNumber = Val(el, ns, "NrKlienta") ?? "";

        return s;
    }

    /// <summary>
    /// Free-form AdresL1/AdresL2 take priority; the structured fields are used only when AdresL1 is
    /// empty. For example, Ulica "Polna", NrDomu "5", NrLokalu "2", KodPocztowy "00-001" and
    /// Miejscowosc "Warszawa" give "Polna 5 lok. 2" and "00-001 Warszawa".
    /// </summary>
    private AddressData ParseAddress(XElement adres, XNamespace ns)
    {
        var a = new AddressData();
        a.Country = Val(adres, ns, "KodKraju") ?? "";

        var line1 = Val(adres, ns, "AdresL1") ?? "";
        var line2 = Val(adres, ns, "AdresL2") ?? "";

        if (!string.IsNullOrEmpty(line1))
        {
            a.Line1 = line1;
            a.Line2 = line2;
        }
        else
        {
            var ulica = Val(adres, ns, "Ulica") ?? "";
            var nrDomu = Val(adres, ns, "NrDomu") ?? "";
            var nrLokalu = Val(adres, ns, "NrLokalu") ?? "";

            var l1 = ulica;
            if (!string.IsNullOrEmpty(nrDomu)) l1 += " " + nrDomu;
            if (!string.IsNullOrEmpty(nrLokalu)) l1 += " lok. " + nrLokalu;
            // Trim removes the leading space left when there is no street, so NrDomu "5" alone
            // gives "5".
            a.Line1 = l1.Trim();

            var kod = Val(adres, ns, "KodPocztowy") ?? "";
            var miejsc = Val(adres, ns, "Miejscowosc") ?? "";
            a.Line2 = (kod + " " + miejsc).Trim();
        }

        return a;
    }

    /// <summary>
    /// Unknown payment codes are returned as they stand, so a value outside 1–7 is still shown
    /// rather than lost.
    /// </summary>
    private string MapPaymentForm(string code) => code switch
    {
        "1" => "Gotówka",
        "2" => "Karta",
        "3" => "Bon",
        "4" => "Czek",
        "5" => "Kredyt",
        "6" => "Przelew",
        "7" => "Mobilna",
        _ => code
    };

    /// <summary>
    /// Only three countries have names; any other code is shown as the code itself.
    /// </summary>
    private string MapCountry(string code) => code switch
    {
        "PL" => "Polska",
        "DE" => "Niemcy",
        "GB" => "Wielka Brytania",
        _ => code
    };

    /// <summary>
    /// Unknown types are wrapped, so for example "XYZ" gives "Faktura (XYZ)".
    /// </summary>
    private string MapInvoiceTypeName(string type) => type switch
    {
        "VAT" => "Faktura podstawowa",
        "KOR" => "Faktura korygująca",
        "KOR_ZAL" => "Faktura korygująca zaliczkową",
        "KOR_ROZ" => "Faktura korygująca rozliczeniową",
        "ZAL" => "Faktura zaliczkowa",
        "ROZ" => "Faktura rozliczeniowa",
        "UPR" => "Faktura uproszczona",
        "KOR_UPR" => "Faktura korygująca uproszczoną",
        _ => $"Faktura ({type})"
    };

    /// <summary>
    /// An empty rate stays empty, so items without a rate get a blank cell. Unlisted values get "%"
    /// appended, so "4" gives "4%". The codes zw, oo and np get their abbreviations.
    /// </summary>
    private string MapVatRate(string rate) => rate switch
    {
        "" => "",
        "23" => "23%",
        "22" => "22%",
        "8" => "8%",
        "7" => "7%",
        "5" => "5%",
        "0" => "0%",
        "zw" => "zw.",
        "oo" => "o.o.",
        "np" => "n.p.",
        _ => rate + "%"
    };

    private string MapTransportType(string code) => code switch
    {
        "1" => "Transport morski",
        "2" => "Transport kolejowy",
        "3" => "Transport drogowy",
        "4" => "Transport lotniczy",
        "5" => "Przesyłka pocztowa",
        "6" => "Transport multimodalny",
        "7" => "Stały transport instalacyjny",
        "8" => "Transport śródlądowy",
        _ => $"Transport ({code})"
    };

    private string MapCorrectionType(string code) => code switch
    {
        "1" => "Korekta skutkująca w dacie ujęcia faktury pierwotnej",
        "2" => "Korekta skutkująca w dacie wystawienia korekty",
        "3" => "Korekta zgodnie z art. 89a ustawy",
        _ => code
    };

    private string MapStatusInfoPodatnika(string code) => code switch
    {
        "1" => "Stan likwidacji",
        "2" => "Postępowanie restrukturyzacyjne",
        "3" => "Stan upadłości",
        "4" => "Przedsiębiorstwo w spadku",
        _ => code
    };

    private string MapRolaPodmiotu3(string code) => code switch
    {
        "1" => "Faktor",
        "2" => "Odbiorca",
        "3" => "Pierwotny sprzedawca",
        "4" => "Dodatkowy nabywca",
        "5" => "Wystawca faktury",
        "6" => "Dostawca płatności",
        "7" => "Organ egzekucyjny",
        "8" => "Jednostka podrzędna JST",
        "9" => "Przedstawiciel podatkowy",
        "10" => "Członek grupy VAT",
        _ => $"Rola {code}"
    };

    /// <summary>
    /// Summary labels pair each current rate with its older equivalent, as in the 23% / 22% row of
    /// ComposeTaxSummary.
    /// </summary>
    private string MapVatRateSummary(string rate) => rate switch
    {
        "23" => "23% lub 22%",
        "8" => "8% lub 7%",
        "5" => "5%",
        "0" => "0%",
        "zw" => "Zwolnione",
        _ => rate + "%"
    };

    /// <summary>
    /// Generuje plik PNG z kodem QR dla faktury KSeF.
    /// </summary>
    public async Task GenerateQrPngAsync(string invoiceXmlPath, string outputPngPath,
        string qrHost = "https://qr.ksef.mf.gov.pl")
    {
        // The file is read twice: once parsed, for the seller NIP and issue date, and once as raw
        // bytes, so the hash covers the file exactly as stored on disk.
        var data = await ParseInvoiceXmlAsync(invoiceXmlPath);

        var invoiceBytes = await File.ReadAllBytesAsync(invoiceXmlPath);
        var hashBase64Url = ComputeHashBase64Url(invoiceBytes);
        var dateForUrl = FormatDateForUrl(data.IssueDate);

        // The URL has the form {host}/invoice/{NIP}/{date}/{hash}, with the date and hash text
        // coming from FormatDateForUrl and ComputeHashBase64Url.
        var url = $"{qrHost}/invoice/{data.Seller.NIP}/{dateForUrl}/{hashBase64Url}";

        var qrBytes = GenerateQrCodeFromUrl(url);
        await File.WriteAllBytesAsync(outputPngPath, qrBytes);

        _logger.LogInformation("QR code generated: {Path} -> {Url}", outputPngPath, url);
    }

    #endregion

    #region Generowanie kodu QR

    /// <summary>
    /// Encodes with error-correction level M at 10 pixels per module, including the quiet-zone
    /// border, and returns PNG bytes. The generator, code data and renderer are disposed by the
    /// using declarations when the method returns.
    /// </summary>
    private byte[] GenerateQrCodeFromUrl(string url)
    {
        using var qrGenerator = new QRCodeGenerator();
        using var qrCodeData = qrGenerator.CreateQrCode(url, QRCodeGenerator.ECCLevel.M);
        using var qrCode = new PngByteQRCode(qrCodeData);
        return qrCode.GetGraphic(pixelsPerModule: 10, drawQuietZones: true);
    }

    #endregion

    #region QuestPDF Dokument

    /// <summary>
    /// Tworzy dokument PDF faktury zgodnie z XSD FA(3) KSeF.
    /// Uwzględnia sekcje: Nagłówek, Podmioty, DokFakt, FaWiersz,
    /// Platnosc, WarunkiTransakcji, Rozliczenie, ZamowienieDotyczy, Stopka,
    /// Zalacznik, dane korekty oraz stronę z kodem QR
    /// </summary>
    private Document CreatePdfDocument(InvoiceData data, byte[] qrCodeImage)
    {
        // Sections are composed in page order; optional ones are added only when their data
        // exists. The single-code QR page comes last.
        return Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(30);
                // QuestPDF uses Arial for any glyph that Segoe UI cannot supply.
                page.DefaultTextStyle(x => x.FontFamily("Segoe UI").Fallback(y => y.FontFamily("Arial")).FontSize(9));

                page.Content().Column(column =>
                {
                    ComposeHeader(column, data);
                    if (data.IsCorrection) ComposeCorrectionData(column, data);
                    ComposeParties(column, data);
                    ComposeDetails(column, data);
                    ComposeLineItems(column, data);
                    ComposeTaxSummary(column, data);
                    if (data.ExtraInfos.Count > 0) ComposeExtraInfo(column, data);
                    ComposeSettlement(column, data);
                    ComposePayment(column, data);
                    ComposeTransactionConditions(column, data);
                    if (data.AdvanceOrder != null) ComposeAdvanceOrder(column, data);
                    if (HasRegistryData(data)) ComposeRegistry(column, data);
                    if (!string.IsNullOrEmpty(data.FooterText)) ComposeFooterInfo(column, data);
                    if (data.Attachments.Count > 0) ComposeAttachments(column, data);
                    ComposeQrPage(column, data, qrCodeImage);
                });

                // The empty RelativeItem pushes the "current / total" page counter into a
                // 100-point box at the right edge of every page.
                page.Footer().Row(row =>
                {
                    row.RelativeItem();
                    row.ConstantItem(100).AlignRight().Text(text =>
                    {
                        text.CurrentPageNumber();
                        text.Span(" / ");
                        text.TotalPages();
                    });
                });
            });
        });
    }

    /// <summary>
    /// Same layout as CreatePdfDocument, except the last page receives two QR images through
    /// ComposeOfflineQrPage.
    /// </summary>
    private Document CreateOfflinePdfDocument(InvoiceData data, byte[] qrCode1, byte[] qrCode2)
    {
        return Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(30);
                page.DefaultTextStyle(x => x.FontFamily("Segoe UI").Fallback(y => y.FontFamily("Arial")).FontSize(9));

                page.Content().Column(column =>
                {
                    ComposeHeader(column, data);
                    if (data.IsCorrection) ComposeCorrectionData(column, data);
                    ComposeParties(column, data);
                    ComposeDetails(column, data);
                    ComposeLineItems(column, data);
                    ComposeTaxSummary(column, data);
                    if (data.ExtraInfos.Count > 0) ComposeExtraInfo(column, data);
                    ComposeSettlement(column, data);
                    ComposePayment(column, data);
                    ComposeTransactionConditions(column, data);
                    if (data.AdvanceOrder != null) ComposeAdvanceOrder(column, data);
                    if (HasRegistryData(data)) ComposeRegistry(column, data);
                    if (!string.IsNullOrEmpty(data.FooterText)) ComposeFooterInfo(column, data);
                    if (data.Attachments.Count > 0) ComposeAttachments(column, data);
                    ComposeOfflineQrPage(column, data, qrCode1, qrCode2);
                });

                page.Footer().Row(row =>
                {
                    row.RelativeItem();
                    row.ConstantItem(100).AlignRight().Text(text =>
                    {
                        text.CurrentPageNumber();
                        text.Span(" / ");
                        text.TotalPages();
                    });
                });
            });
        });
    }

    /// <summary>
    /// Same layout again, but without any QR page.
    /// </summary>
    private Document CreatePreviewPdfDocument(InvoiceData data)
    {
        return Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(30);
                page.DefaultTextStyle(x => x.FontFamily("Segoe UI").Fallback(y => y.FontFamily("Arial")).FontSize(9));

                page.Content().Column(column =>
                {
                    ComposeHeader(column, data);
                    if (data.IsCorrection) ComposeCorrectionData(column, data);
                    ComposeParties(column, data);
                    ComposeDetails(column, data);
                    ComposeLineItems(column, data);
                    ComposeTaxSummary(column, data);
                    if (data.ExtraInfos.Count > 0) ComposeExtraInfo(column, data);
                    ComposeSettlement(column, data);
                    ComposePayment(column, data);
                    ComposeTransactionConditions(column, data);
                    if (data.AdvanceOrder != null) ComposeAdvanceOrder(column, data);
                    if (HasRegistryData(data)) ComposeRegistry(column, data);
                    if (!string.IsNullOrEmpty(data.FooterText)) ComposeFooterInfo(column, data);
                    if (data.Attachments.Count > 0) ComposeAttachments(column, data);
                });

                page.Footer().Row(row =>
                {
                    row.RelativeItem();
                    row.ConstantItem(100).AlignRight().Text(text =>
                    {
                        text.CurrentPageNumber();
                        text.Span(" / ");
                        text.TotalPages();
                    });
                });
            });
        });
    }

    /// <summary>
    /// Title on the left and the number block in a fixed 280-point column on the right. The invoice
    /// type code is translated through MapInvoiceTypeName.
    /// </summary>
    private void ComposeHeader(ColumnDescriptor column, InvoiceData data)
    {
        column.Item().Row(row =>
        {
            row.RelativeItem().Column(col =>
            {
                // A preview gets a two-line pre-submission title instead of the system name.
                if (data.IsPreview)
                {
                    col.Item().Text("Wizualizacja faktury").FontSize(18).Bold();
                    col.Item().Text("przed wysyłką do KSeF").FontSize(18).Bold();
                }
                else
                {
                    col.Item().Text("Krajowy System e-Faktur").FontSize(18).Bold();
                }
            });

            row.ConstantItem(280).AlignRight().Column(col =>
            {
                col.Item().AlignRight().Text("Numer Faktury:").FontSize(9);
                col.Item().AlignRight().Text(data.InvoiceNumber).FontSize(18).Bold();
                col.Item().AlignRight().Text(MapInvoiceTypeName(data.InvoiceType)).FontSize(9);
                // A preview has no KSeF number yet, so it prints "brak" instead of
                // data.KsefNumber.
                col.Item().AlignRight().Text(data.IsPreview ? "Numer KSEF: brak" : "Numer KSEF:" + data.KsefNumber).FontSize(8);
            });
        });

        // An empty padded item that adds space before the next section.
        column.Item().PaddingTop(10);
    }

    #endregion
}
