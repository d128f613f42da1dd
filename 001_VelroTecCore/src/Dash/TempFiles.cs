namespace VelroTec.Core.Dash;

/// <summary>Arquivos parciais dos downloads, fora da biblioteca até o download terminar.</summary>
public static class TempFiles
{
    /// <summary>Caminho novo e único para o parcial de uma sessão: <c>&lt;temp&gt;/VelroTec/&lt;guid&gt;-nome.part</c>.</summary>
    public static string MakePartPath(string sessionFileName)
    {
        var dir = Path.Combine(Path.GetTempPath(), "VelroTec");
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, $"{Guid.NewGuid():N}-{Path.GetFileName(sessionFileName)}.part");
    }
}
