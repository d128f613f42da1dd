namespace VelroTec.App.Infra;

/// <summary>Um registro único de tudo o que o app faz de coisa que o piloto percebe — importar, subir, baixar,
/// organizar, apagar —, para um problema relatado ser diagnosticável sem virar suposição.
///
/// Uma linha por ação, com data e hora locais.</summary>
public static class Log
{
    /// <summary>A pasta do registro, nos dados locais do usuário.</summary>
    public static string Folder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VelroTec");

    private static readonly object Lock = new();

    /// <param name="line">Já no formato de contar a ação: <c>"importar: 312 voltas, SessionType R"</c>. Tamanho
    /// de arquivo, quantidade de linhas e de voltas, erros do Windows — nunca o conteúdo do que estava sendo
    /// trabalhado, que é do piloto.</param>
    public static void Write(string line)
    {
        try
        {
            // The lock serialises callers from different threads, so the size check, deletion and
            // append on the shared file do not interleave.
            lock (Lock)
            {
                Directory.CreateDirectory(Folder);
                var path = Path.Combine(Folder, "velrotec.log");
                // O arquivo não cresce sem parar: acima disto recomeça. Uma falha ao apagar é engolida no
                // mesmo catch de Write.
                if (File.Exists(path) && new FileInfo(path).Length > 2_000_000) File.Delete(path);
                // Each call opens, appends and closes the file, so every line is on disk as soon
                // as Write returns.
                File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}{Environment.NewLine}");
            }
        }
        catch (IOException) { }          // sem permissão, disco cheio — registrar nunca pode derrubar o que está registrando
        catch (UnauthorizedAccessException) { }
    }
}
