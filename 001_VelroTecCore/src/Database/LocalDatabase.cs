using System.Text;
using System.Text.Json;
using VelroTec.Core.Formato;

namespace VelroTec.Core.Database;

/// <summary>
/// Armazenamento local do aplicativo. Este arquivo só traduz a interface que a aplicação usa
/// para as operações do núcleo. Cada pasta tem o seu banco.
/// </summary>
public sealed class LocalDatabase
{
    // Nomes das coleções, os mesmos que o banco sempre usou.

    public static class Col
    {
        public const string Devices = "dispositivos";
        public const string Sessions = "sessoes";
        public const string Files = "arquivos";
        public const string Tags = "etiquetas";
        public const string Drivers = "pilotos";
        public const string Tracks = "pistas";
        public const string Championships = "campeonatos";
        public const string Maps = "mapas";
        public const string MathChannels = "canais";
        public const string TrackSettings = "pistas_ajustes";
        public const string Dismissed = "excluidos";
    }

    /// <summary>
    /// O item de uma coleção. Order é opcional.
    /// </summary>
    public sealed record Item(string Id, string Json, double? Order = null);

    public string Folder { get; }

    private string Key => Folder;

    private LocalDatabase(string folder)
    {
        Folder = folder;
    }

    private readonly object _lock = new();
    private readonly Dictionary<string, (string Sha, long Size)> _hashes = new();

    /// <summary>
    /// Os ids que a gente já sabe que estão no banco, por coleção.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> _known = new();

    // Cada pasta tem uma única instância aberta: abrir duas vezes o mesmo caminho criaria duas
    // instâncias para o mesmo banco.
    private static readonly object Registry = new();
    private static readonly Dictionary<string, LocalDatabase> Opened = new();

    /// <summary>
    /// O banco desta pasta, aberto uma vez e reutilizado.
    /// </summary>
    public static LocalDatabase Open(string root)
    {
        lock (Registry)
        {
            var folder = Path.Combine(root, "banco");

            // A cached instance is returned only while its folder still exists. Otherwise the
            // entry is dropped and the core is told to close that path before a new instance opens
            // it again.
            if (Opened.TryGetValue(folder, out var db))
            {
                if (Directory.Exists(folder))
                {
                    return db;
                }

                // A pasta foi removida no meio da execução: a instância aberta aponta para o
                // caminho antigo. Fecha e abre de novo.
                Opened.Remove(folder);
                Core.Nucleo.Nucleo.Value(Nucleo.Op.BancoClose, w => w.Str(folder), _ => 0);
            }

            db = new LocalDatabase(folder);
            // The open runs under the registry lock, so two callers with the same root cannot both
            // create an instance for one folder.
            db.Call<bool>(Nucleo.Op.BancoOpen, write: false,
                w => w.Str(db.Key), r => r.Bool());

            // Sem o metadado da migração: marca a pasta como nova.
            if (db.Meta("migracao_json") is null)
            {
                // The migration metadata is read through Meta, which returns null on a failed read
                // as well. A read error therefore also marks the folder as fresh.
                LibraryRows.MarkFresh(db);
            }

            // The instance is registered only after the open and the fresh check succeed. If the
            // open throws, nothing is cached and the next Open tries again.
            Opened[folder] = db;
            return db;
        }
    }

    /// <summary>
    /// Fecha o banco de uma pasta. A próxima abertura abre de novo.
    /// </summary>
    public static void Close(string root)
    {
        lock (Registry)
        {
            var folder = Path.Combine(root, "banco");
            // The entry is removed even if the core close then throws, so the next Open always
            // creates a new instance.
            Opened.Remove(folder);
            Nucleo.Nucleo.Value(Nucleo.Op.BancoClose, w => w.Str(folder), _ => 0);
        }
    }

    /// <summary>Defeito usado pelos testes: finge uma gravação que falha.</summary>
    public static bool FailWrites { get; set; }

