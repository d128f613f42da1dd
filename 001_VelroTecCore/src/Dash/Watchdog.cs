using System.Diagnostics;

namespace VelroTec.Core.Dash;

/// <summary>Marca o instante do último byte recebido, para o vigia de inatividade.</summary>
public sealed class TransferActivity
{
    /// <summary>
    /// -1 marks that no byte has arrived yet; Stopwatch timestamps are never negative.
    /// </summary>
    private long _last = -1;

    /// <summary>Tempo desde o último byte; zero enquanto nenhum chegou.</summary>
    public TimeSpan Idle
    {
        get
        {
            var last = Interlocked.Read(ref _last);
            // Before the first Touch the idle time is zero, so the inactivity deadline cannot fire
            // until data has started.
            return last < 0 ? TimeSpan.Zero : Stopwatch.GetElapsedTime(last);
        }
    }

    /// <summary>Registra que chegaram bytes agora.</summary>
    public void Touch() => Interlocked.Exchange(ref _last, Stopwatch.GetTimestamp());
}

/// <summary>Vigia de prazos das transferências com o aparelho.</summary>
public static class Watchdog
{
    /// <summary>Roda a operação sob dois prazos, inatividade e total; vencido um deles, cancela a operação, espera
    /// que ela termine e lança o erro correspondente.</summary>
    public static async Task<T> Download<T>(
        TimeSpan inactivity,
        TimeSpan total,
        TransferActivity activity,
        Func<CancellationToken, Task<T>> op,
        CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var work = op(cts.Token);

        // Resolução do relógio: um quarto do menor prazo, entre 5 ms e 250 ms.
        var tick = TimeSpan.FromSeconds(Math.Clamp(
            Math.Min(inactivity.TotalSeconds, total.TotalSeconds) / 4,
            0.005,
            0.25));
        var start = Stopwatch.GetTimestamp();
        while (!work.IsCompleted)
        {
            // The tick delay ignores the token so the loop keeps checking deadlines regardless of
            // caller cancellation.
            if (await Task.WhenAny(work, Task.Delay(tick, CancellationToken.None)) == work) break;
            DashException? fail = null;
            // Total is checked first, so when both deadlines have passed the error reports the
            // transfer as too long.
            if (Stopwatch.GetElapsedTime(start) >= total)
            {
                DashLog.Write($"timeout TOTAL ({total.TotalSeconds:0} s)");
                fail = new DashException(DashErrorKind.DownloadTooLong);
            }
            else if (activity.Idle >= inactivity)
            {
                DashLog.Write($"timeout de INATIVIDADE ({inactivity.TotalSeconds:0} s sem dados)");
                fail = new DashException(DashErrorKind.DownloadStalled, "", (int)Math.Round(inactivity.TotalSeconds));
            }
            if (fail is null) continue;
            cts.Cancel();
            try
            {
                // The operation is awaited after cancellation so it stops using the stream before
                // the error escapes; its own exception is discarded.
                await work;
            }
            catch (Exception)
            {
            }
            throw fail;
        }
        return await work;
    }

    /// <summary>Roda a listagem sob um prazo único; vencido, cancela e lança o erro de tempo da listagem, salvo se
    /// quem cancelou foi o chamador.</summary>
    public static async Task<T> Listing<T>(TimeSpan limit, Func<CancellationToken, Task<T>> op, CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var work = op(cts.Token);
        if (await Task.WhenAny(work, Task.Delay(limit, CancellationToken.None)) == work)
            return await work;

        cts.Cancel();
        try
        {
            await work;
        }
        catch (Exception)
        {
        }
        // If the caller cancelled, cancellation is reported instead of a listing timeout.
        ct.ThrowIfCancellationRequested();
        DashLog.Write($"timeout da listagem ({limit.TotalSeconds:0} s)");
        throw new DashException(DashErrorKind.ListingTimeout);
    }
}
