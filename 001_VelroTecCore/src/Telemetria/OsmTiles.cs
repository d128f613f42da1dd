/*
 * Plans and downloads the OpenStreetMap raster tiles that cover a map region. Zoom chooses a Web
 * Mercator zoom level, and Plan uses it to project the region centre into global pixels, list the
 * overlapping 256-pixel tiles and give each tile's offset in the output image. Fetch serves a tile
 * from a disk cache or downloads it through one shared HttpClient, whose connections go through
 * ConnectFirst.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;

namespace VelroTec.Core.Telemetria;

public static class OsmTiles
{
    public sealed record Tile(int Z, int X, int Y, double Left, double Top);

    public static int Zoom(MapRegion r, double width)
    {
        // Metres per output pixel. It is the larger of half the region width per pixel and the
        // longer side over 3584, so the image stays about 3584 pixels or less across. Example:
        // 2000 m over 500 px gives 2 m/px, against 0.56 from 2000/3584, so 2 wins.
        double scale = Math.Max(r.Width / width / 2.0,
                                Math.Max(r.Width, r.Height) / 3584.0);
        // 156543.03 m/px is the zoom-0 ground resolution at the equator, shrunk by cos(latitude).
        // At the equator with 2 m/px, log2(78271.5) is about 16.26, so the zoom is 16.
        double z = Math.Log2(156543.03 * Math.Cos(r.Lat * Math.PI / 180.0) / scale);
        return Math.Min(19, Math.Max(1, (int)Math.Floor(z)));
    }

    public static (int Width, int Height, List<Tile> Tiles) Plan(MapRegion r, double width)
    {
        int z = Zoom(r, width);
        // px is the world width in pixels at zoom z, and res is metres per pixel at the centre
        // latitude.
        double px = Math.Pow(2, z) * 256, res = 156543.03 * Math.Cos(r.Lat * Math.PI / 180.0) / Math.Pow(2, z);
        double px0 = (r.Lon + 180) / 360 * px;
        double lat = r.Lat * Math.PI / 180.0;
        double py0 = (1 - Math.Log(Math.Tan(lat) + 1 / Math.Cos(lat)) / Math.PI) / 2 * px;
        // The region box in global pixels, extending half the region size each way from the
        // centre.
        double x0 = px0 - r.Width / 2 / res, x1 = px0 + r.Width / 2 / res;
        double y0 = py0 - r.Height / 2 / res, y1 = py0 + r.Height / 2 / res;
        var tiles = new List<Tile>();
        int n = 1 << z;
        // Indices outside 0..n-1 are skipped. Left and Top are negative when a tile begins before
        // the box edge.
        for (int tx = (int)Math.Floor(x0 / 256); tx <= (int)Math.Floor(x1 / 256); tx++)
        for (int ty = (int)Math.Floor(y0 / 256); ty <= (int)Math.Floor(y1 / 256); ty++)
            if (tx >= 0 && tx < n && ty >= 0 && ty < n)
                tiles.Add(new Tile(z, tx, ty, Math.Floor(tx * 256 - x0), Math.Floor(ty * 256 - y0)));
        // The image size is the box size rounded, so tiles can extend past it.
        return ((int)Math.Round(x1 - x0), (int)Math.Round(y1 - y0), tiles);
    }

    static HttpClient MakeClient()
    {
        var client = new HttpClient(new SocketsHttpHandler
        {
            ConnectCallback = ConnectFirst,
        }) { Timeout = TimeSpan.FromSeconds(15) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("VelroTec/1.0 (Windows)");
        return client;
    }

    /// <summary>
    /// One client is shared by all fetches, so connection setup and the user agent are configured
    /// once.
    /// </summary>
    static HttpClient Http { get; } = MakeClient();

    // Races a connection to every resolved address and keeps the first socket that connects;
    // the losers are disposed once they finish.
    internal static async ValueTask<Stream> ConnectFirst(SocketsHttpConnectionContext ctx, CancellationToken ct)
    {
        var ep = ctx.DnsEndPoint;
        var addrs = await Dns.GetHostAddressesAsync(ep.Host, ct);
        // Cancelling this linked source stops pending attempts once one wins, and it also ends
        // them if the caller cancels.
        using var race = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var attempts = addrs.Select(async a =>
        {
            var s = new Socket(a.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
            try { await s.ConnectAsync(new IPEndPoint(a, ep.Port), race.Token); return s; }
            catch { s.Dispose(); throw; }
        }).ToList();
        Exception? last = null;
        while (attempts.Count > 0)
        {
            var done = await Task.WhenAny(attempts);
            attempts.Remove(done);
            if (done.IsCompletedSuccessfully)
            {
                race.Cancel();
                foreach (var loser in attempts)
                    loser.ContinueWith(l => { if (l.IsCompletedSuccessfully) l.Result.Dispose(); },
                        TaskScheduler.Default);
                return new NetworkStream(done.Result, ownsSocket: true);
            }
            // Only the most recent failure is kept as the inner exception.
            last = done.Exception?.InnerException ?? last;
        }
        // Caller cancellation is reported as cancellation rather than as a connection failure.
        ct.ThrowIfCancellationRequested();
        throw new HttpRequestException($"sem conexão com {ep.Host}", last);
    }

    public static async Task<byte[]?> Fetch(Tile t, string dir, CancellationToken ct = default)
    {
        string file = Path.Combine(dir, $"{t.Z}_{t.X}_{t.Y}.png");
        // A cache read error falls through to downloading.
        try { if (File.Exists(file)) return await File.ReadAllBytesAsync(file, ct); }
        catch (IOException) { }
        try
        {
            using var resp = await Http.GetAsync($"https://tile.openstreetmap.org/{t.Z}/{t.X}/{t.Y}.png", ct);
            // Error responses return null, and nothing is cached.
            if (!resp.IsSuccessStatusCode) return null;
            byte[] data = await resp.Content.ReadAsByteArrayAsync(ct);
            try
            {
                Directory.CreateDirectory(dir);
                // Writing to a temp file and then moving it keeps partial files out from under the
                // final name. A failed cache write still returns the downloaded data.
                string tmp = file + ".tmp";
                await File.WriteAllBytesAsync(tmp, data, ct);
                File.Move(tmp, file, overwrite: true);
            }
            catch (IOException) { }
            return data;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { return null; }
    }
}
