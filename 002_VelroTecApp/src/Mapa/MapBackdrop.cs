using System.Runtime.InteropServices.WindowsRuntime;
using VelroTec.App.Infra;
using VelroTec.Core.Telemetria;
using Microsoft.Graphics.Canvas;
using Microsoft.UI.Dispatching;
using Windows.Storage.Streams;

namespace VelroTec.App.Mapa;

/// <summary>
/// Fundo do mapa: os tiles do OpenStreetMap são descarregados e compostos em segundo plano numa só imagem,
/// desenhada depois por baixo do traçado.
/// </summary>
public sealed class MapBackdrop
{
    /// <summary>
    /// Captures the dispatcher of the constructing thread, so this object must be created on the UI
    /// thread for the results to be handed back.
    /// </summary>
    private readonly DispatcherQueue _ui = DispatcherQueue.GetForCurrentThread();
    private CanvasBitmap? _image;
    private MapRegion _region;
    private CancellationTokenSource? _cts;
    private string _wanted = "";

    /// <summary>O fundo chegou: o dono do mapa deve desenhar outra vez.</summary>
    public event Action? Loaded;

    /// <summary>
    /// Pede (ou reaproveita) o fundo da janela <paramref name="fetch"/>. <paramref name="px"/> é o tamanho
    /// pedido da imagem em píxeis.
    /// </summary>
    public void Want(MapBackground bg, MapRegion fetch, double px)
    {
        // Any other background, a window at most one metre wide or an image under 10 px drops the
        // current image and stops any pending fetch.
        if (bg != MapBackground.Osm || fetch.Width <= 1 || px < 10) { Clear(); return; }

        // Rounding centre to 6 decimals and size to 0.1 m means tiny shifts give the same key and
        // keep the image already drawn.
        string key = $"{bg}|{fetch.Lat:F6}|{fetch.Lon:F6}|{fetch.Width:F1}|{fetch.Height:F1}|{(int)px}";
        if (key == _wanted) return;                 // a mesma janela: guarda a desenhada
        _wanted = key;
        _cts?.Cancel();
        // The task holds its own token, so a newer request cancels only the older task, never
        // itself.
        var cts = _cts = new CancellationTokenSource();

        // Read before the task starts, so the delay depends on what was on screen at request time.
        bool hadImage = _image is not null;
        Task.Run(async () =>
        {
            try
            {
                // com um fundo já no ecrã espera um pouco: pedidos seguidos cancelam-se e só o último descarrega
                if (hadImage) await Task.Delay(250, cts.Token);
                var (width, height, tiles) = OsmTiles.Plan(fetch, px);
                // Fetches all tiles in parallel; an entry may come back null and is skipped below.
                byte[][] files = await Task.WhenAll(tiles.Select(t => OsmTiles.Fetch(t, Cache, cts.Token)));
                if (cts.IsCancellationRequested) return;

                CanvasDevice device = CanvasDevice.GetSharedDevice();
                // At least 1×1, so an empty plan still gives a valid target.
                var target = new CanvasRenderTarget(device, Math.Max(1, width), Math.Max(1, height), 96);
                using (var ds = target.CreateDrawingSession())
                {
                    ds.Clear(Windows.UI.Color.FromArgb(0, 0, 0, 0));    // transparente onde não houver tile
                    for (int i = 0; i < tiles.Count; i++)
                    {
                        byte[]? bytes = files[i];
                        if (bytes is null) continue;                    // um tile em falta deixa a área sem fundo
                        using var buf = new InMemoryRandomAccessStream();
                        await buf.WriteAsync(bytes.AsBuffer());
                        buf.Seek(0);
                        using CanvasBitmap tile = await CanvasBitmap.LoadAsync(device, buf, 96);
                        // Each tile is 256×256 at its planned offset within the composite image.
                        ds.DrawImage(tile, new Windows.Foundation.Rect(tiles[i].Left, tiles[i].Top, 256, 256));
                    }
                }

                // Cancelled after composing: the image is freed here because nobody else will own
                // it.
                if (cts.IsCancellationRequested) { target.Dispose(); return; }
                _ui.TryEnqueue(() =>
                {
                    // Checked again on the UI thread, since Clear or a newer Want may have run
                    // while the callback was queued.
                    if (cts.IsCancellationRequested) { target.Dispose(); return; }
                    // The previous image is released only once the new one replaces it, so
                    // something is always drawable until then.
                    _image?.Dispose();
                    _image = target;
                    _region = fetch;
                    Loaded?.Invoke();
                });
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { Log.Write($"mapa: fundo falhou ({ex.GetType().Name})"); }
        });
    }

    public void Clear()
    {
        _cts?.Cancel();
        _wanted = "";
        _image?.Dispose();
        _image = null;
    }

    /// <summary>
    /// Desenha o fundo alinhado com a janela <paramref name="shown"/> num mapa de <paramref name="w"/>×
    /// <paramref name="h"/> píxeis lógicos.
    /// </summary>
    public void Draw(CanvasDrawingSession ds, MapRegion shown, double w, double h)
    {
        if (_image is null || shown.Width <= 0) return;
        // Example: an 800 px map over a 400 m window gives 2 px per metre, so a 600 m region is
        // drawn 1200 px wide.
        double scale = w / shown.Width;             // píxeis do mapa por metro da janela mostrada
        double scaleY = h / shown.Height;
        var (dx, dy) = _region.From(shown);         // onde o centro da imagem cai no mapa (metros, a Y para cima)
        double iw = _region.Width * scale;
        double ih = _region.Height * scaleY;
        double cx = w / 2 + dx * scale;
        // Minus because region offsets have Y up and screen Y goes down.
        double cy = h / 2 - dy * scaleY;
        ds.DrawImage(_image, new Windows.Foundation.Rect(cx - iw / 2, cy - ih / 2, iw, ih), _image.Bounds, 1f, CanvasImageInterpolation.Linear);
    }

    private static readonly string Cache = Path.Combine(Log.Folder, "osm");
}
