using VelroTec.Core.Database;
using VelroTec.Core.Nucleo;

namespace VelroTec.Core.Nuvem;

/// <summary>
/// The administrator's per-account mirror: a folder per account under the cache root.
/// </summary>
public static class AdminMirror
{
    /// <summary>The mirror's folder: the account id as its only name component, checked first.</summary>
    public static string Folder(string cacheRoot, string account)
    {
        // Only ASCII letters, digits and hyphens pass, so the id can hold no separator, dot or
        // drive colon and cannot climb out of the cache root.
        if (account.Length <= 0 || !account.All(c => char.IsAsciiLetterOrDigit(c) || c == '-'))
            throw new NucleoException(NucleoException.Conta, (uint)CloudError.BadResponse, "conta inválida");
        return Path.Combine(cacheRoot, account);
    }

    /// <summary>
    /// Baixa uma cópia, só para ler, do que a conta guarda na nuvem: os registros no banco da pasta
    /// do espelho e os arquivos das sessões por links assinados. Devolve a pasta, pronta para
    /// <c>Store.StartViewing</c>.
    /// </summary>
    public static async Task<string> Open(AdminApi api, string cacheRoot, string account, IProgress<string>? progress = null)
    {
        var folder = Folder(cacheRoot, account);
        // Sempre uma cópia nova: o que ficou de uma vista anterior sai antes.
        Close(cacheRoot, account);
        Directory.CreateDirectory(folder);
        progress?.Report("Lendo os registros da conta…");
        var (rpc, body) = Nucleo.Nucleo.Value(Op.EspelhoPedido, w => w.Str(account), r => (r.Str(), r.Str()));
        var json = await api.Cloud.Rpc(rpc, body);
        var bank = LocalDatabase.Open(folder);
        Nucleo.Nucleo.Call(Op.EspelhoAplicar, w => { w.Str(bank.Folder); w.Str(json); }, r => r.Count());
        var files = Nucleo.Nucleo.Call(Op.EspelhoFaltando, w => { w.Str(folder); w.Str(json); },
            r => r.List(x => (Name: x.Str(), Url: x.Str(), Sha: x.Str())));
        for (var i = 0; i < files.Count; i++)
        {
            progress?.Report($"Baixando arquivo {i + 1} de {files.Count}…");
            var data = await api.Cloud.DownloadSigned(files[i].Url)
                ?? throw new NucleoException(NucleoException.Conta, (uint)CloudError.Offline, $"{files[i].Name}: a nuvem não entregou o arquivo");
            Nucleo.Nucleo.Call(Op.EspelhoGravar, w => { w.Str(folder); w.Str(files[i].Name); w.Data(data); w.Str(files[i].Sha); }, _ => 0);
        }
        return folder;
    }

    /// <summary>
    /// Releases the account's mirror: closes its database and removes the whole folder from disk,
    /// but only when the folder lies inside the cache root.
    /// </summary>
    public static void Close(string cacheRoot, string account)
    {
        string folder;
        // An invalid account id has no folder to close, so it is a quiet no-op rather than an
        // error.
        try { folder = Folder(cacheRoot, account); }
        catch (NucleoException) { return; }

        // The database is closed before deleting so its open files do not block removal.
        LocalDatabase.Close(folder);

        string path = Path.GetFullPath(folder);
        string inside = Path.GetFullPath(cacheRoot);
        // The trailing separator keeps a sibling such as root2 from matching root, and the cache
        // root itself from being deleted.
        if (!path.StartsWith(inside + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            return;
        // A failed delete is swallowed; the folder may stay partly on disk.
        try { Directory.Delete(path, recursive: true); }
        catch (System.IO.IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
