using KSeFBatch.Configuration;
using KSeFBatch.Services;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Xunit;

namespace KSeFBatch.Tests;

/// <summary>
/// Tests where PublicKeyCache reads and writes PEM keys. Each test class instance gets its own
/// temporary folder, and xUnit creates a new instance for each test, so file state never leaks
/// between tests. Dispose deletes that folder afterwards. Keys given in settings are checked
/// against keys saved as cache files, and the file names follow the pattern
/// publickey_{environment}_{purpose}.pem in lower case.
/// </summary>
public class PublicKeyCacheTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "ksef-keys-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
    }

    /// <summary>
    /// Builds the cache from fresh settings with "Test" as the active environment. Calls that omit
    /// the environment act on "Test".
    /// </summary>
    private PublicKeyCache Cache(string cachePath, params (string Environment, string Key)[] keys)
    {
        var settings = new AppSettings();
        settings.KSeF.ActiveEnvironment = "Test";
        settings.KSeF.PublicKeys.CachePath = cachePath;
        foreach (var (environment, key) in keys)
            settings.KSeF.PublicKeys.Keys[environment] = key;
        return new PublicKeyCache(Options.Create(settings), NullLogger<PublicKeyCache>.Instance);
    }

    [Fact]
    public async Task Returns_settings_key_first_then_cache_file()
    {
        var cache = Cache(_folder, ("test", "CONFIG KEY"));
        // Creating the cache alone creates the folder.
        Assert.True(Directory.Exists(_folder));

        // Environment names are lower-cased in file names and matched without regard to case. A
        // key saved as "Prod" is read back as "PROD", and the settings key stored under "test"
        // serves the active "Test".
        await cache.SavePublicKeyAsync("Prod", "PROD KEY");
        await cache.SavePublicKeyAsync("FILE KEY");

        Assert.Equal("PROD KEY", File.ReadAllText(Path.Combine(_folder, "publickey_prod_kseftokenencryption.pem")));
        Assert.Equal("FILE KEY", File.ReadAllText(Path.Combine(_folder, "publickey_test_kseftokenencryption.pem")));
        Assert.Equal("PROD KEY", cache.GetCachedPublicKey("PROD"));
        // When both a settings key and a cache file exist, the settings key wins.
        Assert.Equal("CONFIG KEY", cache.GetCachedPublicKey());
        Assert.True(cache.HasCachedKey("Prod"));
        Assert.False(cache.HasCachedKey("Demo"));
    }

    [Fact]
    public async Task Settings_key_serves_only_token_encryption_and_blank_keys_are_not_saved()
    {
        var cache = Cache(_folder, ("Test", "CONFIG KEY"));

        // A save under a purpose other than token encryption is not served by the settings key.
        await cache.SavePublicKeyAsync("Test", "FILE KEY", "SymmetricKeyEncryption");
        // Blank keys are ignored, so this whitespace save leaves "FILE KEY" in place and the
        // "Demo" save creates no file.
        await cache.SavePublicKeyAsync("Test", "   ", "SymmetricKeyEncryption");
        await cache.SavePublicKeyAsync("Demo", "");

        Assert.Equal("FILE KEY", cache.GetCachedPublicKey("Test", "SymmetricKeyEncryption"));
        Assert.False(cache.HasCachedKey("Demo"));
        Assert.Null(cache.GetCachedPublicKey("Demo"));
    }

    [Fact]
    public void Whitespace_cache_file_gives_no_key_though_the_file_counts()
    {
        var cache = Cache(_folder);
        File.WriteAllText(Path.Combine(_folder, "publickey_test_kseftokenencryption.pem"), "  \n");

        // HasCachedKey checks only that the file exists, while GetCachedPublicKey treats
        // whitespace-only content as no key.
        Assert.Null(cache.GetCachedPublicKey());
        Assert.True(cache.HasCachedKey());
    }

    [Fact]
    public void Relative_cache_path_resolves_against_the_base_directory()
    {
        var relative = "keys-" + Guid.NewGuid().ToString("N");
        var expected = Path.Combine(AppContext.BaseDirectory, relative);
        try
        {
            // This folder lies outside _folder, so the finally block must delete it itself.
            Cache(relative);
            Assert.True(Directory.Exists(expected));
        }
        finally
        {
            Directory.Delete(expected, true);
        }
    }
}
