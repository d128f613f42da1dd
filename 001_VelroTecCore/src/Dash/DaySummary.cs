/*
 * Groups session rows by their date string into per-day counts sorted newest first, and filters
 * rows to one day or returns all for null.
 */
namespace VelroTec.Core.Dash;

public sealed record DaySummary(string Day, int Count)
{
    /// <summary>
    /// Singular "sessão" only for a count of one.
    /// </summary>
    public string Label => $"{Day} · {Count} {(Count == 1 ? "sessão" : "sessões")}";

    public static List<DaySummary> Days(IEnumerable<SessionRow> rows) =>
        rows.GroupBy(r => r.Session.Date)
            .Select(g => new DaySummary(g.Key, g.Count()))
            .OrderByDescending(d => SortKey(d.Day), StringComparer.Ordinal)
            .ToList();

    public static List<SessionRow> Filter(IEnumerable<SessionRow> rows, string? day) =>
        day is null ? rows.ToList() : rows.Where(r => r.Session.Date == day).ToList();

    private static string SortKey(string day)
    {
        var p = day.Split('/');
        // Reverses three slash-separated parts, day/month/year, into year+month+day so ordinal
        // descending order puts later days first; any other shape is used unchanged.
        return p.Length == 3 ? p[2] + p[1] + p[0] : day;
    }
}
