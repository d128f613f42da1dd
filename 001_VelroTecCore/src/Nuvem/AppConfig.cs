/*
 * Decides whether this copy's version is older than a required minimum by comparing dotted integer
 * parts from left to right.
 */
namespace VelroTec.Core.Nuvem;

/// <summary>Compara a versão desta cópia com a mínima exigida.</summary>
public static class AppConfig
{
    public const string UpdateMessage = "Atualize o VelroTec para continuar sincronizando.";

    /// <summary>Esta versão é mais antiga que a mínima exigida? "1.2" os dois.</summary>
    public static bool OlderThan(string version, string minimum)
    {
        // Blank or unparseable input returns false, so it never reports an outdated version.
        if (string.IsNullOrWhiteSpace(minimum) || string.IsNullOrWhiteSpace(version)) return false;

        var a = ParseVersion(version); if (a is null) return false;
        var b = ParseVersion(minimum); if (b is null) return false;

        // Missing parts count as 0, so "1.2" equals "1.2.0", while "1.2" against "1.10" compares 2
        // with 10 and is older.
        for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            var x = i < a.Length ? a[i] : 0;
            var y = i < b.Length ? b[i] : 0;
            if (x != y) return x < y;
        }
        return false;
    }

    /// <summary>
    /// Returns null if any part is not an int, for example "1.2-beta" or "1..2".
    /// </summary>
    internal static int[]? ParseVersion(string v)
    {
        var partes = v.Trim().Split('.');
        var n = new int[partes.Length];
        for (int i = 0; i < partes.Length; i++)
            if (!int.TryParse(partes[i], out n[i])) return null;
        return n;
    }
}
