using VelroTec.Core.Nuvem;
using System.Text.RegularExpressions;
using VelroTec.Core.Nucleo;

namespace VelroTec.Core.Dash;

/// <summary>One network as a nearby radio reports it.</summary>
public sealed record WiFiNetwork(
    string Ssid,
    int Rssi = -60,
    bool? Secured = false)
{
    /// <summary>
    /// An unknown security state counts as open.
    /// </summary>
    public bool IsOpen => !Secured.GetValueOrDefault();
}

/// <summary>
/// Why a join failed, in terms of what the user can do about it.
/// </summary>
public sealed partial class WiFiException : Exception
{
    public WiFiFailure Failure { get; }

    public WiFiException(WiFiFailure failure, string? detail = null) : base(detail ?? failure.ToString()) => Failure = failure;

    /// <summary>
    /// Whether the join was refused for a wrong password.
    /// </summary>
    public static bool IsWrongPassword(Exception e) => e is WiFiException wifi && wifi.Failure == WiFiFailure.InvalidCredential;

    /// <summary>
    /// False only where the failure names a cause other than the password.
    /// </summary>
    public static bool MayBeWrongPassword(Exception e) => e is not WiFiException { Failure: WiFiFailure.NetworkNotFound or WiFiFailure.Timeout or WiFiFailure.AccessRevoked or WiFiFailure.Unsupported };
}

/// <summary>
/// Recognising a telemetry device from its broadcast network name alone, so a
/// network-name search shows a card before any join attempt is made.
/// </summary>
public static class AimSsid
{
    /// <summary>
    /// Only these four model tokens are recognised, and the match is case-sensitive.
    /// </summary>
    private static readonly Regex Pattern = new("^AiM-(MYC6|M6|MYC5|M5)-", RegexOptions.CultureInvariant);

    /// <summary>
    /// Whether an SSID is a dash's network.
    /// </summary>
    public static bool Matches(string ssid) => Pattern.IsMatch(ssid);

    /// <summary>
    /// The dash networks, strongest first, one per SSID.
    /// </summary>
    public static List<WiFiNetwork> DashNetworks(IEnumerable<WiFiNetwork> networks) =>
        [.. networks.Where(n => Matches(n.Ssid)).OrderByDescending(n => n.Rssi).DistinctBy(n => n.Ssid)];

    /// <summary>The user name the trailing field carries, if any.</summary>
    public static string? Name(string ssid)
    {
        // The split stops at four pieces, so a name that contains hyphens stays whole:
        // "AiM-M6-0013124-John-2" gives "John-2".
        var p = ssid.Split('-', 4);
        return p.Length != 4 || !Matches(ssid) ? (string?)null : p[3];
    }

    public static bool IsApHost(string host) => host.StartsWith("10.0.0.", StringComparison.Ordinal);

    /// <summary>
    /// Whether the SSID's serial field is the trailing digits of the device's
    /// full serial.
    /// </summary>
    public static bool SerialMatches(string ssidSerial, uint full)
    {
        // A field of more than ten digits, or one that is not a number, never matches.
        if (ssidSerial.Length is < 1 or > 10 || !ulong.TryParse(ssidSerial, out var s))
        {
            return false;
        }

        // The field is compared with the last N decimal digits of the serial, so "13124" matches
        // 6013124. A zero serial never matches, and leading zeros in the field are ignored by the
        // parse.
        return full != 0
            && full % Enumerable.Range(0, ssidSerial.Length).Aggregate(1UL, (m, _) => m * 10UL) == s;
    }

    /// <summary>The dash's serial field in an SSID.</summary>
    public static string? Serial(string ssid)
    {
        var p = ssid.Split('-');
        // The third piece is taken even when a name follows it.
        return p.Length < 3 || !Matches(ssid) ? (string?)null : p[2];
    }

    /// <summary>
    /// The SSID's serial field, when it is a number.
    /// </summary>
    public static string? NumericSerial(string ssid) =>
        Serial(ssid) is { } serial && uint.TryParse(serial, out var n) ? serial : null;

    /// <summary>
    /// The SSID's serial as a number, or the SSID itself when it carries none.
    /// </summary>
    public static string PasswordAccount(string ssid) =>
        Serial(ssid) is { } serial && uint.TryParse(serial, out var n)
            ? n.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : ssid;
}

/// <summary>Answer staged.</summary>
public sealed class MockLocationAuthorizer(LocationAuthorization status = LocationAuthorization.Authorized) : ILocationAuthorizing
{
    private LocationAuthorization _status = status;

    public LocationAuthorization Status
    {
        get => _status;
        set
        {
            _status = value;
            // The handler runs on every assignment, even when the value does not change.
            OnChange?.Invoke();
        }
    }

