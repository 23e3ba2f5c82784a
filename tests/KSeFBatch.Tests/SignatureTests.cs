using System.Security.Cryptography;
using KSeFBatch.Services;
using Xunit;

namespace KSeFBatch.Tests;

/// <summary>
/// Tests ECDsaCryptoSignatureFormatter, which supplies a SHA-256 digest, a signing formatter and a
/// verifying deformatter for ECDSA keys. The tests also check that wrong key types, other hash
/// names and missing keys are refused.
/// </summary>
public class SignatureTests
{
    [Fact]
    public void Signs_digest_in_rs_form_that_verifies_only_for_that_digest()
    {
        var description = new ECDsaCryptoSignatureFormatter();
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var digest = description.CreateDigest();
        var hash = digest.ComputeHash("faktura"u8.ToArray());
        // The digest is plain SHA-256 of the input bytes.
        Assert.Equal(SHA256.HashData("faktura"u8), hash);

        var signature = description.CreateFormatter(key).CreateSignature(hash);

        // For P-256, 64 bytes means r and s are each 32 bytes and placed side by side, not
        // DER-encoded.
        Assert.Equal(64, signature.Length);
        // Verification uses a key holding only the public parameters, so the private key is not
        // needed to check.
        using var publicKey = ECDsa.Create(key.ExportParameters(false));
        var deformatter = description.CreateDeformatter(publicKey);
        Assert.True(deformatter.VerifySignature(hash, signature));
        Assert.False(deformatter.VerifySignature(SHA256.HashData("inna"u8), signature));
    }

    [Fact]
    public void Refuses_other_keys_and_hash_names()
    {
        var description = new ECDsaCryptoSignatureFormatter();
        using var rsa = RSA.Create();

        // Any key that is not ECDsa, such as RSA here, throws ArgumentException.
        Assert.Throws<ArgumentException>(() => description.CreateFormatter(rsa));
        Assert.Throws<ArgumentException>(() => description.CreateDeformatter(rsa));
        Assert.Throws<ArgumentException>(() => new ECDsaSignatureFormatter().SetKey(rsa));
        // Only SHA256 is accepted as the hash name, so SHA1 and SHA384 are refused.
        Assert.Throws<ArgumentException>(() => new ECDsaSignatureFormatter().SetHashAlgorithm("SHA1"));
        Assert.Throws<ArgumentException>(() => new ECDsaSignatureDeformatter().SetHashAlgorithm("SHA384"));
    }

    [Fact]
    public void Signing_or_verifying_without_a_key_throws()
    {
        var hash = SHA256.HashData("faktura"u8);

        // Calling before SetKey throws InvalidOperationException rather than returning a result.
        Assert.Throws<InvalidOperationException>(() => new ECDsaSignatureFormatter().CreateSignature(hash));
        Assert.Throws<InvalidOperationException>(() => new ECDsaSignatureDeformatter().VerifySignature(hash, new byte[64]));
    }
}
