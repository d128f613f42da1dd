using VelroTec.Core.Nucleo;

namespace VelroTec.Core.Nuvem;

/// <summary>
/// Os <b>verbos</b> da nuvem. Os pedidos e as respostas passam pelo conduto do Núcleo
/// (<see cref="Nucleo.Op.ContaPedido"/> / <see cref="Nucleo.Op.ContaResposta"/>); aqui fica
/// a execução HTTP e a <b>cerimônia do enviar</b>, na linguagem dos passos.
/// </summary>
public static class CloudCore
{
    public sealed record End(byte State, string Message, int Sent, int Received, int Downloaded, int Missing, int Pending);
    public sealed record Step(CloudRequest? Request, End? End, bool Reload, string? NewSession, bool SignOut)
    {
        /// <summary>
        /// Each optional field is preceded by a presence flag; the read order must match the order
        /// the core writes.
        /// </summary>
        internal static Step Read(WireReader r) => new(r.Bool() ? CloudRequest.Read(r) : null,
            r.Bool() ? new End(r.U8(), r.Str(), r.Count(), r.Count(), r.Count(), r.Count(), r.Count()) : null,
            r.Bool(), r.OptStr(), r.Bool());
    }
    public sealed record Result(byte Kind, CloudSession? Session, string? Json);

    /// <summary>
    /// Milissegundos de <b>agora</b>.
    /// </summary>
    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>
    /// <b>A execução real.</b> Envia o pedido pelo <see cref="HttpClient"/> e recusa a resposta
    /// se o endereço <i>final</i> for de outro host — <c>RequestMessage</c> responde <i>para</i>
    /// onde se foi parar.
    /// </summary>
    public static async Task<(uint Status, byte[] Body, string Net)> Perform(HttpClient http, CloudRequest q)
    {
        var m = new HttpRequestMessage(new(q.Method), q.Url);
        // Every method except GET carries the body as content, even when it is empty.
        if (q.Method is not "GET") m.Content = new ByteArrayContent(q.Body);
        // O tipo do conteúdo é cabeçalho de <i>conteúdo</i>, não de mensagem — fixado à parte.
        foreach (var (k, val) in q.Headers)
        {
            if (k.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
            {
                // A GET has no content yet, so one is created here only to hold the Content-Type
                // header.
                m.Content ??= new ByteArrayContent(q.Body);
                m.Content.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse(val);
            }
            else m.Headers.TryAddWithoutValidation(k, val);
        }
        // The timeout is at least one second, so a zero or negative Timeout still gets one second
        // rather than an immediate cancel.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(Math.Max(q.Timeout, 1)));
        try
        {
            using var resp = await http.SendAsync(m, cts.Token);
            var host = new Uri(q.Url).Host;
            // A redirect that lands on a different host is treated as a network failure: status 0,
            // empty body, and a message instead of the response.
            if (resp.RequestMessage?.RequestUri is { } final
                && !string.Equals(final.Host, host, StringComparison.OrdinalIgnoreCase))
                return (0, [], "redirecionado para outro endereço");
            // Reading the body shares the same token, so a slow body also ends as "tempo
            // esgotado".
            return ((uint)resp.StatusCode, await resp.Content.ReadAsByteArrayAsync(cts.Token), "");
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException
            or OperationCanceledException or IOException)
        {
            // Tempo esgotado tem frase própria.
            return (0, [], e is TaskCanceledException or OperationCanceledException ? "tempo esgotado" : e.Message);
        }
    }

    /// <summary>
    /// <b>Falar com a conta: executa e confirma.</b> O Núcleo monta o
    /// <see cref="CloudRequest"/>, <see cref="Perform"/> envia, e o resultado é
    /// confirmado pelo Núcleo.
    /// </summary>
    public static async Task<Result> Account(HttpClient http, CloudConfig c, string action, string? session, params string[] args)
    {
        var rq = Nucleo.Nucleo.Call(Op.ContaPedido, w =>
        {
            w.Str(action); w.Str(c.Base); w.Str(c.AnonKey); w.OptStr(session); w.Strs(args);
        }, CloudRequest.Read);
        var (status, body, net) = await Perform(http, rq);
        return Nucleo.Nucleo.Call(Op.ContaResposta, w =>
        {
            // Status, body and network message go back unchanged, so a status of 0 with a message
            // tells the core the request never completed.
            w.Str(action); w.U32(status); w.Data(body); w.Str(net); w.I64(Now);
        }, r =>
        {
            byte kind = r.U8();
            // Kind 1 carries a session and kind 3 a JSON text; any other kind is passed on with
            // neither.
            return kind switch
            {
                1 => new Result(1, CloudSession.Read(r), null),
                3 => new Result(3, null, r.Str()),
                _ => new Result(kind, null, null),
            };
        });
    }

    /// <summary>
    /// <b>A cerimônia do enviar, para quem comanda.</b> Inicia o ciclo pelo conduto e
    /// devolve o seu id com o primeiro passo.
    /// </summary>
    public static (long Id, Step Step) StartCycle(string bank, string root, CloudConfig c, string session, bool all, string? onlyFile)
        => Nucleo.Nucleo.Call(Op.CicloIniciar, w =>
        {
            w.Str(bank); w.Str(root); w.Str(c.Base); w.Str(c.AnonKey); w.Str(session);
            // All and onlyFile are both sent to the core, which decides how they combine.
            w.Bool(all); w.OptStr(onlyFile); w.I64(Now);
        }, r => (r.I64(), Step.Read(r)));

    /// <summary>
    /// <b>A resposta na mão, o passo seguinte.</b>
    /// </summary>
    public static Step Answer(long id, uint status, byte[] body, string net)
        => Nucleo.Nucleo.Call(Op.CicloResponder, w =>
        {
            // The id must be the one returned by StartCycle for this cycle.
            w.I64(id); w.U32(status); w.Data(body); w.Str(net); w.I64(Now);
        }, Step.Read);

    public static void Cancel(long id)
        => Nucleo.Nucleo.Value(Op.CicloCancelar, w => w.I64(id), _ => 0);
}
