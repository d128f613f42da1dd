using VelroTec.Core.Database;

namespace VelroTec.Core.Tests;

public class DatabaseTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "velrotec-db-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        LocalDatabase.Close(_root);
        Directory.Delete(_root, true);
    }

    [Fact]
    public void StoreKeepsItemsOrderMetaAndCountsAcrossReopen()
    {
        var db = LocalDatabase.Open(_root);
        const string odd = "{\"t\":\"a\tb\\\\n\nc\r\"}";
        Assert.Equal(5, db.Put("pilotos", [new("z", "{}"), new("y", "{}", 2), new("x", odd, 1), new("b", "{}"), new("a", "{}")]));
        // Só conta o que mudou: z igual, a ganhou ordem.
        Assert.Equal(1, db.Put("pilotos", [new("z", "{}"), new("a", "{}", 0.5)]));
        Assert.Equal(1, db.Delete("pilotos", ["y", "nada"]));
        Assert.Equal(2, db.Replace("pistas", [new("p", "{}"), new("q", "{}")]));
        Assert.Equal(2, db.Replace("pistas", [new("q", "{}"), new("r", "{\"n\":1}")]));
        db.SetMeta("k", "v\tw");
        db.SetMeta("apagar", "x");
        db.SetMeta("apagar", null);

        LocalDatabase.Close(_root);
        db = LocalDatabase.Open(_root);
        Assert.Equal(["a", "x", "b", "z"], db.List("pilotos").Select(i => i.Id));
        Assert.Equal(odd, db.Get("pilotos", "x"));
        Assert.Null(db.Get("pilotos", "y"));
        Assert.Equal(["q", "r"], db.List("pistas").Select(i => i.Id));
        Assert.Equal("v\tw", db.Meta("k"));
        Assert.Null(db.Meta("apagar"));
        var (cols, pending) = db.Summary();
        Assert.Equal((4, 2), (cols["pilotos"], cols["pistas"]));
        // Mudanças à espera da nuvem: 5 pilotos (y apagado) e 3 pistas (p apagada).
        Assert.Equal(8, pending);
    }
}
