using VelroTec.App.Infra;
using VelroTec.App.Mapa;
using VelroTec.Core.Analise;
using VelroTec.Core.Database;
using VelroTec.Core.Telemetria;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Text;
using Microsoft.Graphics.Canvas.UI.Xaml;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using System;
using System.Numerics;
using System.Linq;
using System.Collections.Generic;
using Windows.System;

namespace VelroTec.App.Paginas;

public sealed partial class AnalysisPage : IPage
{
    #region Mapa: nomes dos setores e imagem do fundo
    /// <summary>O card do mapa: o cabeçalho (à direita) e o corpo com o canvas do traçado,
    /// o fundo e o aviso de mapa que não bate com a sessão.</summary>
    (FrameworkElement Right, FrameworkElement Map) MapCard()
    {
        // Refaz o enquadramento quando o traçado de referência muda de comprimento.
        var mapTrace = M.RefTrace;
        // The fit is redone only when the reference length really changes, so rebuilding the card
        // keeps the user's zoom and pan. The 1e-9 tolerance stops float noise from counting as a
        // change.
        if (mapTrace != null && Math.Abs(mapTrace.Length - _mapRefLength) > 1e-9)
        {
            _mapRefLength = mapTrace.Length;
            MapFitAll();
        }

        var map = new CanvasControl { ClearColor = Microsoft.UI.Colors.Transparent };
        _map = map;
        _canvases.Add(map); map.Draw += (s, e) => DrawMap(s, e.DrawingSession);
        // The backdrop outlives card rebuilds, because only this first build creates it. Its
        // Loaded handler redraws only while M.MapBackground is nonzero, so an image that arrives
        // after the background was switched off does not force a draw.
        if (_backdrop == null)        // o fundo é um só; redesenha quando a imagem chega
        {
            _backdrop = new();
            _backdrop.Loaded += () => { if (MapSetting.Current != 0) Redraw(); };
        }
        MapInput(map);             // roda dá zoom, arrastar passeia, clique no número renomeia o setor

        // O cabeçalho ganha os botões de zoom quando o mapa está ampliado.
        var trailing = new Microsoft.UI.Xaml.Controls.Grid();
        var head = Ui.H(4);
        // This is kept in a field so the wheel, drag and double-tap handlers can refresh the
        // header without rebuilding the card.
        _rebuildMapHeader = () =>
        {
            head.Children.Clear();
            // The 1.02 margin keeps the zoom buttons hidden when the zoom has drifted only
            // slightly above 1 after zooming in and out.
            if (_mapZoom > 1.02)
            {
                // Invariant culture makes the label always use a dot as the decimal separator,
                // whatever the user's locale.
                string s = _mapZoom.ToString(System.Globalization.CultureInfo.InvariantCulture);
                head.Children.Add(Ui.Plain(Ui.T("Reset", 11), () => MapFitAndRedraw(map), $"Voltar a caber todo o traçado (Rx{s})").M(0, 1));
                head.Children.Add(Ui.Plain(Ui.T($"Rx{s}", 11), () => MapFitAndRedraw(map), $"Voltar a caber todo o traçado (Rx{s})").M(0, 1));
            }
            head.Children.Add(RotateButton(-5, Icon.RotateLeft, "anti-horário"));
            head.Children.Add(RotateButton(5, Icon.RotateRight, "horário"));
            head.Children.Add(MapMenuButton(true, true));
        };
        trailing.Children.Add(head);
        // The header is filled on Loaded, so it reflects the zoom at the moment the card actually
        // appears.
        trailing.Loaded += (_, _) => _rebuildMapHeader();

        var body = new Microsoft.UI.Xaml.Controls.Grid { Padding = new(12, 0, 12, 12) };
        Ui.Row(body, Ui.Auto, Ui.Star());
        // Aviso quando o mapa escolhido não bate com a sessão: segue o automático.
        if (M.MapMismatch)
            Ui.Add(body, Ui.At(Ui.T("O mapa escolhido não bate com esta sessão; usando o automático.", 12, null, Palette.Orange, true), 0, 0, 1));
        var mapCard = new Microsoft.UI.Xaml.Controls.Border { CornerRadius = new(4), Child = map, MinHeight = 120 };
        Ui.Add(body, Ui.At(mapCard, 1, 0, 1));
        // Ao mudar de tamanho, redesenha.
        map.SizeChanged += (_, _) => Redraw();

        return (trailing, body);
    }

