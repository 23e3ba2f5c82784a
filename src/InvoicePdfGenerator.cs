using Microsoft.Extensions.Logging;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace KSeFBatch.Services;

/// <summary>
/// Generates invoice PDF (visible) per KSeF Annex 2.
/// </summary>
public partial class InvoicePdfGenerator
{
    private readonly ILogger<InvoicePdfGenerator> _logger;

    public InvoicePdfGenerator(ILogger<InvoicePdfGenerator> logger)
    {
        _logger = logger;
        QuestPDF.Settings.License = LicenseType.Community;
    }

    /// <summary>
    /// Generates a visible invoice PDF from invoice XML and KSeF number.
    /// </summary>
    public async Task GeneratePdfAsync(
        string invoiceXmlPath,
        string ksefNumber,
        string outputPdfPath,
        string qrHost = "https://qr.ksef.mf.gov.pl")
    {
        try
        {
            _logger.LogInformation("Generating PDF for invoice: {KsefNumber}", ksefNumber);

            var invoiceData = await ParseInvoiceXmlAsync(invoiceXmlPath);
            invoiceData.KsefNumber = ksefNumber;

            // Compute invoice hash for verification URL (Base64 URL-safe)
            var xmlBytes = await File.ReadAllBytesAsync(invoiceXmlPath);
            var hashBase64Url = ComputeHashBase64Url(xmlBytes);
            var issueDateForUrl = FormatDateForUrl(invoiceData.IssueDate);
            invoiceData.VerificationUrl = $"{qrHost}/invoice/{invoiceData.Seller.NIP}/{issueDateForUrl}/{hashBase64Url}";

            // Generate QR code for verification URL
            var qrBytes = GenerateQrCodeFromUrl(invoiceData.VerificationUrl);

            var document = CreatePdfDocument(invoiceData, qrBytes);
            document.GeneratePdf(outputPdfPath);

            _logger.LogInformation("PDF generated: {Path}", outputPdfPath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to generate PDF for invoice: {KsefNumber}", ksefNumber);
            throw;
        }
    }

    /// <summary>
    /// Generates a PREVIEW PDF from the invoice XML (no KSeF number).
    /// </summary>
    public async Task GeneratePreviewPdfAsync(string invoiceXmlPath, string outputPdfPath)
    {
        try
        {
            _logger.LogInformation("Generating preview PDF for: {Path}", invoiceXmlPath);

            var invoiceData = await ParseInvoiceXmlAsync(invoiceXmlPath);
            invoiceData.IsPreview = true;
            invoiceData.KsefNumber = "";
            invoiceData.VerificationUrl = "";

            var document = CreatePreviewPdfDocument(invoiceData);
            document.GeneratePdf(outputPdfPath);

            _logger.LogInformation("Preview PDF generated: {Path}", outputPdfPath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to generate preview PDF for: {Path}", invoiceXmlPath);
            throw;
        }
    }

    /// <summary>
    /// Generates a visible invoice PDF (KOD II — Offline24) per KSeF Annex 2.
    /// QR CODE I = verification URL (same as online), QR CODE II = certificate verification URL (signed).
    /// </summary>
    public async Task GenerateOfflinePdfAsync(
        string invoiceXmlPath,
        string outputPdfPath,
        X509Certificate2 offlineCert,
        AsymmetricAlgorithm privateKey,
        string qrHost)
    {
        try
        {
            _logger.LogInformation("Generating offline PDF for: {Path}", invoiceXmlPath);

            var invoiceData = await ParseInvoiceXmlAsync(invoiceXmlPath);

            // For offline mode: no KSeF number (not yet assigned)
            invoiceData.KsefNumber = "";

            // Compute invoice hash (Base64 URL-safe) for QR CODE I verification URL
            var xmlBytes = await File.ReadAllBytesAsync(invoiceXmlPath);
            var hashBase64Url = ComputeHashBase64Url(xmlBytes);

            // QR CODE I = verification URL (same as online mode)
            var issueDateForUrl = FormatDateForUrl(invoiceData.IssueDate);
            invoiceData.VerificationUrl =
                $"{qrHost}/invoice/{invoiceData.Seller.NIP}/{issueDateForUrl}/{hashBase64Url}";
            var qrCodeData = GenerateQrCodeFromUrl(invoiceData.VerificationUrl);

            // QR CODE II = certificate verification URL (signed)
            // Path: {qrHost}/certificate/Nip/{seller NIP}/{seller NIP}/{certificate serial}/{hash, Base64 URL-safe, no padding}/{signature, Base64 URL-safe, no padding}
            var certSerialHex = offlineCert.SerialNumber; // hex-encoded serial number
            var certificateUrl = BuildCertificateVerificationUrl(
                qrHost, invoiceData.Seller.NIP, certSerialHex, hashBase64Url, privateKey);
            invoiceData.CertificateVerificationUrl = certificateUrl;
            var qrCode2Data = GenerateQrCodeFromUrl(certificateUrl);

            var document = CreateOfflinePdfDocument(invoiceData, qrCodeData, qrCode2Data);
            document.GeneratePdf(outputPdfPath);

            _logger.LogInformation("Offline PDF generated: {Path}", outputPdfPath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to generate offline PDF for: {Path}", invoiceXmlPath);
            throw;
        }
    }

    /// <summary>
    /// Compute SHA-256 hash of data and encode as Base64 URL-safe without padding.
    /// </summary>
    private static string ComputeHashBase64Url(byte[] data)
    {
        var hash = SHA256.HashData(data);
        return Convert.ToBase64String(hash)
            .Replace('+', '-')
            .Replace('/', '_')
            .TrimEnd('=');
    }

    /// <summary>
    /// Format date for QR CODE URL: dd-MM-yyyy.
    /// </summary>
    private static string FormatDateForUrl(string issueDate)
    {
        if (DateTime.TryParse(issueDate, out var dt))
            return dt.ToString("dd-MM-yyyy");
        return issueDate; // fallback: original format
    }

    /// <summary>
    /// Build certificate verification URL for KOD II (offline mode).
    /// The Base64 URL-safe signature is appended at the end of the path,
    /// so the signature is part of the URL path itself, not a query parameter.
    /// Path format: {qrHost}/certificate/Nip/{nip}/{nip}/{certSerial}/{hashBase64Url}/{signatureBase64Url}
    /// Signing supports both ECDSA (ES256/P1363) and RSA-PSS (RSAPSS/SHA-256).
    /// </summary>
    private string BuildCertificateVerificationUrl(
        string qrHost, string nip, string certSerialHex, string hashBase64Url, AsymmetricAlgorithm privateKey)
    {
        var basePath = $"{qrHost.Replace("https://", "")}/certificate/Nip/{nip}/{nip}/{certSerialHex}/{hashBase64Url}";
        var pathBytes = Encoding.UTF8.GetBytes(basePath);

        byte[] signatureBytes;
        if (privateKey is ECDsa ecdsa)
        {
            // ECDSA (ES256, P1363 format)
            signatureBytes = ecdsa.SignData(pathBytes, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        else if (privateKey is RSA rsa)
        {
            // RSA-PSS (RSAPSS, SHA-256)
            signatureBytes = rsa.SignData(pathBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        }
        else
        {
            throw new NotSupportedException($"Unsupported key type: {privateKey.GetType().Name}");
        }

        var signatureBase64Url = Convert.ToBase64String(signatureBytes)
            .Replace('+', '-').Replace('/', '_').TrimEnd('=');

        _logger.LogInformation("CODE II signature generated for NIP {NIP}, cert serial {Serial}", nip, certSerialHex);

        return $"https://{basePath}/{signatureBase64Url}";
    }
}
