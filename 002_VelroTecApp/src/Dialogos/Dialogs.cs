using VelroTec.Core.Analise;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace VelroTec.App.Dialogos;

/// <summary>Diálogos pequenos: a escolha de uma cor.</summary>
public static class Dialogs
{
    /// <summary>As cores prontas, na ordem das voltas: as principais, depois as extras.</summary>
    public static IReadOnlyList<string> Swatches => LapColors.All;

    /// <summary>
    /// Abre o seletor de cor sobre a janela, começando em <paramref name="initialHex"/>; só um OK
    /// entrega a cor, em "#RRGGBB".
    /// </summary>
    public static async void PickColor(Window owner, string initialHex, string title, Action<string> picked)
    {
        var rgb = LapColors.Rgb(initialHex) ?? LapColors.Rgb(LapColors.All[0])!.Value;
        var picker = new ColorPicker
        {
            Color = Windows.UI.Color.FromArgb(255, rgb.R, rgb.G, rgb.B),
            IsAlphaEnabled = false, IsMoreButtonVisible = false, IsColorChannelTextInputVisible = false,
        };
        var d = new ContentDialog
        {
            XamlRoot = owner.Content.XamlRoot, Title = title, Content = picker,
            PrimaryButtonText = "OK", CloseButtonText = "Cancelar", DefaultButton = ContentDialogButton.Primary,
        };
        if (await d.ShowAsync() != ContentDialogResult.Primary) return;
        var c = picker.Color;
        picked($"#{c.R:X2}{c.G:X2}{c.B:X2}");
    }
}
