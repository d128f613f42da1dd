using VelroTec.App.Infra;
using VelroTec.Core.Telemetria;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;

namespace VelroTec.App.Mapa;

/// <summary>
/// Folhas modais e botões usados pelos mapas.
/// </summary>
internal static class Sheet
{
    public static SheetWindow Make(XamlRoot root, FrameworkElement content, double width, double height) =>
        new(root, content, width, height);

    public static Button Primary(string text, Action click)
    {
        Button b = new() { Content = text, Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["AccentButtonStyle"] };
        b.Click += (_, _) => click();
        return b;
    }

    public static Button Normal(string text, Action click)
    {
        Button b = new() { Content = text };
        b.Click += (_, _) => click();
        return b;
    }
}

/// <summary>
/// Folha modal sem ContentDialog: uma camada esbatida por cima da janela, com o conteúdo ao centro. Fecha por
/// Escape ou por <see cref="Hide"/>.
/// </summary>
internal sealed class SheetWindow
{
    private readonly Grid _host;
    private readonly Grid _layer;
    private readonly SizeChangedEventHandler _fit;
    private readonly TaskCompletionSource _closed = new();
    private readonly Microsoft.UI.Xaml.Input.KeyboardAccelerator _esc = new() { Key = VirtualKey.Escape };

    public SheetWindow(XamlRoot root, FrameworkElement content, double width, double height)
    {
        // The window root content must be a Grid; the layer is added to it as a child.
        _host = (Grid)root.Content;
        Border card = new()
        {
            Child = content, CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1),
            BorderBrush = new SolidColorBrush(Palette.WithAlpha(Colors.Gray, 0.35)),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
        };
        _layer = new Grid { Background = new SolidColorBrush(Palette.WithAlpha(Colors.Black, 0.35)) };
        _layer.Children.Add(card);
        // Spans every row and column so the dim layer covers the whole grid, with at least one of
        // each.
        Grid.SetColumnSpan(_layer, Math.Max(1, _host.ColumnDefinitions.Count));
        Grid.SetRowSpan(_layer, Math.Max(1, _host.RowDefinitions.Count));
        // Drawn above the other children of the host.
        Canvas.SetZIndex(_layer, 1000);
        // a ficha nunca sai da janela: encolhe até caber, com folga à volta
        void Fit() { content.Width = Math.Max(320, Math.Min(width, _host.ActualWidth - 40)); content.Height = Math.Max(300, Math.Min(height, _host.ActualHeight - 40)); }
        Fit();
        _fit = (_, _) => Fit();
        _layer.KeyDown += (_, e) => { if (e.Key == VirtualKey.Escape) { e.Handled = true; Hide(); } };
        _layer.Tapped += (_, e) => e.Handled = true;   // o fundo esbatido não deixa passar o clique
    }

    public Task ShowAsync()
    {
        _host.Children.Add(_layer);
        // Refit on every resize while open; removed again in Hide.
        _host.SizeChanged += _fit;
        // o acelerador sobe ao _host enquanto a ficha está aberta e sai no fim
        _esc.Invoked += (_, e) => { e.Handled = true; Hide(); };
        _host.KeyboardAccelerators.Add(_esc);
        // Focus moves to the layer once it loads, so Escape reaches its KeyDown handler.
        _layer.Loaded += (_, _) => _layer.Focus(FocusState.Programmatic);    // Escape chega mesmo sem o utilizador clicar
        return _closed.Task;
    }

    public void Hide()
    {
        // Closing twice does nothing; the second call would try to remove things already gone.
        if (_closed.Task.IsCompleted) return;
        _host.KeyboardAccelerators.Remove(_esc);
        _host.SizeChanged -= _fit;
        _host.Children.Remove(_layer);
        // Completes the task returned by ShowAsync, which lets the caller carry on.
        _closed.TrySetResult();
    }
}

/// <summary>Botão com o menu do fundo do mapa: nenhum, mapa ou mapa e satélite.</summary>
internal static class BackgroundMenu
{
    public static Button Make(Palette p, Action changed)
    {
        MapBackground bg = MapSetting.Current;
        // The button itself does nothing when clicked; its flyout opens the menu.
        Button b = Ui.Plain(Ui.H(6, Ui.I("\uE707", 12, p.Text), Ui.T("Fundo: " + MapBackgrounds.Title(bg), 12)), () => { }, "Fundo do mapa: sem fundo, OpenStreetMap ou satélite");
        MenuFlyout menu = new();
        foreach (MapBackground choice in new[] { MapBackground.None, MapBackground.Osm, MapBackground.Satellite })
        {
            RadioMenuFlyoutItem it = new()
            {
                Text = MapBackgrounds.Title(choice), IsChecked = bg == choice, GroupName = "fundo",
                IsEnabled = MapSetting.Available(choice)
            };
            // The setting is saved before the callback, so changed() already reads the new choice.
            it.Click += (_, _) => { MapSetting.Set(choice); changed(); };
            menu.Items.Add(it);
        }
        b.Flyout = menu;
        return b;
    }
}
