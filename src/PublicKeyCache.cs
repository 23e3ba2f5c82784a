/*
 * Finds the service's public key for an environment and usage, first from configuration and then
 * from a PEM file in a cache folder. It also saves keys obtained elsewhere to that folder. The
 * folder path is resolved and created once in the constructor, so a folder that cannot be created
 * makes construction fail rather than a later read. Read and write errors are logged and not
 * rethrown: a failed read returns null, and a failed save just leaves the file unwritten.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using KSeFBatch.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace KSeFBatch.Services;

public class PublicKeyCache
{
    private readonly ILogger<PublicKeyCache> _logger;
    private readonly AppSettings _settings;
    private readonly string _cachePath;

    public PublicKeyCache(IOptions<AppSettings> settings, ILogger<PublicKeyCache> logger)
    {
        _settings = settings.Value;
        _logger = logger;
        _cachePath = GetFullPath(_settings.KSeF.PublicKeys.CachePath);
        
        // Ensure directory exists on startup
        EnsureCacheDirectoryExists();
    }

    private string GetFullPath(string relativePath)
    {
        // A relative path resolves against the application's base directory, not the current
        // directory. A rooted configured path is used as it is, because Path.Combine drops the
        // earlier parts when a later part is rooted.
        return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, relativePath));
    }

    private void EnsureCacheDirectoryExists()
    {
        if (!Directory.Exists(_cachePath))
        {
            Directory.CreateDirectory(_cachePath);
            _logger.LogInformation("Created public keys cache directory: {Path}", _cachePath);
        }
    }

    public string? GetCachedPublicKey()
    {
        return GetCachedPublicKey(_settings.KSeF.ActiveEnvironment, "KsefTokenEncryption");
    }

    public string? GetCachedPublicKey(string environment, string usageType = "KsefTokenEncryption")
    {
        // 1. First try config/appsettings for known public keys
        // Note: Config keys usually default to KsefTokenEncryption or don't specify usage.
        // We will assume config keys are correct if they match the environment.
        if (usageType == "KsefTokenEncryption")
        {
            var key = _settings.KSeF.PublicKeys.GetCachedKey(environment);
            if (!string.IsNullOrEmpty(key))
            {
                _logger.LogDebug("Using public key from config for {Environment}", environment);
                return key;
            }
        }

        // 2. Try to load from disk
        var filePath = GetKeyFilePath(environment, usageType);
        if (File.Exists(filePath))
        {
            try
            {
                var key = File.ReadAllText(filePath);
                // A file holding only whitespace counts as having no key, and the lookup falls
                // through to null.
                if (!string.IsNullOrWhiteSpace(key))
                {
                    _logger.LogInformation("Loaded {UsageType} public key from cache file for {Environment}", usageType, environment);
                    return key;
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to read cached {UsageType} public key for {Environment}", usageType, environment);
            }
        }

        return null;
    }

    public async Task SavePublicKeyAsync(string publicKey, CancellationToken cancellationToken = default)
    {
        await SavePublicKeyAsync(_settings.KSeF.ActiveEnvironment, publicKey, "KsefTokenEncryption", cancellationToken);
    }
    
    public async Task SavePublicKeyAsync(string environment, string publicKey, string usageType = "KsefTokenEncryption", CancellationToken cancellationToken = default)
    {
        // Blank keys are ignored, so an existing cache file is never overwritten with an empty
        // key.
        if (string.IsNullOrWhiteSpace(publicKey))
            return;

        var filePath = GetKeyFilePath(environment, usageType);
        
        try
        {
            // Creates the folder again in case it was removed after startup.
            EnsureCacheDirectoryExists();
            await File.WriteAllTextAsync(filePath, publicKey, cancellationToken);
            _logger.LogInformation("Saved {UsageType} public key to cache for {Environment}: {Path}", usageType, environment, filePath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save {UsageType} public key to cache for {Environment}", usageType, environment);
        }
    }

    private string GetKeyFilePath(string environment, string usageType = "KsefTokenEncryption")
    {
        // Both parts are lowercased. For example, environment Test with the default usage gives
        // publickey_test_ksefTokenencryption.pem, so differences in letter case map to the same
        // file.
        return Path.Combine(_cachePath, $"publickey_{environment.ToLowerInvariant()}_{usageType.ToLowerInvariant()}.pem");
    }
    
    public bool HasCachedKey()
    {
        return HasCachedKey(_settings.KSeF.ActiveEnvironment, "KsefTokenEncryption");
    }
    
    public bool HasCachedKey(string environment, string usageType = "KsefTokenEncryption")
    {
        // Check config for Encryption keys
        if (usageType == "KsefTokenEncryption" && !string.IsNullOrEmpty(_settings.KSeF.PublicKeys.GetCachedKey(environment)))
            return true;
            
        // This only checks that the file exists, so a whitespace-only file reports true here while
        // GetCachedPublicKey returns null for it.
        return File.Exists(GetKeyFilePath(environment, usageType));
    }
}
