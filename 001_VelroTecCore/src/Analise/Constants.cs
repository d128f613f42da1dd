using System.Globalization;

namespace VelroTec.Core.Analise;

/// <summary>
/// Identificador composto de uma volta: stint (S) e número (N).
/// </summary>
public readonly record struct LapKey(int S, int N);

/// <summary>
/// Paleta de cores para as séries de voltas no gráfico de evolução.
/// </summary>
public static class LapColors
{
    public static readonly string[] Main = ["#F26B1D", "#4FA1FF", "#B07DFF", "#3DC7C7", "#E8C447", "#FF73B3"];
    public static readonly string[] Extra = ["#D11F3D", "#85D133", "#1F8F5C", "#996642", "#9EA1A6", "#B8249E"];
    /// <summary>
    /// Main comes first, so the first six series get the main colours before any extra one.
    /// </summary>
    public static readonly string[] All = [.. Main, .. Extra];

    /// <summary>
    /// Extrai os componentes RGB (0-255) de uma cor em hex "#RRGGBB". Retorna null se inválida.
    /// </summary>
    public static (byte R, byte G, byte B)? Rgb(string hex)
    {
        // Checking the length first keeps the slice below at exactly six characters.
        if (hex.Length != 7 || hex[0] != '#')
        {
            return null;
        }

        if (!uint.TryParse(hex[1..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint n))
        {
            return null;
        }

        // The byte casts keep only the low 8 bits of each shift, so "#F26B1D" gives 0xF26B1D and R
        // 242, G 107, B 29.
        return ((byte)(n >> 16), (byte)(n >> 8), (byte)n);
    }
}
