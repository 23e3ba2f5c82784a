/*
 * Provides SHA-256 ECDSA signing and verification that read and write signatures as the
 * fixed-length r|s concatenation rather than DER. The description class is the entry point.
 * CreateDigest gives the hash algorithm, and CreateFormatter or CreateDeformatter wraps a given
 * ECDsa key in the matching formatter. The caller hashes the data itself and hands only the digest
 * to CreateSignature or VerifySignature, so both sides must use SHA-256.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace KSeFBatch.Services;

/// <summary>
/// Formatter podpisu ECDSA dla WebCrypto kompatybilności
/// Format: IEEE P1363 (r|s concatenation) zamiast ASN.1 DER
/// </summary>
public class ECDsaCryptoSignatureFormatter : SignatureDescription
{
    public ECDsaCryptoSignatureFormatter()
    {
        // These are assembly-qualified type names, not algorithm identifiers. The hash itself
        // comes from CreateDigest below.
        KeyAlgorithm = typeof(ECDsa).AssemblyQualifiedName;
        DigestAlgorithm = "SHA256";
        FormatterAlgorithm = typeof(ECDsaSignatureFormatter).AssemblyQualifiedName;
        DeformatterAlgorithm = typeof(ECDsaSignatureDeformatter).AssemblyQualifiedName;
    }

    public override HashAlgorithm CreateDigest()
    {
        return SHA256.Create();
    }

    public override AsymmetricSignatureFormatter CreateFormatter(AsymmetricAlgorithm key)
    {
        // Any non-ECDsa key, such as RSA, is rejected here with ArgumentException before a
        // formatter is built.
        if (key is ECDsa ecdsa)
        {
            var formatter = new ECDsaSignatureFormatter(ecdsa);
            formatter.SetHashAlgorithm("SHA256");
            return formatter;
        }
        throw new ArgumentException("Key must be ECDsa", nameof(key));
    }

    public override AsymmetricSignatureDeformatter CreateDeformatter(AsymmetricAlgorithm key)
    {
        if (key is ECDsa ecdsa)
        {
            var deformatter = new ECDsaSignatureDeformatter(ecdsa);
            deformatter.SetHashAlgorithm("SHA256");
            return deformatter;
        }
        throw new ArgumentException("Key must be ECDsa", nameof(key));
    }
}

/// <summary>
/// ECDSA Signature Formatter using IEEE P1363 format (concatenated r|s)
/// instead of ASN.1 DER format
/// </summary>
public class ECDsaSignatureFormatter : AsymmetricSignatureFormatter
{
    private ECDsa? _key;

    public ECDsaSignatureFormatter() { }

    public ECDsaSignatureFormatter(ECDsa key)
    {
        _key = key;
    }

    public override void SetKey(AsymmetricAlgorithm key)
    {
        _key = key as ECDsa ?? throw new ArgumentException("Key must be ECDsa", nameof(key));
    }

    /// <summary>
    /// This only validates the name and stores nothing. Any name containing SHA256 in any letter
    /// case passes, and the hash that gets signed is whatever digest the caller supplies.
    /// </summary>
    public override void SetHashAlgorithm(string strName)
    {
        if (!strName.Equals("SHA256", StringComparison.OrdinalIgnoreCase) && 
            !strName.Contains("SHA256", StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("Only SHA256 is supported", nameof(strName));
        }
    }

    public override byte[] CreateSignature(byte[] rgbHash)
    {
        if (_key == null)
            throw new InvalidOperationException("Key not set");

        // rgbHash must already be a digest, because SignHash does not hash again. The result is r
        // and s, each padded to the curve's field size, so on P-256 it is always 64 bytes, while a
        // DER signature varies in length.
        return _key.SignHash(rgbHash, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
    }
}

/// <summary>
/// ECDSA Signature Deformatter using IEEE P1363 format (concatenated r|s)
/// </summary>
public class ECDsaSignatureDeformatter : AsymmetricSignatureDeformatter
{
    private ECDsa? _key;

    public ECDsaSignatureDeformatter() { }

    public ECDsaSignatureDeformatter(ECDsa key)
    {
        _key = key;
    }

    public override void SetKey(AsymmetricAlgorithm key)
    {
        _key = key as ECDsa ?? throw new ArgumentException("Key must be ECDsa", nameof(key));
    }

    public override void SetHashAlgorithm(string strName)
    {
        if (!strName.Equals("SHA256", StringComparison.OrdinalIgnoreCase) && 
            !strName.Contains("SHA256", StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("Only SHA256 is supported", nameof(strName));
        }
    }

    public override bool VerifySignature(byte[] rgbHash, byte[] rgbSignature)
    {
        if (_key == null)
            throw new InvalidOperationException("Key not set");

        // This expects the same fixed-length r|s layout that CreateSignature produces, so a
        // DER-encoded signature must be converted before it is passed here.
        return _key.VerifyHash(rgbHash, rgbSignature, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
    }
}