    /// <summary>O botão de girar o mapa: cada toque soma <paramref name="step"/> graus ao giro
    /// gravado para a pista (não ao rever outra sessão). Fica laranja com o mapa girado.</summary>
    FrameworkElement RotateButton(double step, string glyph, string way)
    {
        double angle = MapAngle;                        // o giro aplicado agora
        var b = Ui.Plain(new Microsoft.UI.Xaml.Controls.Border
        {
            Width = 18, Height = 20,
            Child = Ui.I(glyph, 12, angle == 0 ? _p.Secondary : Palette.Orange),
        }, () =>
        {
            // A rotation is saved only when not reviewing another session. The redraw still runs
            // in both cases.
            if (S.Viewing == null) S.Database.SetMapRotation(M.TrackName, MapAngle + step);
            Redraw();
        }, $"Girar o mapa 5° no sentido {way}{(angle == 0 ? "" : $" (agora {(int)angle}°). Botão direito: voltar ao norte")}");
        // Botão direito: voltar ao norte.
        b.ContextFlyout = Ui.Menu(
            Ui.Item("Voltar ao norte", () => { S.Database.SetMapRotation(M.TrackName, 0); Redraw(); }, enabled: angle != 0 && S.Viewing == null));
        return b;
    }

    /// <summary>O botão do menu de mapas: escolhe os setores (automático ou um mapa salvo da
    /// pista), salva o automático, abre o gerenciador de mapas e troca o fundo do mapa.</summary>
    FrameworkElement MapMenuButton(bool named, bool count)
    {
        // A saved map that does not match the session counts as automatic, the same rule the
        // warning in the card uses.
        bool auto = M.ChosenMap == null || M.MapMismatch;
        var content = Ui.H(5, Ui.I("\uE707", 12, Palette.Orange));
        if (count) { content.Children.Add(Ui.T($"{(named ? (auto ? "Automático" : M.ChosenMap.Name) + " · " : "")}{M.Segments.Count} setores", 11)); content.Children.Add(Ui.I("\uE70D", 9, _p.Secondary)); }
        var b = Ui.Plain(new Microsoft.UI.Xaml.Controls.Border { MinWidth = 18, Height = 22, Child = content, Padding = new(4, 0, 4, 0) }, () => { },
            "Setores e fundo do mapa");

        MenuFlyoutItemBase Check(string text, bool on, Action a)
        {
            var t = new ToggleMenuFlyoutItem { Text = text, IsChecked = on };
            t.Click += (_, _) => a();
            return t;
        }
        var m = new MenuFlyout();
        m.Items.Add(new MenuFlyoutItem { Text = "Setores", IsEnabled = false, FontWeight = FontWeights.SemiBold });
        m.Items.Add(Check("Automático (curvas detectadas)", auto, () => M.SelectMap(null)));
        foreach (var map in M.AvailableMaps)
            m.Items.Add(Check($"{map.Track} · {map.Name} ({map.Sectors.Count} setores)", !auto && M.ChosenMap?.Id == map.Id, () => M.SelectMap(map)));
        // Só o automático pode ser salvo como mapa da pista.
        if (M.ChosenMap == null)
            m.Items.Add(Ui.Item("Salvar o automático como mapa da pista", () => M.SaveAutoMap(), enabled: M.AutoMap != null));
        m.Items.Add(Ui.Item("Gerenciar mapas…", () => _w.OpenTrackMaps()));
        m.Items.Add(new MenuFlyoutSeparator());
        m.Items.Add(new MenuFlyoutItem { Text = "Fundo do mapa", IsEnabled = false, FontWeight = FontWeights.SemiBold });
        foreach (var val in new[] { MapBackground.None, MapBackground.Satellite, MapBackground.Osm })
        {
            var r = new RadioMenuFlyoutItem { Text = MapBackgrounds.Title(val),
                IsChecked = MapSetting.Current == val, GroupName = "fundo", IsEnabled = MapSetting.Available(val) };
            // An unavailable background stays listed but disabled, and its tooltip says why.
            if (!MapSetting.Available(val)) ToolTipService.SetToolTip(r, "Ainda sem imagens de satélite no Windows");
            // The backdrop is cleared so the image of the previous background is not drawn while
            // the new one loads.
            r.Click += (_, _) => { MapSetting.Set(val); _backdrop?.Clear(); Redraw(); };
            m.Items.Add(r);
        }
        b.Flyout = m;
        return b;
    }

