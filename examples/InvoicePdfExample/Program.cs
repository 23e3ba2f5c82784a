// Writes preview.pdf, invoice.pdf, qr.png and, given an offline certificate, offline.pdf for one
// FA(3) invoice XML.
// Usage: InvoicePdfExample <invoice.xml> <ksef-number> <output-folder> [<offline.pfx> <password>]
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using KSeFBatch.Services;
using Microsoft.Extensions.Logging.Abstractions;

// Accepts three arguments (no offline output) or five (certificate path and its password); any
// other count prints the usage and exits with code 1.
if (args.Length is not (3 or 5))
{
    Console.Error.WriteLine("Usage: InvoicePdfExample <invoice.xml> <ksef-number> <output-folder> [<offline.pfx> <password>]");
    return 1;
}

var (xml, ksefNumber, output) = (args[0], args[1], args[2]);
// Creates the output folder, including missing parents, before any generator writes into it; an
// existing folder is left as it is.
Directory.CreateDirectory(output);
var generator = new InvoicePdfGenerator(NullLogger<InvoicePdfGenerator>.Instance);

await generator.GeneratePreviewPdfAsync(xml, Path.Combine(output, "preview.pdf"));
await generator.GeneratePdfAsync(xml, ksefNumber, Path.Combine(output, "invoice.pdf"));
await generator.GenerateQrPngAsync(xml, Path.Combine(output, "qr.png"));

if (args.Length == 5)
{
    // Loads the PKCS#12 file with its password, then tries an ECDSA private key before RSA. Both
    // the certificate and the key are disposed when the block ends.
    using var certificate = X509CertificateLoader.LoadPkcs12FromFile(args[3], args[4]);
    using AsymmetricAlgorithm privateKey = (AsymmetricAlgorithm?)certificate.GetECDsaPrivateKey()
        ?? certificate.GetRSAPrivateKey()
        ?? throw new InvalidOperationException("The certificate holds no ECDSA or RSA private key.");
    await generator.GenerateOfflinePdfAsync(xml, Path.Combine(output, "offline.pdf"), certificate, privateKey, "https://qr.ksef.mf.gov.pl");
}

Console.WriteLine($"Written to {Path.GetFullPath(output)}");
return 0;
