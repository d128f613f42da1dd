/*
 * Builds WinUI controls in code instead of XAML: factory methods create text blocks, icons,
 * panels, cards and buttons, and extension methods chain layout settings such as grid placement
 * and margins onto an element, returning that same element so calls can nest. Colours come from a
 * Palette instance passed in or from its static brushes. Buttons and menu items take an Action and
 * wire it to Click, ignoring sender and arguments. Dialog helpers show a ContentDialog on a given
 * XamlRoot, and menus close open tooltips on their root as they open.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Input;
using Windows.Graphics;
using Windows.UI;

namespace VelroTec.App.Infra;

public static class Ui
{
    /// <summary>
    /// The comma-separated family is a fallback list: Cascadia Mono is used when installed,
    /// otherwise Consolas.
    /// </summary>
    public static readonly FontFamily Mono = new("Cascadia Mono, Consolas");

    // ---- builders ----
    public static TextBlock T(string text, double size = 13, Windows.UI.Text.FontWeight? weight = null, Brush? color = null, bool wrap = false)
    {
        // Every text block gets character-ellipsis trimming, so an unwrapped line is cut at the
        // available width; a null weight falls back to Normal.
        var t = new TextBlock { Text = text, FontSize = size, FontWeight = weight ?? FontWeights.Normal, TextTrimming = TextTrimming.CharacterEllipsis };
        // Foreground is set only when a colour is given; otherwise the text keeps its default or
        // inherited brush.
        if (color != null) t.Foreground = color;
        t.TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap;
        return t;
    }

    public static TextBlock Num(this TextBlock t)
    {
        return t;
    }

    public static void Forget(this System.Threading.Tasks.Task t) { /* explicit fire-and-forget */ }

    public static FontIcon I(string glyph, double size = 14, Brush? color = null)
    {
        var i = new FontIcon { Glyph = glyph, FontSize = size };
        if (color != null) i.Foreground = color;
        return i;
    }

    public static StackPanel H(double spacing, params UIElement[] children)
    {
        var s = new StackPanel { Orientation = Orientation.Horizontal, Spacing = spacing };
        // Children are added in argument order; an empty argument list yields an empty panel.
        foreach (var c in children) s.Children.Add(c);
        return s;
    }

    public static StackPanel V(double spacing, params UIElement[] children)
    {
        var s = new StackPanel { Orientation = Orientation.Vertical, Spacing = spacing };
        foreach (var c in children) s.Children.Add(c);
        return s;
    }

    /// <summary>
    /// A one-pixel rule in the palette's line brush: width 1 for a vertical divider, height 1 for a
    /// horizontal one, the other dimension left to the container.
    /// </summary>
    public static Border Line(Palette p, bool vertical = false) =>
        vertical ? new Border { Width = 1, Background = p.Line } : new Border { Height = 1, Background = p.Line };

    /// <summary>
    /// The default padding of 0 puts the child directly against the one-pixel border.
    /// </summary>
    public static Border Card(Palette p, UIElement child, double padding = 0) => new()
    {
        Background = p.Card, BorderBrush = p.Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4),
        Padding = new Thickness(padding), Child = child,
    };

    /// <summary>
    /// The tooltip content is the plain string; calling this again on the same element replaces the
    /// earlier tooltip.
    /// </summary>
    public static void Tip(this FrameworkElement e, string text) => ToolTipService.SetToolTip(e, text);

    // Closes any tooltips still open on the given root.
    public static void CloseToolTips(XamlRoot? root)
    {
        // A null root does nothing.
        if (root == null) return;
        // Only popups whose child is a ToolTip are shut; other open popups on the root, such as
        // flyouts, stay open.
        foreach (var popup in VisualTreeHelper.GetOpenPopupsForXamlRoot(root)) if (popup.Child is ToolTip) popup.IsOpen = false;
    }

    // A borderless button around arbitrary content — the click target for rows, tiles and icon-only affordances.
    public static Button Plain(UIElement content, Action onClick, string? tip = null)
    {
        // No background, border or padding leaves only the content visible, and stretching the
        // content lets a row fill the button's full width.
        var b = new Button { Content = content, Background = Palette.Clear, BorderThickness = new Thickness(0), Padding = new Thickness(0), HorizontalContentAlignment = HorizontalAlignment.Stretch };
        b.Click += (_, _) => onClick();
        if (tip != null) b.Tip(tip);
        return b;
    }

    // A button that reads as part of the window chrome (circuit · close · alerts · social · settings) rather than a control.
    public static Button HeaderButton(Palette p, string glyph, string title, Action onClick, bool main = false, string? tip = null)
    {
        // The main variant draws a white glyph and title on orange; otherwise null colours leave
        // the default foreground.
        var content = H(6, I(glyph, 13, main ? Palette.White : null), T(title, 13, null, main ? Palette.White : null));
        content.VerticalAlignment = VerticalAlignment.Center;
        var b = new Button
        {
            Content = content, Height = 30,
            Padding = new Thickness(10, 0, 10, 0), CornerRadius = new CornerRadius(4),
            Background = main ? Palette.Orange : p.Card,
            BorderBrush = main ? Palette.Clear : p.Line, BorderThickness = new Thickness(1),
        };
        b.Click += (_, _) => onClick();
        if (tip != null) b.Tip(tip);
        return b;
    }

    /// <summary>
    /// Returns the same button so it can wrap or chain other builders.
    /// </summary>
    public static Button Wide(this Button b) { b.HorizontalAlignment = HorizontalAlignment.Stretch; return b; }

    public static Button SidebarItem(Palette p, string title, string glyph, bool on, int? count, Action onClick)
    {
        // A selected row is white on orange; an unselected row uses the palette text colour on a
        // clear background.
        var fg = on ? Palette.White : p.Text;
        var row = new Grid { Padding = new Thickness(10, 7, 10, 7), Background = on ? Palette.Orange : Palette.Clear, CornerRadius = new CornerRadius(4) };
        // Columns are a fixed 26-pixel icon slot, a star column that gives the label the remaining
        // width, and an auto column sized to the count.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var ic = I(glyph, 14, fg); ic.HorizontalAlignment = HorizontalAlignment.Left;
        row.Children.Add(ic);
        var label = T(title, 13, on ? FontWeights.SemiBold : FontWeights.Normal, fg);   // T() already trims with an ellipsis
        Grid.SetColumn(label, 1);
        row.Children.Add(label);
        // The count is shown only when it has a value; with null the auto column collapses to zero
        // width. A count of 12 shows as "12".
        if (count is { } n)
        {
            var c = T(n.ToString(), 12, FontWeights.SemiBold, on ? Palette.White : p.Secondary).Num();
            c.Margin = new Thickness(8, 0, 0, 0); Grid.SetColumn(c, 2);
            row.Children.Add(c);
        }
        // Plain wires the click and strips button chrome; Wide stretches the button to the sidebar
        // width.
        return Wide(Plain(row, onClick));
    }

    // A small explanatory note in the secondary tone (the text at 55%), wrapped; italic for an aside.
    public static TextBlock Note(string text, bool italic = false)
    {
        var t = T(text, 12, wrap: true);
        t.Opacity = 0.55;
        if (italic) t.FontStyle = Windows.UI.Text.FontStyle.Italic;
        return t;
    }

    // Section heading (grey, semibold).
    public static TextBlock Heading(Palette p, string text) => T(text, 15, FontWeights.SemiBold, p.Secondary);

    // Page title. A title is never wrapped across lines.
    public static TextBlock PageTitle(string text) => T(text, 30, FontWeights.Bold);

    // The page title inside a Viewbox that only ever scales it down, capped in height.
    public static Viewbox FittingTitle(string text) => new()
    {
        Child = PageTitle(text), StretchDirection = StretchDirection.DownOnly,
        HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center,
        MaxHeight = 40,
    };

    // ---- layout shorthands ----
    public static void Col(this Grid g, params GridLength[] widths) { foreach (var w in widths) g.ColumnDefinitions.Add(new ColumnDefinition { Width = w }); }
    /// <summary>
    /// Row and Col append definitions, so calling either twice adds to the existing ones rather
    /// than replacing them.
    /// </summary>
    public static void Row(this Grid g, params GridLength[] heights) { foreach (var h in heights) g.RowDefinitions.Add(new RowDefinition { Height = h }); }
    /// <summary>
    /// Star(2) gives a column twice the share of a Star() column.
    /// </summary>
    public static GridLength Star(double v = 1) => new(v, GridUnitType.Star);
    public static GridLength Px(double v) => new(v);
    public static GridLength Auto => GridLength.Auto;
    public static T At<T>(this T e, int row = 0, int col = 0, int colSpan = 1) where T : FrameworkElement
    {
        Grid.SetRow(e, row); Grid.SetColumn(e, col);
        // A colSpan of 1 or less leaves ColumnSpan untouched, so a span set earlier stays in
        // effect.
        if (colSpan > 1) Grid.SetColumnSpan(e, colSpan);
        return e;
    }
    public static Grid Add(this Grid g, params FrameworkElement[] children) { foreach (var c in children) g.Children.Add(c); return g; }
    /// <summary>
    /// Both Pad overloads overwrite the whole Margin; in this form any side not named is 0.
    /// </summary>
    public static T Pad<T>(this T e, double left = 0, double top = 0, double right = 0, double bottom = 0) where T : FrameworkElement { e.Margin = new Thickness(left, top, right, bottom); return e; }
    /// <summary>
    /// A single argument picks this overload, so Pad(8) sets 8 on every side.
    /// </summary>
    public static T Pad<T>(this T e, double all) where T : FrameworkElement { e.Margin = new Thickness(all); return e; }
    /// <summary>
    /// Margin in the XAML two-value form: <paramref name="h"/> left and right, <paramref name="v"/>
    /// top and bottom.
    /// </summary>
    public static T M<T>(this T e, double h, double v) where T : FrameworkElement { e.Margin = new Thickness(h, v, h, v); return e; }

    // The shared empty/absent state — one shape everywhere: a glyph, a title and an explanation,
    // centred, the explanation in luminance rather than orange. Orange stays for the
    // action beside it.
    public static FrameworkElement Message(Palette p, string glyph, string title, string text, UIElement? extra = null)
    {
        // The children are in a fixed order, icon, title, then explanation; the casts below index
        // child 2 by that order, so inserting a child ahead of it would break them.
        var stack = V(12,
            I(glyph, 56, p.GrayBrush),
            T(title, 20, FontWeights.Bold),
            T(text, 14, color: p.Secondary, wrap: true));
        // The explanation is also centred line by line and capped at 520 pixels wide, so long text
        // wraps inside that width.
        foreach (var child in stack.Children.OfType<FrameworkElement>()) child.HorizontalAlignment = HorizontalAlignment.Center;
        ((TextBlock)stack.Children[2]).TextAlignment = TextAlignment.Center;
        ((TextBlock)stack.Children[2]).MaxWidth = 520;
        // An extra that is not a FrameworkElement is not added at all.
        if (extra is FrameworkElement action) { action.HorizontalAlignment = HorizontalAlignment.Center; stack.Children.Add(action); }
        stack.HorizontalAlignment = HorizontalAlignment.Center; stack.VerticalAlignment = VerticalAlignment.Center;
        return stack;
    }

    // ---- dialogs ----
    // Modal confirmation.
    public static async Task<ContentDialogResult> Ask(XamlRoot? root, string title, string text,
        string primary, string? secondary = null, string close = "Cancelar")
    {
        // DefaultButton Close makes Enter pick the close button, not the primary action.
        var d = new ContentDialog
        {
            XamlRoot = root, Title = title,
            // Long free text wraps: never center.
            Content = T(text, wrap: true),
            PrimaryButtonText = primary, CloseButtonText = close, DefaultButton = ContentDialogButton.Close,
        };
        if (secondary != null)
        {
            d.SecondaryButtonText = secondary;
            // Three buttons at the default max width truncate their labels — widen, never wrap a label.
            d.Resources["ContentDialogMaxWidth"] = 1000.0;
        }
        // Yields Primary, Secondary, or None when closed by the close button or Escape.
        return await d.ShowAsync();
    }

    // Informational dialog.
    public static async Task Tell(XamlRoot? root, string title, string text)
    {
        // Waits for the dialog to close but discards which button closed it.
        await new ContentDialog { XamlRoot = root, Title = title,
            Content = T(text, wrap: true), CloseButtonText = "OK" }.ShowAsync();
    }

    public static MenuFlyoutItem Item(string text, Action onClick, bool enabled = true)
    {
        // A disabled item stays visible in the menu but cannot be clicked.
        var m = new MenuFlyoutItem { Text = text, IsEnabled = enabled };
        m.Click += (_, _) => onClick();
        return m;
    }

    // A flyout that shuts the tooltips on its root when it opens, so their popups cannot linger open beneath it.
    public static MenuFlyout Menu(params MenuFlyoutItemBase[] items)
    {
        var m = new MenuFlyout();
        foreach (var i in items) m.Items.Add(i);
        // Uses the root of the element the flyout was shown against, falling back to the flyout's
        // own root; a null result is ignored by CloseToolTips.
        m.Opening += (_, _) => CloseToolTips(m.Target?.XamlRoot ?? m.XamlRoot);
        return m;
    }
}