    /// <summary>A roda do mouse dá zoom centrado no cursor; a roda horizontal passeia de lado
    /// quando o mapa está ampliado. Arrastar com o botão esquerdo passeia; um clique sem arrasto
    /// num número de setor abre a troca de nome; duplo clique volta a caber o traçado inteiro.</summary>
    void MapInput(CanvasControl c)
    {
        c.PointerWheelChanged += (_, e) =>
        {
            var pt = e.GetCurrentPoint(c);
            int delta = pt.Properties.MouseWheelDelta;
            // A zero delta carries no movement, so it is ignored and the event stays unhandled.
            if (delta == 0) return;
            e.Handled = true;
            if (pt.Properties.IsHorizontalMouseWheel)
            {
                // Roda horizontal: só passeia com o mapa ampliado.
                if (_mapZoom <= 1) return;
                // Horizontal scrolling pans a third of the wheel delta. A delta of 120 pans 40
                // screen pixels, sent through ToCanvas before it is added to the pan.
                var (wx, wy) = ToCanvas(-delta / 3.0, 0);
                _mapPanX += wx; _mapPanY += wy;
            }
            else
                MapZoomAt(pt.Position.X, pt.Position.Y, c.ActualWidth, c.ActualHeight,
                    Math.Min(2, Math.Max(0.5, Math.Exp(delta / 120.0 * 0.25))));
            c.Invalidate();
            // The header is rebuilt because the zoom buttons appear or disappear around the 1.02
            // threshold.
            _rebuildMapHeader?.Invoke();
        };
        c.PointerPressed += (_, e) =>
        {
            var pt = e.GetCurrentPoint(c);
            // Only the left button starts a pan or a click. Other buttons leave the press state
            // empty, so PointerMoved does nothing.
            if (!pt.Properties.IsLeftButtonPressed) return;
            _mapPress = pt.Position;
            // The pan is saved at the press, and each move sets pan = start + offset instead of
            // adding steps, so rounding errors do not build up while dragging.
            _mapPanStart = (_mapPanX, _mapPanY);
            _mapPanning = false;
            // Capturing the pointer keeps the drag alive when the cursor leaves the canvas.
            c.CapturePointer(e.Pointer);
        };
        c.PointerMoved += (_, e) =>
        {
            if (_mapPress is not { } start || _mapPanStart is not { } origin) return;
            var pos = e.GetCurrentPoint(c).Position;
            // Until the cursor moves 4 px (|dx|+|dy|) the gesture still counts as a click. Once
            // panning starts it stays a pan until release, even if the cursor comes back.
            if (!_mapPanning && Math.Abs(pos.X - start.X) + Math.Abs(pos.Y - start.Y) < 4) return;
            _mapPanning = true;
            var (wx, wy) = ToCanvas(pos.X - start.X, pos.Y - start.Y);
            _mapPanX = origin.Item1 + wx;
            _mapPanY = origin.Item2 + wy;
            c.Invalidate();
        };
        c.PointerReleased += (_, e) =>
        {
            var pos = e.GetCurrentPoint(c).Position;
            bool clicked = _mapPress != null && !_mapPanning;
            bool panned = _mapPanning;
            // The state is cleared before the capture is released, so a PointerCaptureLost raised
            // by the release finds nothing left to reset.
            _mapPress = null; _mapPanStart = null; _mapPanning = false;
            c.ReleasePointerCapture(e.Pointer);
            if (panned) _rebuildMapHeader?.Invoke();
            // The rename opens only for a press and release with no drag, on a sector number.
            if (clicked && MarkerAt(c, pos) is int i) RenameSectorFlyout(c, i, pos);
        };
        // When capture is lost, for example to another window, the gesture is dropped without
        // renaming and without moving the pan further.
        c.PointerCaptureLost += (_, _) => { _mapPress = null; _mapPanStart = null; _mapPanning = false; };
        c.DoubleTapped += (_, _) => MapFitAndRedraw(c); // volta a caber o traçado inteiro
    }

