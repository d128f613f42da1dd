using Microsoft.VisualBasic.FileIO;

namespace VelroTec.App.Infra;

/// <summary>Manda para a Lixeira do Windows — de onde se recupera com um clique — em vez de apagar para sempre.</summary>
public static class Lixeira
{
    /// <summary>Manda o arquivo para a Lixeira. Só os diálogos de erro do Windows aparecem — o piloto
    /// já confirmou ao clicar em apagar. Aguarda o fim: o comando seguinte pode depender do arquivo ter saído.</summary>
    public static bool Send(string path)
    {
        try
        {
            // A file that is already gone counts as success, since there is nothing left to send.
            if (!File.Exists(path)) return true;
            // This call blocks until the move finishes or fails, so a true result means the file
            // has left its path.
            FileSystem.DeleteFile(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
            return true;
        }
        // arquivo em uso, sem permissão ou operação cancelada: registra o motivo e avisa quem chamou.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OperationCanceledException)
        {
            Log.Write($"lixeira: {Path.GetFileName(path)}: {ex.Message}");
            return false;
        }
    }
}
