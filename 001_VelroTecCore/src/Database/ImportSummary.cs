using VelroTec.Core.Formato;
using VelroTec.Core.Nucleo;

namespace VelroTec.Core.Database;

/// <summary>
/// Resultado de uma importação: o que entrou, o que já estava e o que falhou, com a mensagem de
/// cada um.
/// </summary>
public sealed class ImportSummary
{
    public List<string> Imported { get; } = new();
    public List<string> Duplicates { get; } = new();
    public SortedDictionary<string, string> Failed { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Frase que resume o resultado para o usuário.
    /// </summary>
    public string Text
    {
        get
        {
            // The count comes before the word, singular only for exactly 1. Example: 2 gives "2
            // sessões importadas".
            string N(int c, string one, string many) => $"{c} {(c == 1 ? one : many)}";

            var parts = new List<string>();
            if (Imported.Count > 0)
            {
                parts.Add(N(Imported.Count, "sessão importada", "sessões importadas"));
            }

            if (Duplicates.Count > 0)
            {
                parts.Add(N(Duplicates.Count, "já estava na Database", "já estavam na Database"));
            }

            if (Failed.Count > 0)
            {
                // The singular and plural are the same text here, so only the count changes.
                parts.Add(N(Failed.Count, "com erro", "com erro"));
            }

            // The fallback text appears only when all three lists are empty. Otherwise the
            // non-empty parts are joined in a fixed order: imported, duplicates, failed.
            return parts.Count == 0
                ? "Nenhum arquivo .xrk ou .xrz encontrado."
                : string.Join(" · ", parts);
        }
    }
}