    /// <summary>Volta a caber o traçado inteiro, redesenha o mapa e refaz o cabeçalho: o duplo
    /// toque e os botões Reset e Rx.</summary>
    void MapFitAndRedraw(CanvasControl c) { MapFitAll(); c.Invalidate(); _rebuildMapHeader?.Invoke(); }

    /// <summary>Onde cada número de setor fica na tela, já com o giro do card. Lista vazia sem
    /// referência (ou com menos de 8 pontos).</summary>
    List<(int Index, Vector2 At)> MarkerPositions(double w, double h)
    {
        var list = new List<(int, Vector2)>();
        var trace = M.RefTrace;
        // Without at least 8 reference points no numbers are placed. Hit tests then find nothing,
        // the same as when nothing is drawn.
        if (trace == null || trace.X.Length < 8) return list;
        var fit = MapFitFor(trace, w, h, _mapZoom, _mapPanX, _mapPanY, MapShift);
        var card = CardTransform(w, h);
        foreach (var seg in M.Segments)
        {
            if (M.Middle(seg) is not (var x, var y)) continue;
            // The offset of 16 must match the one used when the number is drawn, otherwise clicks
            // would miss the visible labels.
            var (px, py) = fit.OffsetPoint(x, y, seg.Middle, trace, 16);   // o mesmo pulo do número
            // Positions are turned into screen coordinates with the card rotation, because
            // MarkerAt compares them with raw pointer positions.
            list.Add((seg.Index, Vector2.Transform(MapDraw.V((px, py)), card)));
        }
        return list;
    }

    /// <summary>O número de setor no ponto apertado (perto do número desenhado, não da fita).</summary>
    int? MarkerAt(CanvasControl c, Windows.Foundation.Point p)
    {
        foreach (var (index, at) in MarkerPositions(c.ActualWidth, c.ActualHeight))
            if (Vector2.Distance(at, new Vector2((float)p.X, (float)p.Y)) <= 11f) return index;
        return null;
    }