    /// <summary>
    /// Chama o binário uma vez e traduz a falha.
    /// </summary>
    private T Call<T>(Nucleo.Op op, bool write, Action<Nucleo.WireWriter>? input,
        Func<Nucleo.WireReader, T> read)
    {
        // The test switch is checked before calling the core, so no write reaches the native side
        // while it is on. Reads ignore it.
        if (write && FailWrites)
        {
            throw new BancoException(3, "gravação desligada no teste");
        }

        try
        {
            return Core.Nucleo.Nucleo.Call(op, input, read);
        }
        catch (Core.Nucleo.NucleoException e)
        {
            // Core failures reach callers as BancoException with the same code and message, so
            // callers catch one exception type.
            throw new BancoException(e.Code, e.Message);
        }
    }

    private static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>
    /// Avisa quem escuta quando algo mudou e devolve a contagem recebida.
    /// </summary>
    private int Notify(int n)
    {
        // Listeners are told only when the core reports at least one changed item. A zero count
        // from a write stays silent.
        if (n > 0)
        {
            Changed?.Invoke();
        }

        return n;
    }

    /// <summary>Avisa quem mostra o banco: ele mudou desde a última vista.</summary>
    public event Action? Changed;

    // ---------- interface do banco ----------

    /// <summary>
    /// Todos os itens de uma coleção, com o JSON como está gravado.
    /// </summary>
    public List<(string Id, string Json)> List(string c) =>
        Call(Nucleo.Op.BancoList, write: false,
            w => { w.Str(Key); w.Str(c); },
            r => r.List(x => (x.Str(), x.Str())));

    /// <summary>O item de uma coleção, ou nulo se não existir.</summary>
    public string? Get(string c, string id) =>
        Call(Nucleo.Op.BancoGet, write: false,
            w => { w.Str(Key); w.Str(c); w.Str(id); },
            r => r.OptStr());

    /// <summary>
    /// Todos os itens de uma coleção, já decodificados. Item cujo JSON não serve não aparece na
    /// lista.
    /// </summary>
    public List<(string Id, T Value)> Decode<T>(string c, Func<JsonElement, T> f)
    {
        var items = new List<(string Id, T Value)>();
        foreach (var (id, json) in List(c))
        {
            try
            {
                // Only the listed exception types are skipped. Any other exception from the
                // decoder stops the whole read before the known ids are updated.
                items.Add((id, f(J.Parse(json))));
            }
            catch (Exception e) when (e is FormatException or JsonException or InvalidOperationException)
            {
                // um item ruim (JSON inválido ou campo de um tipo que não serve) não derruba a leitura
            }
        }

        // Guarda os ids lidos, para Save saber o que apagar.
        lock (_lock)
        {
            if (!_known.TryGetValue(c, out var known))
            {
                _known[c] = known = new HashSet<string>();
            }

            // Only ids that decoded are remembered. An item with bad JSON stays unknown, so Save
            // will not delete it.
            known.UnionWith(items.Select(r => r.Id));
        }

        return items;
    }

    private static void Items(Nucleo.WireWriter w, IReadOnlyCollection<Item> items)
    {
        // Each item is written as id, JSON, then optional order, with the count first. The core
        // reads the fields in that order.
        w.Count(items.Count);
        foreach (var (id, json, order) in items)
        {
            w.Str(id);
            w.Str(json);
            w.OptF64(order);
        }
    }

    internal static string Utf8(byte[] b) => Encoding.UTF8.GetString(b);

    /// <summary>
    /// Troca todo o conteúdo da coleção pelo que vier.
    /// </summary>
    public int Replace(string c, IReadOnlyCollection<Item> items) =>
        Notify(Call(Nucleo.Op.BancoReplace, write: true,
            w => { w.Str(Key); w.Str(c); w.I64(Now); Items(w, items); }, r => r.Count()));

    public int Put(string c, IReadOnlyCollection<Item> items) =>
        Notify(Call(Nucleo.Op.BancoPut, write: true,
            w => { w.Str(Key); w.Str(c); w.I64(Now); Items(w, items); }, r => r.Count()));

    public int Delete(string c, IReadOnlyCollection<string> ids) =>
        Notify(Call(Nucleo.Op.BancoDelete, write: true,
            w => { w.Str(Key); w.Str(c); w.I64(Now); w.Strs(ids); }, r => r.Count()));

