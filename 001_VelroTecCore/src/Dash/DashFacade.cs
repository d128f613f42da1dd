/*
 * Supplies the display-side pieces of a dash download screen: Portuguese labels for status enums,
 * records for listed, known and available dashes and for downloaded session rows, a summary of one
 * download run, and overall progress text. Known dashes are saved as a JSON array and read back by
 * Load. Available dashes are built from Wi-Fi scan results by deriving an id and a name from the
 * SSID.
 */
using System.Collections.Concurrent;
using System.Text.Json;

using VelroTec.Core.Database;
using VelroTec.Core.Formato;

namespace VelroTec.Core.Dash;

public static class TaskForget
{
	/// <summary>Dispara sem aguardar; exceção vai pro log.</summary>
	public static void Detach(this Task task) => task.ContinueWith(t => DashLog.Write($"tarefa falhou: {t.Exception?.InnerException?.Message}"),
		CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
}

public static class DashText
{
	/// <summary>
	/// Every status other than New reads as downloaded.
	/// </summary>
	public static string Text(this SessionStatus s) => s switch
	{
		SessionStatus.New => "Nova",
		_ => "Baixada",
	};

	public static string Text(this ConnectionStatus s) => s switch
	{
		ConnectionStatus.Connected => "Conectado",
		ConnectionStatus.Downloading => "Baixando",
		ConnectionStatus.NeedsRestart => "Reiniciar dash",
		_ => "Offline",
	};

	/// <summary>
	/// Any state without its own arm, including values added later, reads as Offline.
	/// </summary>
	public static string Text(this DeviceState s) => s switch
	{
		DeviceState.Searching => "Procurando…",
		DeviceState.Connecting => "Conectando…",
		DeviceState.Connected => "Conectado",
		DeviceState.Downloading => "Baixando",
		DeviceState.Done => "Concluído",
		DeviceState.Recording => "Gravando",
		DeviceState.WrongNetwork => "Outra rede",
		_ => "Offline",
	};
}

/// <summary>Um dash listado.</summary>
public sealed record DeviceEntry(DeviceInfo Info, ConnectionStatus Status, string? Message = null)
{
	public string Id => Info.Id;

	/// <summary>Último da lista que está conectado e não estava antes.</summary>
	public static string? NewlyConnected(IReadOnlyCollection<string> before, IEnumerable<DeviceEntry> now) =>
		now.LastOrDefault(d => d.Status == ConnectionStatus.Connected && !before.Contains(d.Id))?.Id;
}

/// <summary>Dash conhecido, com SSID e apelido opcionais.</summary>
public sealed record KnownDevice(DeviceInfo Info, string? Ssid = null, string? Alias = null)
{
	public string ToJson() => new JObj().Raw("info", Info.ToJson()).OptStr("ssid", Ssid).OptStr("alias", Alias).ToString();

	public static List<KnownDevice> Load(string path)
	{
		// Read, parse and format errors give an empty list instead of throwing. Other exception
		// types still propagate to the caller.
		try
		{
			if (!File.Exists(path)) return [];
			JsonElement root = J.Parse(File.ReadAllText(path));
			// A root that is not an array is treated the same as a missing file.
			if (root.ValueKind != JsonValueKind.Array) return [];
			return [.. root.EnumerateArray().Select(e =>
			{
				// Entries with no "info" become null here and are dropped by OfType, so one bad
				// entry does not discard the rest.
				JsonElement? info = JRead.Get(e, "info");
				return info == null ? null : new KnownDevice(DeviceInfo.FromJson(info.Value), JRead.OptS(e, "ssid"), JRead.OptS(e, "alias"));
			}).OfType<KnownDevice>()];
		}
		catch (Exception e) when (e is IOException or JsonException or FormatException or UnauthorizedAccessException) { return []; }
	}
}

/// <summary>Cada sessão baixada precisa dizer de qual dash veio.</summary>
public sealed record SessionRow(string DeviceId, DashSession Session, SessionStatus Status, double? Progress = null, string? Error = null)
{
	/// <summary>
	/// Joins the device id and the session id with '#'. For example, device "12" and session "a"
	/// give "12#a", so sessions with the same id on different dashes stay distinct.
	/// </summary>
	public string Id => DeviceId + "#" + Session.Id;
}

public sealed class DownloadRunSummary
{
	public List<string> Downloaded { get; } = [];
	/// <summary>
	/// Ordinal keys keep the iteration order of failures stable regardless of culture.
	/// </summary>
	public SortedDictionary<string, string> Failed { get; } = new(StringComparer.Ordinal);
	public List<string> SkippedRecording { get; } = [];
	public List<string> Unreachable { get; } = [];
	public List<string> DeviceNames { get; } = [];

