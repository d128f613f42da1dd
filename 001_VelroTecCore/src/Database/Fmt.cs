using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace VelroTec.Core.Database
{
    /// <summary>
    /// Parâmetros de formatação compartilhados entre Meu Leitor e Base de Dados — evita que dois
    /// medidores do mesmo canal leiam números diferentes na mesma sessão.
    /// </summary>
    public static class Fmt
    {
        // Travessão, não hífen, para valor ausente.
        public const string Missing = "—";

        /// <summary>
        /// Graduações "redondas" (1, 2, 5 ou 10 × 10ⁿ) entre lo e hi, cerca de count delas.
        /// </summary>
        public static List<double> Ticks(double lo, double hi, double count = 5)
        {
            // Also catches NaN bounds and an empty range, which would otherwise give a zero or NaN
            // step and an endless loop.
            if (!(hi > lo)) return [lo];
            var raw = (hi - lo) / count;
            var mag = Math.Pow(10, Math.Floor(Math.Log10(raw)));
            // Example: lo 0, hi 37, count 5 gives raw 7.4, mag 1, step 10, ticks 0, 10, 20, 30.
            var step = new[] { 1.0, 2, 5, 10 }.Select(m => m * mag).FirstOrDefault(v => v >= raw, raw);
            var list = new List<double>();
            // The small tolerance keeps hi as a tick when repeated additions land just above it.
            for (var v = Math.Ceiling(lo / step) * step; v <= hi + step * 1e-9; v += step) list.Add(v);
            return list;
        }

        /// <summary>Número de graduação para rótulo — sem o "0,00" solto ao lado de "-1,00".</summary>
        public static string Tick(double v, double step)
        {
            // Digits follow the step, so a 0.25 step shows two decimals.
            var t = Decimal(v, step >= 1 ? 0 : step >= 0.1 ? 1 : step >= 0.01 ? 2 : 3);
            return t.StartsWith('-') && t.Skip(1).All(c => c is ',' or '0') ? t[1..] : t;
        }

        public static string Decimal(double value, int digits)
        {
            // Invariant culture plus a comma swap gives a comma decimal with no thousands
            // separator whatever the machine culture.
            return value.ToString("F" + digits, CultureInfo.InvariantCulture).Replace('.', ',');
        }

        public static string Lap(double seconds)
        {
            // Negative times clamp to zero. Example: 65.4321 s becomes 65432 ms, shown as
            // "01:05:432"; under a minute, 59.5 s shows "59:500".
            var total = System.Math.Max(0, (long)System.Math.Round(seconds * 1000, System.MidpointRounding.AwayFromZero));
            return total < 60_000
                ? $"{total / 1000:D2}:{total % 1000:D3}"
                : $"{total / 60_000:D2}:{total / 1000 % 60:D2}:{total % 1000:D3}";
        }

        /// <summary>Delta entre voltas: sinal à esquerda, três casas — leitura à primeira vista.</summary>
        public static string Delta(double seconds)
        {
            var t = Decimal(System.Math.Abs(seconds), 3);
            // Compared after rounding, so deltas under half a millisecond show no sign.
            if (t == "0,000") return t + " s";
            return (seconds < 0 ? "−" : "+") + t + " s";
        }

        /// <summary>
        /// Valor de um canal com as casas decimais da sua unidade; alguns canais calculados têm
        /// texto próprio.
        /// </summary>
        public static string Channel(double v, string unit, string id = "delta")
        {
            // These ids are checked before the unit, so their unit is ignored.
            if (id == "phase") return v < 0 ? "freando" : v > 0 ? "acelerando" : "rolando";
            if (id == "brakeOn") return v > 0 ? "sim" : "não";
            if (id == "brakeTime") return Clean(Decimal(v, 1));
            // Values up to 0.05 get no plus, so a rounded "0,0" never shows "+0,0".
            if (id == "speedDiff") return (v > 0.05 ? "+" : "") + Clean(Decimal(v, 1));
            var (digits, signed) = unit switch
            {
                "rpm" or "mV" or "" => (0, false),
                "g" => (2, false),
                "1/m" => (3, false),
                "s" => (3, true),   // diferença entre voltas — sinal na mesma leitura do delta
                _ => (1, false),
            };
            var t = Clean(Decimal(v, digits));
            return signed && !t.StartsWith('-') && !t.StartsWith('+') ? "+" + t : t;
        }

        /// <summary>Zero com sinal na faixa de arredondamento não mostra "−": "−0,04°" para "0,0°" é lixo.</summary>
        private static string Clean(string t)
        {
            return t.StartsWith('-') && t.Skip(1).All(c => c is ',' or '0') ? t[1..] : t;
        }

        public static string Bytes(long n)
        {
            return n < 1_000_000
                ? (n < 1_000 ? n + " B" : Decimal(n / 1e3, 0) + " KB")
                : Decimal(n / 1e6, 1) + " MB";
        }

        /// <summary>
        /// Tamanho para a quota da nuvem: GB com uma casa (sem ",0"), MB inteiros e "&lt; 1 MB"
        /// abaixo disso.
        /// </summary>
        public static string CloudSize(long bytes)
        {
            // Binary units: 1.5 GiB shows "1,5 GB" and exactly 1 GiB shows "1 GB". The Replace
            // also turns "10,0" into "10".
            if (bytes >= 1_073_741_824)
                return Decimal(bytes / 1_073_741_824.0, 1).Replace(",0", "") + " GB";
            if (bytes <= 0) return "0 MB";
            return bytes >= 1_048_576 ? Decimal(bytes / 1_048_576.0, 0) + " MB" : "< 1 MB";
        }
    }
}
