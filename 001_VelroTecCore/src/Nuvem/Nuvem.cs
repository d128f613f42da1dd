namespace VelroTec.Core.Nuvem;

using VelroTec.Core.Nucleo;

/// <summary>Where the cloud is, and its public key; the shipped one, replaced only for a build for development.</summary>
public sealed record CloudConfig(Uri Url, string AnonKey)
{
    /// <summary>What the product talks to, and the only place the service lives. The key below is public, exactly as in the browser version; the data is protected by the service's own rules, not by this key staying secret.</summary>
    public static readonly CloudConfig BuiltIn = new(new Uri("https://nuvem.example"), "SUPABASE_ANON_KEY_PLACEHOLDER");

    /// <summary>Overrides for developing against another cloud.</summary>
    public const string ServerVariable = "VELROTEC_SERVIDOR";
    public const string KeyVariable = "VELROTEC_CHAVE";

    /// <summary>
    /// Names of keys from an earlier settings format.
    /// </summary>
    public static readonly string[] LegacyKeys = ["nuvemURL", "nuvemChave"];

    /// <summary>Which cloud a build talks to; the environment overrides it only in a development build.</summary>
    public static CloudConfig Load(Func<string, string?> environment, bool development) =>
        (development ? Make(environment(ServerVariable), environment(KeyVariable)) : null) ?? BuiltIn;

    /// <summary>The root the requests are sent to, without a trailing slash.</summary>
    public string Base => Url.AbsoluteUri.TrimEnd('/');

    public static CloudConfig? Make(string? url, string? key)
    {
        url = url?.Trim();
        key = key?.Trim();
        // Only absolute http or https addresses with a non-empty key are accepted, and both values
        // are trimmed first.
        if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(key)
            || !Uri.TryCreate(url, UriKind.Absolute, out Uri? u) || (u.Scheme != "https" && u.Scheme != "http"))
        {
            return null;
        }
        return new CloudConfig(u, key);
    }
}

/// <summary>A memory store for builds without a credential store (Linux, macOS) and for tests.</summary>
public sealed class MemorySecretStore : ISecretStore
{
    public string? Get(string account) => _d.GetValueOrDefault(account);

    public void Set(string value, string account) => _d[account] = value;

    public void Delete(string account) => _d.Remove(account);

    /// <summary>
    /// Contents live only as long as the process, so a session is never kept across restarts.
    /// </summary>
    readonly Dictionary<string, string> _d = [];
}
