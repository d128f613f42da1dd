/*
 * Describes the three registry screens (drivers, championships and tracks) as data, so one page
 * can render any of them: titles, icon glyph, the settings key for column widths, the empty-state
 * text, the editable fields and a factory for blank records. Each RegistryField pairs a key and
 * label with a getter and setter over IRegistryRecord, so the page reads and writes values without
 * knowing the concrete record type. CategoryRow carries one editable category name together with
 * the name it started from.
 */
using System;
using System.Collections.Generic;
using VelroTec.Core.Database;

namespace VelroTec.App.Paginas;

// Metadados de um cadastro (pilotos, campeonatos, pistas).
public sealed record RegistrySpec(string Title, string Singular, string NewTitle,
    string Glyph, string WidthsKey, string EmptyText,
    List<RegistryField> Fields, Func<IRegistryRecord> Make)
{
    /// <summary>
    /// Only Driver and Championship are matched by name; any other DatabaseField value falls to the
    /// discard arm and gets the tracks spec. Every call builds a new spec with new field lists.
    /// Apart from "name", which uses IRegistryRecord.Name directly, each getter and setter casts to
    /// the record class that the same spec's Make creates. A spec must therefore only be used with
    /// its own records: handing a TrackRecord to the driver fields throws InvalidCastException on
    /// the cast.
    /// </summary>
    public static RegistrySpec For(DatabaseField f) => f switch
    {
        DatabaseField.Driver => new RegistrySpec("Pilotos", "piloto", "Novo piloto", "\uE716", "colunasPilotos",
            "Cadastre os pilotos para organizar as sessões por piloto.\n" +
            "O nome cadastrado aparece como sugestão nas etiquetas das sessões.",
            new List<RegistryField>
            {
                new("name", "Nome", r => r.Name, (r, v) => r.Name = v, "Ex.: Carlos Souza"),
                new("number", "Número", r => ((DriverRecord)r).Number, (r, v) => ((DriverRecord)r).Number = v, "Ex.: 27", 70),
                new("category", "Categoria", r => ((DriverRecord)r).Category, (r, v) => ((DriverRecord)r).Category = v, "Ex.: Light", 110),
                new("weight", "Peso (kg)", r => ((DriverRecord)r).WeightKg, (r, v) => ((DriverRecord)r).WeightKg = v, "Ex.: 72,5", 80),
                new("dash", "Nome no MyChron", r => ((DriverRecord)r).DashName, (r, v) => ((DriverRecord)r).DashName = v, "Como o painel chama o piloto"),
                new("notes", "Notas", r => ((DriverRecord)r).Notes, (r, v) => ((DriverRecord)r).Notes = v, "", null, true),
            },
            () => new DriverRecord()),
        DatabaseField.Championship => new RegistrySpec("Campeonatos", "campeonato", "Novo campeonato", "\uE734",
            "colunasCampeonatos",
            "Cadastre os campeonatos para organizar as sessões por campeonato.\n" +
            "O nome cadastrado aparece como sugestão na etiqueta Campeonato das sessões.",
            new List<RegistryField>
            {
                new("name", "Nome", r => r.Name, (r, v) => r.Name = v, "Ex.: Copa Speed Park 2026"),
                new("track", "Pista", r => ((ChampionshipRecord)r).Track, (r, v) => ((ChampionshipRecord)r).Track = v, "Vazio = a mais usada nas sessões"),
                new("city", "Local", r => ((ChampionshipRecord)r).Location, (r, v) => ((ChampionshipRecord)r).Location = v, "Ex.: Birigui - SP"),
                new("season", "Temporada", r => ((ChampionshipRecord)r).Season, (r, v) => ((ChampionshipRecord)r).Season = v, "Ex.: 2026"),
                new("category", "Categorias", r => ((ChampionshipRecord)r).Category, (r, v) => ((ChampionshipRecord)r).Category = v, ""),
                new("notes", "Notas", r => ((ChampionshipRecord)r).Notes, (r, v) => ((ChampionshipRecord)r).Notes = v, "", null, true),
            },
            () => new ChampionshipRecord()),
        _ => new RegistrySpec("Pistas", "pista", "Nova pista", "\uE7C1", "colunasPistas",
            "Cadastre as pistas para organizar as sessões por pista.\n" +
            "O nome cadastrado aparece como sugestão nas etiquetas das sessões.",
            new List<RegistryField>
            {
                new("name", "Nome", r => r.Name, (r, v) => r.Name = v, "Ex.: Speed Park"),
                new("city", "Cidade", r => ((TrackRecord)r).City, (r, v) => ((TrackRecord)r).City = v, "Ex.: Birigui - SP", 130),
                new("direction", "Sentido", r => ((TrackRecord)r).Direction, (r, v) => ((TrackRecord)r).Direction = v, "Horário / Anti-horário", 100),
                new("notes", "Notas", r => ((TrackRecord)r).Notes, (r, v) => ((TrackRecord)r).Notes = v, "", null, true),
            },
            () => new TrackRecord()),
    };
}

// Uma linha editável do modal de categorias do campeonato: Old é o nome
// original, Name o nome em edição e Stats os dados da categoria.
public sealed class CategoryRow
{
    /// <summary>
    /// Has no initializer, so it is null unless the creator sets it, and it cannot change after
    /// construction.
    /// </summary>
    public string Old { get; init; }
    /// <summary>
    /// Starts empty rather than null, so callers can read it without a null check.
    /// </summary>
    public string Name { get; set; } = "";
    /// <summary>
    /// Nullable, so a row may have no category data attached.
    /// </summary>
    public ChampionshipCategory? Stats { get; init; }
}