    /// <summary>Renomear o setor do marcador tocado: caixa com o nome atual, Cancelar e Salvar.</summary>
    void RenameSectorFlyout(FrameworkElement anchor, int index, Windows.Foundation.Point at)
    {
        // The segment list can change between the draw and the click, so an index that is now out
        // of range is ignored.
        if (index >= M.Segments.Count) return;
        var seg = M.Segments[index];
        var box = new TextBox { Text = seg.Name, PlaceholderText = $"Setor {index + 1}", Width = 200 };
        var f = new Flyout();
        // Enter saves just like the Save button.
        box.KeyDown += (_, e) => { if (e.Key == VirtualKey.Enter) { M.RenameSector(index, box.Text); f.Hide(); } };
        var cancel = new Button { Content = "Cancelar" }; cancel.Click += (_, _) => f.Hide();
        var save = new Button { Content = "Salvar", Style = (Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources["AccentButtonStyle"] };
        save.Click += (_, _) => { M.RenameSector(index, box.Text); f.Hide(); };
        var row = Ui.H(8, cancel, save); row.HorizontalAlignment = HorizontalAlignment.Right;
        f.Content = Ui.V(10, Ui.T($"Nome do setor {index + 1}", 12, FontWeights.SemiBold, _p.Secondary), box, row);
        // Focus and selection run on Opened, because the box cannot take focus before the flyout
        // shows it.
        f.Opened += (_, _) => { box.Focus(FocusState.Programmatic); box.SelectAll(); };
        f.ShowAt(anchor, new Microsoft.UI.Xaml.Controls.Primitives.FlyoutShowOptions
        { Position = at, Placement = Microsoft.UI.Xaml.Controls.Primitives.FlyoutPlacementMode.Bottom });
    }

    /// <summary>Leva o quadrado da diagonal ao centro do card, girado por <c>MapAngle</c>.</summary>
    Matrix3x2 CardTransform(double w, double h)
    {
        float diag = (float)Diagonal(w, h);
        // The order matters here: the diagonal square is centered on the origin, rotated about its
        // own center, then moved to the card's center. This way a square of side equal to the
        // diagonal covers the card at any angle.
        return Matrix3x2.CreateTranslation(-diag / 2, -diag / 2)
               * Matrix3x2.CreateRotation((float)(MapAngle * Math.PI / 180))
               * Matrix3x2.CreateTranslation((float)w / 2, (float)h / 2);
    }

    /// <summary>Desenha o mapa no card girado: o fundo (satélite ou mapa), o traçado de referência,
    /// as voltas mostradas, o setor em foco, as marcas dos setores e os pontos do cursor em cada
    /// volta; depois, sem giro, os números dos setores e o crédito do fundo.</summary>
    void DrawMap(CanvasControl c, CanvasDrawingSession ds)
    {
        var trace = M.RefTrace!;
        if (trace == null || trace.X.Length < 2 || M.Data == null) return;
        double w = c.ActualWidth, h = c.ActualHeight;
        if (w < 10 || h < 10) return;
        double diag = Diagonal(w, h);
        var bg     = MapSetting.Current;
        var shift  = MapShift;
        var fit    = MapFitFor(trace, w, h, _mapZoom, _mapPanX, _mapPanY, shift);
        var unit   = fit.WithShift(null);          // mesma escala e mesma caixa, sem deslocamento
        var saved = ds.Transform;
        // The card transform is applied before the one already in the session, so anything outside
        // this method still affects the drawing.
        ds.Transform = CardTransform(w, h) * saved;
        // O fundo cobre o quadrado da diagonal, para não deixar cantos vazios com o mapa girado.
        if (bg != MapBackground.None && _backdrop is { } backdrop)
        {
            // The backdrop request is built with no rotation, zoom 1 and no pan. The requested
            // area therefore does not change while the user zooms or pans, and only the drawn
            // region follows the view.
            var gravada = MapFit.Rotated(trace, diag, diag, w, h, 0, 22, 1, 0, 0, null).Region(diag, diag, M.Data);
            backdrop.Want(bg, gravada.Stepped, 2048);
            backdrop.Draw(ds, unit.Region(diag, diag, M.Data), diag, diag);
        }
        else
            _backdrop?.Clear();
        // The reference line is drawn first and wide (9) at 12% alpha, so the laps on top stay
        // readable.
        using (var pista = MapDraw.Path(ds, fit, trace, step: 2))     // o traçado de referência, largo e sutil
            ds.DrawGeometry(pista, Palette.WithAlpha(_p.TextColor, 0.12), 9, MapDraw.Round);
        // Voltas mostradas, de trás para frente: a primeira fica por cima.
        foreach (var (key, t) in Enumerable.Reverse(M.ShownLaps))
        {
            // A lap with fewer than 2 points cannot form a path.
            if (t.X.Length < 2) continue;
            using var path = MapDraw.Path(ds, fit, t, step: 2);
            ds.DrawGeometry(path, ColorOf(M.ColorHex(key)), key == M.Reference ? 2 : 1.5f, MapDraw.Round);
        }
        if (M.Focus is { } focus && focus.Index < M.Segments.Count)     // o setor em foco realçado
            foreach (var (from, to) in M.Segments[focus.Index].Pieces)
            {
                int i0 = MapDraw.Index(trace, from), i1 = MapDraw.Index(trace, to);
                // Pieces that are empty or reversed once snapped to trace indexes are skipped.
                if (i1 <= i0) continue;
                using var path = MapDraw.Path(ds, fit, trace, i0, i1, 1);
                ds.DrawGeometry(path, Palette.WithAlpha(Palette.OrangeColor, 0.45), 12, MapDraw.Round);
            }
        for (int i = 0; i < M.Segments.Count; i++)             // a largada na cor do texto, os outros setores em laranja
            MapDraw.Tick(ds, fit, trace, M.Segments[i].From, i == 0 ? 9 : 7,
                i == 0 ? _p.TextColor : Palette.OrangeColor, i == 0 ? 3 : 2);
        // With no sectors, the start is still marked at distance 0.
        if (M.Segments.Count == 0)
            MapDraw.Tick(ds, fit, trace, 0, 9, _p.TextColor, 3);
        if (M.Cursor is { } t2)
        {
            foreach (var (key, t) in M.ShownLaps)
            {
                // Empty laps are skipped because IndexAt would have no point to return.
                if (t.X.Length == 0) continue;
                int r = M.IndexAt(t, t2, ByTime);
                var (px, py) = fit.Point(t.X[r], t.Y[r]);
                var at = MapDraw.V((px, py));
                ds.FillCircle(at, 5, ColorOf(M.ColorHex(key)));
                ds.DrawCircle(at, 5, _p.CardColor, 1.5f);   // anel do fundo: não some num trecho da cor dela
            }
        }
        // Restoring the saved transform must come before the numbers and the credit, which are
        // drawn upright in screen coordinates.
        ds.Transform = saved;                                  // rótulos em pé no retângulo liso

        foreach (var (index, at) in MarkerPositions(w, h))     // depois do giro: o número fica em pé
            MapDraw.Marker(ds, at, index + 1, _p, true);
        MapDraw.Credit(ds, bg, w, h, _p);                      // o crédito do fundo, sem giro
    }

    #endregion

    /// <summary>A vista de onboarding de um cartão, reaproveitada pelo id: liga ao cartão e à
    /// moldura atuais e marca o cartão como montado nesta passada.</summary>
    OnboardView Onboard(AnalysisCard card, Microsoft.UI.Xaml.Controls.Border frame)
    {
        if (!_onboards.TryGetValue(card.Id, out var view))
        {
            view = new OnboardView(this, card.Id);
            _onboards[card.Id] = view;
        }
        // Marks the card as mounted in this pass, so PruneOnboards keeps its view.
        _onboardsShown.Add(card.Id);
        view.Bind(card, frame);
        // HookSpace runs on every bind, so it is called once for each card each pass.
        HookSpace();
        return view;
    }

    /// <summary>Descarta as vistas dos cartões que não foram montados desde a última poda e solta
    /// o cartão que tocava ou que tinha a barra de espaço, se era um deles.</summary>
    void PruneOnboards()
    {
        // ToList takes a copy of the keys, because the dictionary is changed inside the loop.
        foreach (var id in _onboards.Keys.Where(id => !_onboardsShown.Contains(id)).ToList())
        {
            _onboards[id].Dispose();
            _onboards.Remove(id);
            // A disposed view must not stay as the playing card or the space-bar card.
            if (M.PlayingCard == id) M.PlayingCard = null;
            if (M.SpaceCard == id) M.SpaceCard = null;
        }
        // The shown set is emptied so the next pass starts over. A card not mounted before the
        // next prune loses its view.
        _onboardsShown.Clear();
    }

    /// <summary>Avisa cada vista de onboarding que o cursor mudou.</summary>
    void OnboardsFollowCursor()
    {
        foreach (var view in _onboards.Values)
            view.CursorMoved();
    }

    /// <summary>Um cartão começou a tocar: as vistas dos outros cartões param.</summary>
    void OnboardStarted(Guid id)
    {
        foreach (var (other, view) in _onboards)
            if (other != id) view.PauseIfPlaying();
    }

}
