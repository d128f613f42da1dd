/*
 * Turns each DatabaseGrouping into the texts and keys the grouped session list needs: its field,
 * singular, plural and empty titles, a lowercase raw name, a per-entry group key and a title for
 * that key. Key and TitleFor work as a pair: Key buckets an entry by device id, a yyyy-MM month or
 * the trimmed field value, and TitleFor turns that same key back into a label.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VelroTec.Core.Database
{
    public static class DatabaseGroupingText
    {
        public static readonly DatabaseGrouping[] All = Enum.GetValues<DatabaseGrouping>();
        public static readonly string[] Months =
        {
            "Janeiro", "Fevereiro", "Março", "Abril", "Maio", "Junho",
            "Julho", "Agosto", "Setembro", "Outubro", "Novembro", "Dezembro",
        };

        /// <summary>
        /// Device and Month map to null here. The default branches of Title and Key dereference
        /// Field()!.Value, which throws for any grouping that maps to null.
        /// </summary>
        public static DatabaseField? Field(this DatabaseGrouping g) => g switch
        {
            DatabaseGrouping.Driver => DatabaseField.Driver,
            DatabaseGrouping.Championship => DatabaseField.Championship,
            DatabaseGrouping.Track => DatabaseField.Track,
            DatabaseGrouping.Kart => DatabaseField.Kart,
            _ => null
        };

        /// <summary>Nome na interface: "Dispositivo", "Mês" ou o título do campo.</summary>
        public static string Title(this DatabaseGrouping g) => g switch
        {
            DatabaseGrouping.Device => "Dispositivo",
            DatabaseGrouping.Month => "Mês",
            _ => DatabaseFieldText.Title(g.Field()!.Value)
        };

        /// <summary>Nome no plural: "Pilotos", "Pistas"…</summary>
        public static string Plural(this DatabaseGrouping g) => g switch
        {
            DatabaseGrouping.Driver => "Pilotos",
            DatabaseGrouping.Championship => "Campeonatos",
            DatabaseGrouping.Track => "Pistas",
            DatabaseGrouping.Kart => "Categorias",
            DatabaseGrouping.Device => "Dispositivos",
            _ => "Meses"
        };

        public static string EmptyTitle(this DatabaseGrouping g) => g switch
        {
            DatabaseGrouping.Driver => "Sem piloto",
            DatabaseGrouping.Championship => "Sem campeonato",
            DatabaseGrouping.Track => "Sem pista",
            DatabaseGrouping.Kart => "Sem categoria",
            DatabaseGrouping.Device => "Sem dispositivo",
            _ => "Sem data"
        };

        /// <summary>Nome do enum em minúsculas, nunca o número.</summary>
        public static string Raw(this DatabaseGrouping g) => g.ToString().ToLowerInvariant();

        /// <summary>Chave do pedaço: a tag pura (mês `yyyy-MM`, independe do fuso de quem vê).</summary>
        public static string Key(this DatabaseGrouping g, DatabaseEntry e) => g switch
        {
            DatabaseGrouping.Device => e.DeviceId,
            DatabaseGrouping.Month => e.Session.Ymd is (var y, var m, _) ? $"{y:D4}-{m:D2}" : "",
            _ => e.Value(g.Field()!.Value).Trim()
        };

        /// <summary>Título do pedaço: mês em português, dispositivo pelo nome catalogado.</summary>
        public static string TitleFor(this DatabaseGrouping g, string key, IReadOnlyList<DatabaseEntry> entries)
        {
            // Key yields an empty string for an undated session or a blank field, so all such
            // entries fall into one group titled by EmptyTitle.
            if (key.Length == 0) return g.EmptyTitle();
            switch (g)
            {
                case DatabaseGrouping.Device:
                    // The name comes from the first entry with that device id; if no entry
                    // matches, the raw id is shown.
                    return entries.FirstOrDefault(e => e.DeviceId == key)?.DeviceName ?? key;
                case DatabaseGrouping.Month:
                    var p = key.Split('-');
                    // A key with month 3 picks Months[2], "Março", followed by "de" and the year.
                    // A key that fails to parse or has a month outside 1–12 is shown unchanged.
                    if (p.Length == 2 && int.TryParse(p[0], out var y) && int.TryParse(p[1], out var m)
                                      && m is >= 1 and <= 12)
                        return $"{Months[m - 1]} de {y}";
                    return key;
                default:
                    return key;
            }
        }

        /// <summary>
        /// Any sort other than Newest and OldestFirst is titled "Melhor volta".
        /// </summary>
        public static string Title(this DatabaseSort s) => s switch
        {
            DatabaseSort.Newest => "Mais recentes",
            DatabaseSort.OldestFirst => "Mais antigas",
            _ => "Melhor volta"
        };
    }
}
