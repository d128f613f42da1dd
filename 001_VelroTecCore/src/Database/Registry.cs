using System;
using System.Collections.Generic;
using System.Linq;

namespace VelroTec.Core.Database;

/// <summary>Um piloto. Mesmos campos do XGPS Database e do macOS.</summary>
public sealed class DriverRecord : IRegistryRecord
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    /// <summary>Número do piloto — o campo que casa com o Mychron.</summary>
    public string Number { get; set; } = "";
    public string Category { get; set; } = "";
    public string WeightKg { get; set; } = "";
    public string Notes { get; set; } = "";
    /// <summary>«Driver» do Mychron.</summary>
    public string? MychronName { get; set; }

    public DatabaseField Field => DatabaseField.Driver;

    public string DashName
    {
        get => MychronName ?? "";
        // An empty string is stored as null, so ToJson leaves "mychronName" out instead of writing
        // "".
        set => MychronName = value.Length == 0 ? null : value;
    }

    /// <summary>
    /// After a rename the old name is kept as the dash name, but only if none was set, so the link
    /// to the logger's "Driver" still holds.
    /// </summary>
    public void Renamed(string old) { if (DashName.Length == 0) DashName = old; }
    /// <summary>
    /// A shallow copy is enough since every field is a string or a Guid.
    /// </summary>
    public DriverRecord Copy() => (DriverRecord)MemberwiseClone();

    // --- Protocolo Swift: {"id","name","number","category","weightKg","notes"}. ---
    // Campo gravado como `null` é lido como se ausente: para o Swift os vazios
    // (piloto sem número…) são a string vazia, e um `null` viraria outra coisa
    // por baixo do mesmo nome — divergência que o teste de JSON pegaria. `mychronName`
    // só aparece quando há valor; para o Swift é opcional.
    public string ToJson() => new Formato.JObj()
        .Uuid("id", Id).Str("name", Name).Str("number", Number).Str("category", Category)
        .Str("weightKg", WeightKg).Str("notes", Notes).OptStr("mychronName", MychronName).ToString();

    /// <summary>
    /// "name" is read as required and the other strings as optional; "mychronName" may be absent
    /// and then stays null.
    /// </summary>
    public static DriverRecord FromJson(System.Text.Json.JsonElement e) => new()
    {
        Id = Formato.JRead.Uuid(e, "id"), Name = Formato.JRead.ReqS(e, "name"),
        Number = Formato.JRead.S(e, "number"), Category = Formato.JRead.S(e, "category"),
        WeightKg = Formato.JRead.S(e, "weightKg"), Notes = Formato.JRead.S(e, "notes"),
        MychronName = Formato.JRead.OptS(e, "mychronName"),
    };
}

/// <summary>Uma pista. <see cref="MychronName"/> é o «Track» do Mychron.</summary>
public sealed class TrackRecord : IRegistryRecord
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string City { get; set; } = "";
    /// <summary>Extensão em metros (livre — formata decimal igual no Linux).</summary>
    public string LengthM { get; set; } = "";
    public string Direction { get; set; } = "";
    public string MychronName { get; set; } = "";
    public string Notes { get; set; } = "";

    public DatabaseField Field => DatabaseField.Track;

    /// <summary>
    /// Same rule as for drivers: the old name becomes the logger's "Track" name only when it is
    /// empty.
    /// </summary>
    public void Renamed(string old) { if (MychronName.Length == 0) MychronName = old; }
    public TrackRecord Copy() => (TrackRecord)MemberwiseClone();

    // --- Protocolo Swift: {"id","name","city","lengthM","direction","mychronName","notes"}. ---
    public string ToJson() => new Formato.JObj()
        .Uuid("id", Id).Str("name", Name).Str("city", City).Str("lengthM", LengthM)
        .Str("direction", Direction).Str("mychronName", MychronName).Str("notes", Notes).ToString();

    public static TrackRecord FromJson(System.Text.Json.JsonElement e) => new()
    {
        Id = Formato.JRead.Uuid(e, "id"), Name = Formato.JRead.ReqS(e, "name"),
        City = Formato.JRead.S(e, "city"), LengthM = Formato.JRead.S(e, "lengthM"),
        Direction = Formato.JRead.S(e, "direction"), MychronName = Formato.JRead.S(e, "mychronName"),
        Notes = Formato.JRead.S(e, "notes"),
    };
}

/// <summary>Um campeonato.</summary>
public sealed class ChampionshipRecord : IRegistryRecord
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string Track { get; set; } = "";
    public string Location { get; set; } = "";
    public string Season { get; set; } = "";
    public string Category { get; set; } = "";
    public string Notes { get; set; } = "";

    public DatabaseField Field => DatabaseField.Championship;
    /// <summary>
    /// Championships are not tied to a logger name, so a rename has nothing to keep.
    /// </summary>
    public void Renamed(string old) { }

    public ChampionshipRecord Copy() => (ChampionshipRecord)MemberwiseClone();

    /// <summary>Categorias, uma por linha, sem repetir, na ordem da primeira aparição.</summary>
    public List<string> Categories
    {
        get
        {
            var seen = new HashSet<string>();
            // Duplicates are found ignoring case, but the first spelling is kept, so "KZ\nkz\n Kz
            // " gives ["KZ"].
            return Category.Split('\n')
                .Select(s => s.Trim())
                .Where(s => s.Length > 0 && seen.Add(s.ToLowerInvariant()))
                .ToList();
        }
        // The setter stores the list as given, without trimming or removing duplicates; the getter
        // only cleans it when read back.
        set => Category = string.Join("\n", value);
    }

    // --- Protocolo Swift: {"id","name","track","location","season","category","notes"}. ---
    public string ToJson() => new Formato.JObj()
        .Uuid("id", Id).Str("name", Name).Str("track", Track).Str("location", Location)
        .Str("season", Season).Str("category", Category).Str("notes", Notes).ToString();

    public static ChampionshipRecord FromJson(System.Text.Json.JsonElement e) => new()
    {
        Id = Formato.JRead.Uuid(e, "id"), Name = Formato.JRead.ReqS(e, "name"),
        Track = Formato.JRead.S(e, "track"), Location = Formato.JRead.S(e, "location"),
        Season = Formato.JRead.S(e, "season"), Category = Formato.JRead.S(e, "category"),
        Notes = Formato.JRead.S(e, "notes"),
    };
}

/// <summary>Cabeçalho do card de categoria: nome + nº de sessões e pilotos + melhor volta.</summary>
public sealed record ChampionshipCategory(string Name, int Sessions, int Drivers, long? BestLapMs);

/// <summary>Cabeçalho de um card: nº de sessões, melhor volta (ms) e última data.</summary>
public sealed record RegistryStats(int Sessions, long? BestLapMs, DateTime? LastDate);

public sealed class RegistryException : Exception
{
    public RegistryException(string message) : base(message) { }

    public static RegistryException EmptyName() => new("Informe o nome.");
    public static RegistryException Duplicate(string n) => new($"Já existe um cadastro com o nome \"{n}\".");
}
