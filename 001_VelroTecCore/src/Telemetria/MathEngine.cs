using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using VelroTec.Core.Nucleo;

namespace VelroTec.Core.Telemetria;

public static class MathEngine
{
    /// <summary>null se válida; senão o erro de sintaxe.</summary>
    public static string Check(string formula) => Nucleo.Nucleo.Value(Op.MathCheck, w => w.Str(formula), r => r.OptStr());

    /// <summary>Canais mencionados na fórmula. null se a fórmula é ilegível.</summary>
    public static string[] References(string formula) =>
        Nucleo.Nucleo.Value(Op.MathReferences, w => w.Str(formula), r => r.Bool() ? r.Strs() : null)!;

    /// <summary>(computados, erros por nome). Canais que a fórmula cita chegam reamostrados; a trilha é só o
    /// enquadramento de tempo do build (início e fim).</summary>
    public static (List<TelemetryChannel> computed, Dictionary<string, string> errors) Evaluate(IReadOnlyCollection<MathChannel> list, XrkSession session)
    {
        // Channel names come back from the engine lowercased, so the session names are lowercased
        // before the lookup below.
        var needs = Nucleo.Nucleo.Value(Op.MathNeeds, w => Nucleo.Codec.Maths(w, list), r => r.Strs()).ToHashSet();
        // Only the channels a formula needs are sent, and GPS is cut to its first and last sample
        // to give the time frame; a track of two or fewer points is passed whole.
        var frame = session.CopyWith(
            session.Channels.Where(c => needs.Contains(c.Name.ToLowerInvariant())).ToList(),
            session.Gps.Count <= 2 ? session.Gps : new List<GpsSample> { session.Gps[0], session.Gps[^1] });
        return Nucleo.Nucleo.Value(
            Op.MathEvaluate,
            w => { Nucleo.Codec.Maths(w, list); Nucleo.Codec.Session(w, frame); },
            r =>
            {
                var comp = Nucleo.Codec.Channels(r);
                var errs = new Dictionary<string, string>();
                // A repeated name overwrites the earlier error, so only the last message per
                // channel is kept.
                foreach (var (k, v) in r.List(x => (x.Str(), x.Str()))) errs[k] = v;
                return (comp, errs);
            });
    }

    // ---------------------------------------------------- import .ajmc

    /// <summary>Arquivo .ajmc = JSON array de canais-matemática com formula, unit, frequency, area, comment;
    /// a chave usa generated_channel_name (nome gerado) em vez de name.
    /// Devolve os CANAIS (o app os põe direto na página); dedup por (nome sem caixa, fórmula).
    /// Erro de JSON → JsonException.</summary>
    public static List<MathChannel> ImportAjmc(byte[] data)
    {
        using var doc = JsonDocument.Parse(data);
        var vistos = new HashSet<string>();
        var outb = new List<MathChannel>();
        foreach (var item in doc.RootElement.EnumerateArray())
        {
            // A property that is missing or not a JSON string reads as null, so a numeric unit or
            // comment becomes empty.
            string? S(string k) => item.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            // One entry without a formula aborts the whole import; nothing parsed so far is
            // returned.
            var formula = S("formula") ?? throw new JsonException("canal sem fórmula");
            // The generated name wins over name; entries whose name is blank after trimming are
            // skipped silently.
            var nome = (S("generated_channel_name") ?? S("name") ?? "").Trim();
            if (nome.Length == 0) continue;
            // The key joins the lowercased name and the exact formula, so "Speed" and "speed" with
            // the same formula count once, while a formula differing only in spaces is kept.
            if (!vistos.Add($"{nome.ToLowerInvariant()}|{formula}")) continue;
            // Frequency defaults to 10 when it is absent or not a JSON number.
            outb.Add(new MathChannel(nome, formula, S("unit") ?? "",
                item.TryGetProperty("frequency", out var f) && f.ValueKind == JsonValueKind.Number ? f.GetDouble() : 10.0,
                S("area") ?? "", S("comment") ?? ""));
        }
        return outb;
    }
}