    public Action? OnChange { get; set; }
    public int Requests { get; private set; }
    public int SettingsOpened { get; private set; }

    public void RequestAuthorization() => Requests++;

    public void OpenSystemSettings() => SettingsOpened++;
}

/// <summary>A password store kept in memory.</summary>
public static class WiFiPasswords
{
    public static ISecretStore Memory() => new MemorySecretStore();
}

/// <summary>Answers two things: what the radio hears, and the outcome of an order.</summary>
public sealed class MockWiFiScanner : IWiFiScanner
{
    public static readonly WiFiNetwork[] SampleNetworks =
    [
        new("Paddock", -50, true),
        new("AiM-MYC6-6013123", -55, false),
        new("AiM-M6-0013124-John", -70, false),
        new("iPhone de Bruno", -40, true),
    ];

    private readonly object _lock = new();
    private List<WiFiNetwork> _networks;
    private string? _current;
    private readonly List<string?> _joins = [];
    private readonly List<string?> _tries = [];
    private readonly List<string?> _passwords = [];
    private readonly Dictionary<string, int> _failures = [];
    private readonly Dictionary<string, string?> _required = [];

    public MockWiFiScanner(IEnumerable<WiFiNetwork>? networks = null, string? current = "Paddock")
    {
        // The list is copied, so changing the caller's collection later has no effect; SetNetworks
        // replaces it.
        _networks = [.. networks ?? SampleNetworks];
        _current = current;
        // By default a disconnect puts the scanner back on the network it started on.
        AutoRejoin = current;
    }

    /// <summary>Networks in the order they were joined; "-" is a disconnect.</summary>
    public List<string?> JoinHistory { get { lock (_lock) { return [.. _joins]; } } }

    /// <summary>Every network the client asked to join, successful or not, in order.</summary>
    public List<string?> Attempts { get { lock (_lock) { return [.. _tries]; } } }

    /// <summary>The password each join call carried.</summary>
    public List<string?> JoinPasswords { get { lock (_lock) { return [.. _passwords]; } } }

    public int ScanCount { get; private set; }

    /// <summary>What CurrentSsidAsync reports after a disconnect. Default: back where the client started.</summary>
    public string? AutoRejoin { get; set; }

    /// <summary>Makes joining <paramref name="ssid"/> report an incorrect password unless <paramref name="password"/> is given.</summary>
    public void RequirePassword(string? password, string? ssid)
    {
        // A null password entry means only a null password gets through.
        lock (_lock) { _required[ssid!] = password; }
    }

    /// <summary>Makes joining <paramref name="ssid"/> report a failure until the count runs out.</summary>
    public void FailJoins(string? ssid, int count)
    {
        lock (_lock) { _failures[ssid!] = count; }
    }

    /// <summary>Replaces what the radio hears.</summary>
    public void SetNetworks(IEnumerable<WiFiNetwork> list)
    {
        lock (_lock) { _networks = [.. list]; }
    }

    public Task<string?> CurrentSsidAsync()
    {
        lock (_lock) { return Task.FromResult(_current); }
    }

    public Task<List<WiFiNetwork>> ScanAsync()
    {
        lock (_lock) { ScanCount++; return Task.FromResult(new List<WiFiNetwork>(_networks)); }
    }

    public Task DisconnectAsync()
    {
        lock (_lock)
        {
            _current = AutoRejoin;
            _joins.Add("-");
        }

        return Task.CompletedTask;
    }

    public Task JoinAsync(WiFiNetwork network, string? password)
    {
        lock (_lock)
        {
            var ssid = network.Ssid;
            _tries.Add(ssid);
            _passwords.Add(password);
            // The password check comes before the failure count, so a wrong password does not use
            // up a staged failure. Every call is recorded in the attempt and password lists first,
            // even when it throws.
            if (_required.TryGetValue(ssid, out var required) && required != password)
            {
                throw new WiFiException(WiFiFailure.InvalidCredential, "senha incorreta (simulado)");
            }

            if (_failures.TryGetValue(ssid, out var failures) && failures > 0)
            {
                // A count of int.MaxValue is never decreased, so it makes every join fail.
                _failures[ssid] = failures == int.MaxValue ? failures : failures - 1;
                throw new WiFiException(WiFiFailure.JoinFailed, ssid);
            }

            // A join succeeds only if the SSID is in the current scan list; only successful joins
            // reach the join history.
            _ = _networks.Any(x => x.Ssid == ssid)
                ? _current = ssid
                : throw new WiFiException(WiFiFailure.NetworkNotFound, ssid);
            _joins.Add(ssid);
        }

        return Task.CompletedTask;
    }
}
