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
            throw new NucleoException(7u, 10u, "conta inválida");
        return Path.Combine(cacheRoot, account);
    }

    /// <summary>Baixa, só para ler, a cópia da conta e devolve a pasta. Vem com o espelho (ops Espelho*, issue 12):
    /// até lá responde como o núcleo responde a uma op que ainda não tem.</summary>
    public static Task<string?> Open(AdminApi api, string cacheRoot, string account, IProgress<string> progress) =>
        throw new NucleoException(NucleoException.Bridge, 2, "a cópia da conta ainda não existe neste núcleo");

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
