/*
 * Runs InvoicePdfGenerator on a sample invoice XML that sits beside the test assembly, then reads
 * each output back to check it. PdfPig extracts each page's text, link targets and images, and
 * ZXing decodes the images as QR codes. Variants of the sample are made by editing the loaded XML
 * and saving a copy before generating. Expected verification links are rebuilt here from the
 * file's own SHA-256, so PDF links, QR codes and the PNG are all compared with one independently
 * computed value. A ListLogger captures the generator's log entries so that failure tests can
 * check what was logged.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using KSeFBatch.Services;
using Microsoft.Extensions.Logging;
using SkiaSharp;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using Xunit;
using ZXing;
using ZXing.Common;
using ZXing.QrCode;

namespace KSeFBatch.Tests;

public class InvoicePdfGeneratorTests : IDisposable
{
    private const string Nip = "5261040828";
    private const string KsefNumber = "5261040828-20260201-0100A0B1C2D3-4F";
    private const string QrHost = "https://qr-test.ksef.mf.gov.pl";
    private static readonly string Sample = Path.Combine(AppContext.BaseDirectory, "sample-invoice.xml");
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own temporary folder, and
    /// Dispose deletes that folder recursively afterwards.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("ksef-pdf-").FullName;
    private readonly ListLogger<InvoicePdfGenerator> _log = new();
    private readonly InvoicePdfGenerator _generator;

    public InvoicePdfGeneratorTests() => _generator = new InvoicePdfGenerator(_log);

    public void Dispose() => Directory.Delete(_folder, true);

    private string Output(string name) => Path.Combine(_folder, name);

    private static string VerificationUrl(string xml)
    {
        // Base64url without padding of the SHA-256 of the file's raw bytes. '+' and '/' become '-'
        // and '_', and the trailing '=' is dropped, so the 32 hash bytes give 43 characters. The
        // host, NIP and date 01-02-2026 are fixed to what the sample invoice must produce.
        var hash = Convert.ToBase64String(SHA256.HashData(File.ReadAllBytes(xml))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        return $"{QrHost}/invoice/{Nip}/01-02-2026/{hash}";
    }

    private sealed record PdfPage(string Text, List<string> Links, List<string> QrCodes);

    /// <summary>Each page's text (whitespace runs as one space), link targets and decoded QR codes.</summary>
    private static List<PdfPage> Read(string pdf)
    {
        using var document = PdfDocument.Open(pdf);
        // Collapsing whitespace runs to one space lets the assertions match phrases however the
        // extractor splits lines and gaps.
        return document.GetPages().Select(page => new PdfPage(
            Regex.Replace(ContentOrderTextExtractor.GetText(page), @"\s+", " "),
            page.GetHyperlinks().Select(link => link.Uri).ToList(),
            page.GetImages().Select(image => image.TryGetPng(out var png) ? DecodeQr(png) : "").ToList())).ToList();
    }

    private static string DecodeQr(byte[] png)
    {
        using var bitmap = SKBitmap.Decode(png);
        // Averages red, green and blue into one byte per pixel, so ZXing can read the bitmap as
        // Gray8 luminance before HybridBinarizer thresholds it.
        var gray = bitmap.Pixels.Select(p => (byte)((p.Red + p.Green + p.Blue) / 3)).ToArray();
        var source = new RGBLuminanceSource(gray, bitmap.Width, bitmap.Height, RGBLuminanceSource.BitmapFormat.Gray8);
        return new QRCodeReader().decode(new BinaryBitmap(new HybridBinarizer(source))).Text;
    }

    /// <summary>
    /// The change receives the root's namespace and its Fa element, so any added element must be
    /// named ns plus its local name to land in the invoice's namespace. Every call overwrites the
    /// same changed.xml in the test folder.
    /// </summary>
    private string SampleChangedBy(Action<XNamespace, XElement> change)
    {
        var document = XDocument.Load(Sample);
        var ns = document.Root!.Name.Namespace;
        change(ns, document.Root.Element(ns + "Fa")!);
        var path = Output("changed.xml");
        document.Save(path);
        return path;
    }

    [Fact]
    public async Task Preview_shows_the_filled_sections_and_no_qr_page()
    {
        await _generator.GeneratePreviewPdfAsync(Sample, Output("preview.pdf"));

        var pages = Read(Output("preview.pdf"));
        var text = string.Join(" ", pages.Select(p => p.Text));
        // Each string is matched anywhere in the text of all pages joined together, so neither
        // order nor page placement is checked. The rate rows add up to the total: 1 230,00 +
        // 216,00 + 52,50 = 1 498,50. "1 / 1" is the footer's page number over page count, as in
        // the long-invoice test.
        foreach (var expected in new[]
        {
            "Wizualizacja faktury przed wysyłką do KSeF", "Numer KSEF: brak", "FV/2026/02/001", "Faktura podstawowa",
            "Sprzedawca", "Nazwa: Przykładowa Spółka z o.o.", "ul. Marszałkowska 10 lok. 4", "faktury@przyklad.pl",
            "Nabywca", "NIP: 7740001454", "Nazwa: Żółta Łódź S.A.", "80-831 Gdańsk",
            "Szczegóły", "01.02.2026", "31.01.2026", "Miejsce wystawienia: Warszawa",
            "Pozycje", "Faktura wystawiona w cenach netto w walucie PLN", "Usługa wdrożenia systemu fakturowania", "godz.",
            "Podręcznik użytkownika (wydanie drukowane)", "Prenumerata czasopisma branżowego", "Kwota należności ogółem: 1 498,50 PLN",
            "Podsumowanie stawek podatku", "23% lub 22% 1 000,00 230,00 1 230,00", "8% lub 7% 200,00 16,00 216,00", "5% 50,00 2,50 52,50",
            "Płatność", "Informacja o płatności: Brak zapłaty", "Forma płatności: Przelew", "15.02.2026",
            "Numer rachunku bankowego", "61109010140000071219812874", "Bank Przykładowy S.A.", "1 / 1"
        })
            Assert.Contains(expected, text);
        // A preview carries no KSeF verification section, so no link and no image may appear on
        // any page.
        Assert.DoesNotContain("Sprawdź, czy Twoja faktura", text);
        Assert.All(pages, p => Assert.Empty(p.Links));
        Assert.All(pages, p => Assert.Empty(p.QrCodes));
    }

    [Fact]
    public async Task Invoice_pdf_shows_the_ksef_number_and_ends_with_the_qr_code_and_link()
    {
        await _generator.GeneratePdfAsync(Sample, KsefNumber, Output("invoice.pdf"), QrHost);

        var pages = Read(Output("invoice.pdf"));
        Assert.Contains("Krajowy System e-Faktur", pages[0].Text);
        Assert.Contains("Numer KSEF:" + KsefNumber, pages[0].Text);
        var last = pages[^1];
        Assert.Contains("Sprawdź, czy Twoja faktura znajduje się w KSeF!", last.Text);
        Assert.Contains("Wytworzona w: KSeFBatch", last.Text);
        // The link and the decoded QR code must each be exactly the one verification URL, and
        // every earlier page must be free of images.
        Assert.Equal([VerificationUrl(Sample)], last.Links);
        Assert.Equal([VerificationUrl(Sample)], last.QrCodes);
        Assert.All(pages[..^1], p => Assert.Empty(p.QrCodes));
    }

    [Theory]
    [InlineData("ECDsa")]
    [InlineData("RSA")]
    public async Task Offline_pdf_adds_a_certificate_qr_code_signed_by_the_offline_key(string keyType)
    {
        using AsymmetricAlgorithm key = keyType == "RSA" ? RSA.Create(2048) : ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The RSA certificate uses PSS padding, which is also the padding the signature is
        // verified with below.
        var request = key is RSA rsa
            ? new CertificateRequest("CN=Offline", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pss)
            : new CertificateRequest("CN=Offline", (ECDsa)key, HashAlgorithmName.SHA256);
        using var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));

        await _generator.GenerateOfflinePdfAsync(Sample, Output("offline.pdf"), certificate, key, QrHost);

        var last = Read(Output("offline.pdf"))[^1];
        Assert.Contains("Faktura wystawiona w trybie offline", last.Text);
        Assert.Contains("OFFLINE", last.Text);
        Assert.Contains("CERTYFIKAT", last.Text);
        var hash = VerificationUrl(Sample).Split('/')[^1];
        // The signed path has no scheme. It is built from host, "certificate/Nip", the NIP twice,
        // the certificate serial and the invoice hash, and the signature covers the UTF-8 bytes of
        // exactly this string.
        var signedPath = $"qr-test.ksef.mf.gov.pl/certificate/Nip/{Nip}/{Nip}/{certificate.SerialNumber}/{hash}";
        Assert.Equal(2, last.Links.Count);
        Assert.Equal(VerificationUrl(Sample), last.Links[0]);
        Assert.StartsWith($"https://{signedPath}/", last.Links[1]);
        // The QR codes must match the links in order: first the plain verification URL, then the
        // certificate URL.
        Assert.Equal(last.Links, last.QrCodes);
        // The last segment is base64url. Mapping '-' and '_' back and padding to a multiple of
        // four restores standard Base64. For example, a 256-byte RSA-2048 signature is 342
        // characters unpadded, and (342 + 3) / 4 * 4 = 344 adds two '='.
        var signatureText = last.Links[1].Split('/')[^1].Replace('-', '+').Replace('_', '/');
        var signature = Convert.FromBase64String(signatureText.PadRight((signatureText.Length + 3) / 4 * 4, '='));
        var data = Encoding.UTF8.GetBytes(signedPath);
        // ECDSA is checked in IEEE P1363 form (r followed by s, 64 bytes for P-256), not DER, so
        // the generator has to sign in that format.
        Assert.True(key is RSA
            ? certificate.GetRSAPublicKey()!.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss)
            : certificate.GetECDsaPublicKey()!.VerifyData(data, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
    }

    [Fact]
    public async Task Offline_pdf_with_another_key_type_is_logged_and_rethrown()
    {
        // The certificate is valid, but the signing key passed in is DSA, which is neither RSA nor
        // ECDsa. The test expects an error entry carrying the NotSupportedException, the exception
        // rethrown, and no PDF left in the folder.
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var certificate = new CertificateRequest("CN=Offline", ecdsa, HashAlgorithmName.SHA256)
            .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        using var dsa = DSA.Create(1024);

        await Assert.ThrowsAsync<NotSupportedException>(() =>
            _generator.GenerateOfflinePdfAsync(Sample, Output("offline.pdf"), certificate, dsa, QrHost));

        Assert.Contains(_log.Entries, e => e.Level == LogLevel.Error && e.Exception is NotSupportedException);
        Assert.False(File.Exists(Output("offline.pdf")));
    }

    [Fact]
    public async Task Qr_png_encodes_the_verification_url()
    {
        await _generator.GenerateQrPngAsync(Sample, Output("qr.png"), QrHost);

        Assert.Equal(VerificationUrl(Sample), DecodeQr(File.ReadAllBytes(Output("qr.png"))));
    }

    [Fact]
    public async Task Correction_invoice_shows_the_corrected_invoice_section()
    {
        // The sample is turned into a KOR invoice. The expected text maps TypKorekty 2 to "Korekta
        // skutkująca w dacie wystawienia korekty", NrKSeF 1 to "Faktura korygowana 1" and the date
        // 2026-01-15 to 15.01.2026.
        var xml = SampleChangedBy((ns, fa) =>
        {
            var type = fa.Element(ns + "RodzajFaktury")!;
            type.Value = "KOR";
            type.AddAfterSelf(
                new XElement(ns + "PrzyczynaKorekty", "Błędna cena jednostkowa"),
                new XElement(ns + "TypKorekty", "2"),
                new XElement(ns + "DaneFaKorygowanej",
                    new XElement(ns + "DataWystFaKorygowanej", "2026-01-15"),
                    new XElement(ns + "NrFaKorygowanej", "FV/2026/01/007"),
                    new XElement(ns + "NrKSeF", "1"),
                    new XElement(ns + "NrKSeFFaKorygowanej", "5261040828-20260115-0100A0B1C2D3-11")));
        });

        await _generator.GeneratePreviewPdfAsync(xml, Output("kor.pdf"));

        var text = string.Join(" ", Read(Output("kor.pdf")).Select(p => p.Text));
        foreach (var expected in new[]
        {
            "Faktura korygująca", "Dane faktury korygowanej", "Przyczyna korekty: Błędna cena jednostkowa",
            "Typ korekty: Korekta skutkująca w dacie wystawienia korekty", "Faktura korygowana 1", "Data wystawienia: 15.01.2026",
            "Numer: FV/2026/01/007", "Numer KSeF: 5261040828-20260115-0100A0B1C2D3-11"
        })
            Assert.Contains(expected, text);
    }

    [Fact]
    public async Task Seller_status_code_shows_the_taxpayers_legal_status()
    {
        // Podmiot1 is a sibling of Fa, reached through Parent, and the status element is appended
        // at its end. Code 3 must read "Stan upadłości".
        var xml = SampleChangedBy((ns, fa) =>
            fa.Parent!.Element(ns + "Podmiot1")!.Add(new XElement(ns + "StatusInfoPodatnika", "3")));

        await _generator.GeneratePreviewPdfAsync(xml, Output("status.pdf"));

        Assert.Contains("Status: Stan upadłości", Read(Output("status.pdf"))[0].Text);
    }

    [Fact]
    public async Task Gross_prices_are_shown_as_gross()
    {
        // Only the first line is switched to gross: ReplaceWith keeps each element's position
        // while swapping P_9A for P_9B and P_11 for P_11A. 123,00 × 10 gives the expected 1
        // 230,00.
        var xml = SampleChangedBy((ns, fa) =>
        {
            var line = fa.Element(ns + "FaWiersz")!;
            line.Element(ns + "P_9A")!.ReplaceWith(new XElement(ns + "P_9B", "123.00"));
            line.Element(ns + "P_11")!.ReplaceWith(new XElement(ns + "P_11A", "1230.00"));
        });

        await _generator.GeneratePreviewPdfAsync(xml, Output("gross.pdf"));

        var text = Read(Output("gross.pdf"))[0].Text;
        Assert.Contains("Faktura wystawiona w cenach brutto w walucie PLN", text);
        Assert.Contains("Cena jedn. brutto", text);
        Assert.Contains("Wartość sprzedaży brutto", text);
        Assert.Contains("Usługa wdrożenia systemu fakturowania 123,00 10 godz. 23% 1 230,00", text);
    }

    [Fact]
    public async Task Long_invoice_continues_on_following_pages()
    {
        var xml = SampleChangedBy((ns, fa) =>
        {
            var line = fa.Element(ns + "FaWiersz")!;
            // Counts from 60 down to 4 (57 copies of the first line), each placed after the
            // current last line, so the names run 60, 59 … 4 in document order.
            for (var n = 60; n > 3; n--)
            {
                var copy = new XElement(line);
                copy.Element(ns + "P_7")!.Value = $"Pozycja numer {n}";
                fa.Elements(ns + "FaWiersz").Last().AddAfterSelf(copy);
            }
        });

        await _generator.GeneratePdfAsync(xml, KsefNumber, Output("long.pdf"), QrHost);

        var pages = Read(Output("long.pdf"));
        Assert.True(pages.Count >= 3);
        for (var n = 0; n < pages.Count; n++)
            Assert.Contains($"{n + 1} / {pages.Count}", pages[n].Text);
        var content = string.Join(" ", pages[..^1].Select(p => p.Text));
        // The trailing space keeps "Pozycja numer 6" from being satisfied by "Pozycja numer 60".
        // Only pages before the last are searched, because the last page must begin with the
        // verification section.
        for (var n = 4; n <= 60; n++)
            Assert.Contains($"Pozycja numer {n} ", content);
        Assert.Contains("Płatność", content);
        Assert.StartsWith("Sprawdź, czy Twoja faktura", pages[^1].Text.TrimStart());
    }

    [Fact]
    public async Task Missing_xml_file_is_logged_and_rethrown()
    {
        var missing = Output("missing.xml");

        await Assert.ThrowsAsync<FileNotFoundException>(() => _generator.GeneratePdfAsync(missing, KsefNumber, Output("a.pdf")));
        await Assert.ThrowsAsync<FileNotFoundException>(() => _generator.GeneratePreviewPdfAsync(missing, Output("b.pdf")));

        // Each of the two calls must log exactly one error carrying the FileNotFoundException
        // before rethrowing it.
        Assert.Equal(2, _log.Entries.Count(e => e.Level == LogLevel.Error && e.Exception is FileNotFoundException));
    }
}