    /// <summary>
    /// Valor de um metadado. Nulo também quando a leitura falha.
    /// </summary>
    public string? Meta(string name)
    {
        try
        {
            return Call(Nucleo.Op.BancoMeta, write: false,
                w => { w.Str(Key); w.Str(name); },
                r => r.OptStr());
        }
        catch (BancoException)
        {
            return null;
        }
    }

    public void SetMeta(string name, string? value)
    {
        Call<int>(Nucleo.Op.BancoSetMeta, write: true,
            w => { w.Str(Key); w.Str(name); w.OptStr(value); }, _ => 0);
    }

    /// <summary>
    /// Salva uma coleção como ela deve ficar. O que já era conhecido e não veio agora é apagado
    /// depois da gravação.
    /// </summary>
    public int Save(string c, IReadOnlyCollection<Item> items)
    {
        // Save works out the deletions from the ids known before this call and puts the new id set
        // in place only after Put and Delete both succeed. If either throws, the old known set
        // stays, so a retry deletes the same ids again.
        var ids = items.Select(i => i.Id).ToHashSet();

        List<string> gone;
        lock (_lock)
        {
            // Ids that were never read through Decode are not in the known set, so Save never
            // deletes them. Example: known {a,b,c} and items {b,d} give gone = [a,c]. The ordinal
            // sort keeps the delete list in the same order on every run.
            gone = (_known.GetValueOrDefault(c) ?? [])
                .Except(ids)
                .OrderBy(s => s, StringComparer.Ordinal)
                .ToList();
        }

        // Put comes before Delete, so a failed Put leaves every old item in place instead of a
        // half-emptied collection.
        var n = Put(c, items);
        if (gone.Count > 0)
        {
            n += Delete(c, gone);
        }

        lock (_lock)
        {
            // Decode only adds to the known set. Save replaces it whole, so an id dropped here is
            // no longer a delete candidate.
            _known[c] = ids;
        }

        return n;
    }

    /// <summary>
    /// Quantos itens cada coleção tem e quantos arquivos existem.
    /// </summary>
    public (Dictionary<string, int> Collections, int Files) Summary()
    {
        return Call(Nucleo.Op.BancoSummary, write: false, w => w.Str(Key), r =>
        {
            var cs = r.List(x => (c: x.Str(), n: x.Count()));
            var collections = new Dictionary<string, int>();
            foreach (var (c, n) in cs)
            {
                // TryAdd keeps the first count when a collection name repeats in the reply.
                collections.TryAdd(c, n);
            }

            // The file total follows the collection list in the reply, so it must be read after
            // the list.
            return (collections, r.Count());
        });
    }

    /// <summary>Sha-256 em hex minúsculo, calculado no núcleo.</summary>
    public static string Sha256(byte[] data) =>
        Core.Nucleo.Nucleo.Value(Nucleo.Op.Sha256, w => w.Data(data), r => r.Str());

    /// <summary>
    /// O sha-256 de um arquivo, com cache por nome e data de modificação: arquivo que não mudou não
    /// é relido. Mover o arquivo ou mexer nele de novo faz o cache não casar, o que recalcula.
    /// </summary>
    internal (string Sha, long Size)? Hash(string path, string file, DateTime at)
    {
        // The key joins the file name with the formatted modification time. Example: the same name
        // with a new time is a new key, and the old entry is never removed.
        var key = file + "|" + J.Date(at);
        lock (_lock)
        {
            if (_hashes.TryGetValue(key, out var d))
            {
                return d;
            }
        }

        // A missing or unreadable file gives null and is not cached, so a later call tries again.
        if (!File.Exists(path))
        {
            return null;
        }

        byte[] bytes;
        try
        {
            bytes = File.ReadAllBytes(path);
        }
        catch (IOException)
        {
            return null;
        }

        // The size is the byte count read, not a separate file stat.
        var digest = (Sha256(bytes), (long)bytes.Length);
        lock (_lock)
        {
            _hashes[key] = digest;
        }

        return digest;
    }

    /// <summary>Registra um sha já conhecido.</summary>
    internal void Remember(string file, DateTime at, string sha, long size)
    {
        lock (_lock)
        {
            // Uses the same key format as Hash, so a remembered value is found there without
            // reading the file.
            _hashes[file + "|" + J.Date(at)] = (sha, size);
        }
    }
}
