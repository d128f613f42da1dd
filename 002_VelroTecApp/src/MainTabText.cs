/*
 * Maps each main tab to its display title, icon glyph and the raw key stored in settings, and
 * restores the saved tab from the "abaSelecionada" setting, which falls back to "download" when
 * unset.
 */
namespace VelroTec.App;

using VelroTec.App.Infra;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;
using CG = global::Microsoft.UI.Xaml.Controls;

/// <summary>Título, glifo e chave salva de cada aba principal.</summary>
public static class MainTabText
{
    /// <summary>
    /// The discard arm covers Config and any other value, so it also catches tabs with no explicit
    /// arm.
    /// </summary>
    public static string Title(this MainTab t) => t switch { MainTab.Download => "Download", MainTab.Database => "Database", MainTab.Analise => "Análise", MainTab.Admin => "Admin", _ => "Configuração" };
    public static string Glyph(this MainTab t) => t switch { MainTab.Download => "\uE896", MainTab.Database => "\uE8F1", MainTab.Analise => "\uE9D2", MainTab.Admin => "\uEA18", _ => "\uE713" };
    public static string Raw(this MainTab t) => t switch { MainTab.Download => "download", MainTab.Database => "database", MainTab.Analise => "analise", MainTab.Admin => "admin", _ => "config" };
    public static readonly MainTab[] Visible = { MainTab.Download, MainTab.Database, MainTab.Analise, MainTab.Config };
    /// <summary>
    /// Only visible tabs can match, so a stored "admin" or unknown key yields the enum's default
    /// value rather than Admin.
    /// </summary>
    public static MainTab Stored() => Visible.FirstOrDefault(t => t.Raw() == Ajustes.Text("abaSelecionada", "download"));
}
