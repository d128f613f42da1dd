using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using VelroTec.Core.Telemetria;

namespace VelroTec.Core.Database;

/// <summary>
/// Operações de biblioteca local — importação de <c>.xrk</c>/<c>.xrz</c>,
/// remoção, exclusão e exportação. Regras idênticas à <c>Library.swift</c>.
///
/// A remoção e identificação das sessões <b>usa nomes</b>, nunca índices, e
/// remove por procura do par no índice — por isso sobrevive a alterações do
/// índice. <see cref="Trash"/> é o ponto de corte dos testes de remoção.
/// </summary>
public static class Library
{
    /// <summary>
    /// Device «virtual» das sessões importadas manualmente. Mesma pasta em
    /// todas as plataformas → as sessões nascem no mesmo lugar no macOS,
    /// Windows e Linux.
    /// </summary>
    public static readonly DeviceInfo ImportDevice = new(
        "Importados",
        0u,
        "",
        DeviceModel.Unknown,
        "importados",
        "",
        null,
        null
    );

    /// <summary>
    /// Compared against Path.GetExtension(...).ToLowerInvariant(), so ".XRK" and ".Xrz" also match;
    /// the set itself is case-sensitive.
    /// </summary>
    public static readonly HashSet<string> ImportExtensions = new() { ".xrk", ".xrz" };

    /// <summary>
    /// Destino da remoção de arquivos. Por padrão apaga o arquivo; nos testes,
    /// substituível — nenhum teste apaga arquivos de verdade.
    /// </summary>
    public static Func<string, bool> Trash { get; set; } = path =>
    {
        // File.Delete does not throw when the file is absent, so this always reports true; Remove
        // only calls it for paths that exist.
        File.Delete(path);
        return true;
    };

    /// <summary>Nome de pasta seguro (paridade com <c>Library.sanitize</c>).</summary>
    public static string Sanitize(string name)
    {
        // Each reserved path character or control character becomes '_', one for one, so "a:b?"
        // becomes "a_b_".
        var cleaned = new string(name
            .Select(c => "/\\:?%*|\"<>".Contains(c) || char.IsControl(c) ? '_' : c)
            .ToArray()).Trim();
        // An empty name or one starting with '.' gets a '_' prefix, so "" becomes "_" and ".x"
        // becomes "_.x", avoiding an empty or hidden folder name.
        return cleaned.Length == 0 || cleaned.StartsWith('.') ? "_" + cleaned : cleaned;
    }

    /// <summary>Pasta física de uma sessão: <c>&lt;raiz&gt;/&lt;aquisidor&gt;/&lt;dia&gt;</c>.</summary>
    public static string SessionFolder(string root, DeviceInfo device, DashSession s)
        => Path.Combine(root, Sanitize(device.FolderName), s.DayFolder);

    // ---- importação ---------------------------------------------------