	public bool IsEmpty => Downloaded.Count == 0 && Failed.Count == 0 && SkippedRecording.Count == 0 && Unreachable.Count == 0 && DeviceNames.Count == 0;

	/// <summary>Corpo da notificação; null quando não baixou nada (aí não notifica).</summary>
	public string? NotificationBody
	{
		get
		{
			// Failures or offline dashes alone produce no notification.
			if (Downloaded.Count == 0) return null;
			string head = Downloaded.Count == 1 ? "1 sessão baixada" : $"{Downloaded.Count} sessões baixadas";
			return DeviceNames.Count == 0 ? head : $"{head} de {string.Join(", ", DeviceNames)}";
		}
	}

	public string Message
	{
		get
		{
			// For example, 0 downloaded, 2 failed and 1 unreachable give "Nenhuma sessão nova · 2
			// com erro · 1 dash(es) offline".
			var parts = new List<string> { Downloaded.Count == 0 ? "Nenhuma sessão nova" : $"{Downloaded.Count} sessão(ões) baixada(s)" };
			if (Failed.Count > 0) parts.Add($"{Failed.Count} com erro");
			if (SkippedRecording.Count > 0) parts.Add("dash gravando, tente depois");
			if (Unreachable.Count > 0) parts.Add($"{Unreachable.Count} dash(es) offline");
			return string.Join(" · ", parts);
		}
	}
}

/// <summary>Dash disponível pra conectar. Mesmo AimSsid.Name/Serial do scan.</summary>
public sealed record AvailableDash(string Id, string Name, string? Serial, string? Ssid, bool? Secured = null)
{
	/// <summary>Sem SSID = já na rede atual.</summary>
	public bool OnCurrentNetwork => Ssid == null;

	/// <summary>Detectado pelo SSID; sem SSID cai em Unknown.</summary>
	public DeviceModel Model => Ssid is { } s ? DeviceModelText.FromIdentifier(s) : DeviceModel.Unknown;

	/// <summary>A partir de um WiFiNetwork: tira Id e nome do SSID.</summary>
	public static AvailableDash From(WiFiNetwork n)
	{
		string? serial = AimSsid.Serial(n.Ssid);
		// A numeric serial is normalized, so "007" becomes "7". A non-numeric serial is kept as
		// written, and with no serial the whole SSID is the id.
		string id = serial == null ? n.Ssid : uint.TryParse(serial, out uint s) ? s.ToString(System.Globalization.CultureInfo.InvariantCulture) : serial;
		// Prefers the name parsed from the SSID. Otherwise it uses the raw SSID, or the model
		// label followed by the serial.
		string name = AimSsid.Name(n.Ssid) ?? (serial == null ? n.Ssid : DeviceModelText.Raw(DeviceModelText.FromIdentifier(n.Ssid)) + " · " + serial);
		return new AvailableDash(id, name, serial, n.Ssid, n.Secured);
	}
}

public sealed record OverallProgress(int Current, int Total, double Fraction)
{
	/// <summary>
	/// Midpoints round up, so a Fraction of 0.125 gives 12.5 and then 13.
	/// </summary>
	public int Percent => (int)Math.Round(Fraction * 100, MidpointRounding.AwayFromZero);
	public string Text => $"Baixando {Current} de {Total} — {Percent}%";
}
