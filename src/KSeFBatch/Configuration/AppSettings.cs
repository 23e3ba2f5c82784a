/*
 * Settings that IOptions<AppSettings> binds from configuration. PublicKeyCache reads the active
 * environment, the cache folder and the public keys that configuration holds per environment.
 */
using System;
using System.Collections.Generic;

namespace KSeFBatch.Configuration;

public class AppSettings
{
    public KSeFSettings KSeF { get; set; } = new KSeFSettings();
}

public class KSeFSettings
{
    public string ActiveEnvironment { get; set; } = string.Empty;

    public PublicKeysSettings PublicKeys { get; set; } = new PublicKeysSettings();
}

public class PublicKeysSettings
{
    /// <summary>
    /// Cache folder, relative to the application's base directory.
    /// </summary>
    public string CachePath { get; set; } = string.Empty;

    /// <summary>
    /// Public keys (PEM) by environment name, in any letter case.
    /// </summary>
    public Dictionary<string, string> Keys { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    public string? GetCachedKey(string environment)
    {
        return Keys.TryGetValue(environment, out var key) ? key : null;
    }
}