    /// <summary>
    /// Importa arquivos ou pastas para o device «Importados». Duplicata
    /// = mesmo nome + tamanho.
    /// </summary>
    public static ImportSummary ImportFiles(SessionDatabase db, IEnumerable<string> paths)
    {
        var summary = new ImportSummary();
        var files = new List<string>();
        foreach (var p in paths)
        {
            if (Directory.Exists(p))
                files.AddRange(Directory.EnumerateFiles(p, "*", SearchOption.AllDirectories)
                    .Where(f => ImportExtensions.Contains(Path.GetExtension(f).ToLowerInvariant())));
            else if (File.Exists(p))
            {
                if (ImportExtensions.Contains(Path.GetExtension(p).ToLowerInvariant()))
                    files.Add(p);
                else
                    summary.Failed[Path.GetFileName(p)] = "formato não suportado (use .xrk ou .xrz)";
            }
        }

        // XRZ tem precedência sobre o .xrk homônimo (pesado).
        var xrzBases = files.Where(f => Path.GetExtension(f).Equals(".xrz", StringComparison.OrdinalIgnoreCase))
            .Select(f => Path.ChangeExtension(f, null)!)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // When both "a.xrk" and "a.xrz" come in with the same path base, only the .xrz is
        // imported; a .xrk in another folder is kept.
        files.RemoveAll(f => Path.GetExtension(f).Equals(".xrk", StringComparison.OrdinalIgnoreCase)
                          && xrzBases.Contains(Path.ChangeExtension(f, null)!));

        var device = ImportDevice;
        // Ordinal order by file name makes the import order, and so which of two same-named files
        // wins the duplicate check, repeatable across runs.
        foreach (var src in files.OrderBy(f => Path.GetFileName(f), StringComparer.Ordinal))
        {
            var name = Path.GetFileName(src);
            try
            {
                var fi = new FileInfo(src);
                long size = fi.Length;
                // This duplicate test scans every device, not only «Importados», so a session
                // already downloaded from a logger is not imported again. Files earlier in this
                // same batch are not in the index yet, so two identical files in one call both
                // import.
                if (db.Index.Devices.Values.Any(d =>
                        d.Sessions.Values.Any(r => r.Session.FileName == name && r.Session.Size == size)))
                {
                    summary.Duplicates.Add(name);
                    continue;
                }
                // LastWriteTime is local time; it is only a fallback date, which Fill replaces
                // when the .xrk carries a valid date.
                var modified = fi.LastWriteTime;
                var session = new DashSession(
                    FileName: name,
                    Size: size,
                    Date: modified.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture),
                    Time: modified.ToString("HH:mm:ss", CultureInfo.InvariantCulture),
                    Laps: 0,
                    BestLapNumber: null,
                    BestLapMs: null,
                    "",
                    "");

                var extension = Path.GetExtension(src).ToLowerInvariant();
                // A .xrz is filled only after it has been copied and inflated below, because only
                // the inflated .xrk can be read.
                if (extension == ".xrk")
                    session = Library.Fill(session, src);

                // The day folder comes from the filled session, so the recorded date (not the
                // file's mtime) picks the folder.
                var target = Path.Combine(SessionFolder(db.Root, device, session), name);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // Overwriting is allowed since a same name with a different size is not a
                // duplicate and lands on the same path.
                File.Copy(src, target, overwrite: true);

                var stored = target;
                if (extension == ".xrz")
                {
                    try
                    {
                        var xrk = Path.ChangeExtension(target, ".xrk");
                        // The inflated .xrk is written next to the copied .xrz with the same base
                        // name.
                        File.WriteAllBytes(xrk, Zlib.Inflate(File.ReadAllBytes(target)));
                        stored = xrk;
                        session = Library.Fill(session, xrk);
                    }
                    catch (Exception error) when (error is XrkException or IOException)
                    {
                        // The .xrz copy stays and the session is still recorded, with the dates
                        // from the file mtime and zero laps.
                        stored = null; // decodificação falhou: guarda só o .xrz
                    }
                }
                db.Index.MarkDownloaded(session, device, target, stored, null, DateTime.UtcNow, false, null);
                summary.Imported.Add(name);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // Failures are keyed by bare file name, so two failing files with the same name in
                // different folders keep only the last message.
                summary.Failed[name] = error.Message;
            }
        }
        // The index is saved only when something was imported; duplicates and failures alone leave
        // it untouched.
        if (summary.Imported.Count > 0) db.SaveIndex();
        return summary;
    }

    /// <summary>
    /// Preenche voltas, data/hora real e melhor volta a partir do <c>.xrk</c>.
    /// Não lê o .xrk → devolve a sessão como está.
    /// </summary>
    public static DashSession Fill(DashSession s, string path)
    {
        if (path == null) return s;
        XrkSession info;
        try { info = XrkReader.Read(path); }
        catch (Exception error) when (error is XrkException or IOException) { return s; }
        // The logger date is read as month/day/year, so "07/25/25" gives dmy = [7, 25, 25]; a
        // non-number part becomes -1 and fails the range check.
        var dmy = info.Date.Split('/').Select(v => int.TryParse(v, out var n) ? n : -1).ToArray();
        if (dmy.Length == 3 && dmy[0] is >= 1 and <= 12 && dmy[1] is >= 1 and <= 31
            && info.Time.Length == 8)
        {
            // The result is day/month/year with a four-digit year, so [7, 25, 25] becomes
            // "25/07/2025"; years under 100 are taken as 20xx.
            s = s with
            {
                Date = $"{dmy[1]:D2}/{dmy[0]:D2}/{(dmy[2] < 100 ? 2000 + dmy[2] : dmy[2]):D4}",
                Time = info.Time,
            };
        }
        var best = info.BestLap;
        return s with
        {
            Laps = info.Laps.Count,
            BestLapNumber = best?.Number,
            BestLapMs = best is null ? null : (long)Math.Round(best.Duration * 1000.0, MidpointRounding.AwayFromZero),
        };
    }

    // ---- remoção ------------------------------------------------------

    /// <summary>
    /// Remove do app pelos <b>nomes</b>. Remove do índice por procura
    /// (device, nome), não por índice — sobrevive a alterações do índice.
    /// Tags e coleções são limpas de carona.
    /// </summary>
    public static void Remove(SessionDatabase db, IReadOnlyCollection<string> ids, bool deleteFiles)
    {
        if (ids.Count == 0) return;
        foreach (var id in ids)
        {
            int cut = id.IndexOf('#');
            if (cut < 0) continue;
            var deviceId = id[..cut];
            var nome = id[(cut + 1)..];
            if (!db.Index.Devices.TryGetValue(deviceId, out var device)) continue;
            if (!device.Sessions.TryGetValue(nome, out var record)) continue;

            if (deleteFiles)
            {
                var paths = new[] { record.XrzPath, record.XrkPath }
                    .Where(p => p != null && File.Exists(p!)).Distinct();
                foreach (var path in paths)
                {
                    // A failed deletion does not stop the rest: the record is still dropped, so
                    // the file can be left on disk with no entry.
                    try { Trash(path!); }
                    catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                    { /* segue: remove o resto e o registro */ }
                }
            }
            device.Sessions.Remove(nome);
        }
        // Saving happens once after the loop, even when no id matched.
        db.SaveIndex();
        // Tags are cleared with the ids as given, including ones that matched no session.
        db.RemoveTags(ids);
    }

    // ---- exportação ---------------------------------------------------

    private static string ExportSource(DatabaseEntry e)
        => new[] { e.Record.XrkPath, e.Record.XrzPath }
            .FirstOrDefault(p => p != null && File.Exists(p));

    /// <summary>
    /// Nomes da destino que seriam substituídos por <see cref="ExportFiles"/>
    /// no <b>modo «substituir»</b>. Ignora arquivos que já são a própria fonte
    /// de alguma sessão (re-exportar por cima é idempotente).
    /// Em <b>ordem ordinal exata</b>.
    /// </summary>
    public static List<string> ExportConflicts(
        IReadOnlyList<DatabaseEntry> all, IReadOnlySet<string> ids, string folder)
    {
        // Arquivos que já pertencem a sessões do banco: podem ser reescritos.
        var own = all.SelectMany(e => new[] { e.Record.XrkPath, e.Record.XrzPath })
            .Where(p => p != null)
            .Select(p => Path.GetFullPath(p!).ToLowerInvariant())
            .ToHashSet();
        // Case-sensitive HashSet: two sources differing only in case are listed separately, while
        // ExportFiles matches them in lower case.
        return all.Where(e => ids.Contains(e.Id))
            .Select(ExportSource).Where(p => p != null).Select(p => Path.GetFileName(p!))
            .ToHashSet()
            .Where(n =>
            {
                var target = Path.Combine(folder, n);
                // The own-file comparison is done on lower-cased full paths, so it ignores case
                // even on case-sensitive file systems.
                return File.Exists(target) && !own.Contains(Path.GetFullPath(target).ToLowerInvariant());
            })
            .Order(StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Exporta as sessões para um diretório plano. Sem sobrescrever por
    /// padrão: nomes já usados recebem sufixo «25 de julho de 2025 2.xrk»
    /// — exceto as que a operação vai <b>substituir</b>, que mantêm o nome.
    /// </summary>
    public static (List<string> Exported, SortedDictionary<string, string> Failed) ExportFiles(
        IReadOnlyList<DatabaseEntry> all, IReadOnlySet<string> ids, string folder, bool replacing = false)
    {
        var replaceable = replacing
            ? ExportConflicts(all, ids, folder).Select(n => n.ToLowerInvariant()).ToHashSet()
            : new HashSet<string>();
        var exported = new List<string>();
        var failed = new SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach (var entry in all.Where(e => ids.Contains(e.Id)))
        {
            var source = ExportSource(entry);
            if (source == null)
            {
                failed[entry.Session.FileName] = "arquivo não encontrado no disco";
                continue;
            }
            var fileName = Path.GetFileName(source);
            var destination = Path.Combine(folder, fileName);
            // Remove, not Contains: only the first session mapping to a name replaces the existing
            // file; later ones with the same name get a numbered suffix.
            bool replace = replaceable.Remove(fileName.ToLowerInvariant());
            int counter = 2;
            while (!replace && File.Exists(destination))
            {
                // Suffix numbers start at 2: "a.xrk" taken gives "a 2.xrk", then "a 3.xrk".
                destination = Path.Combine(folder, $"{Path.GetFileNameWithoutExtension(source)} {counter}{Path.GetExtension(source)}");
                counter++;
            }
            try
            {
                if (replace)
                {
                    // Via arquivo vizinho: se a cópia falha, o que já estava lá fica.
                    var staging = Path.Combine(folder, "." + Guid.NewGuid().ToString("N"));
                    try
                    {
                        File.Copy(source, staging);
                        File.Move(staging, destination, overwrite: true);
                    }
                    finally
                    {
                        // Removes the staging copy only when the copy worked but the move failed.
                        if (File.Exists(staging)) File.Delete(staging);
                    }
                }
                else
                {
                    File.Copy(source, destination);
                }
                if (entry.Session.StartDate is { } date)
                    File.SetLastWriteTime(destination, date);
                exported.Add(destination);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // Failures are keyed by session file name, so sessions sharing a name keep only
                // the last message.
                failed[entry.Session.FileName] = error.Message;
            }
        }
        return (exported, failed);
    }
}
