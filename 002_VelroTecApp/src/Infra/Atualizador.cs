using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using VelroTec.Core.Nuvem;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;

namespace VelroTec.App.Infra;

/// Atualização do app: procura versão nova a cada seis horas e instala — o app fecha para o
/// instalador trocar os arquivos.
/// Sem chave ou nas cópias sem instalador, não faz nada.
public static class Atualizador
{
    /// Chave passada ao download, lida da metadata do assembly.
    public static string? Chave { get; } =
        typeof(Atualizador).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == "ChaveAtualizacao")?.Value is { Length: > 0 } s ? s : null;

    public static string Versao { get; } = VersaoDoApp();

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(15) };

    /// What was found and not yet installed.
    public static Oferta? Disponivel { get; private set; }
    public static string? Estado { get; private set; }  // mensagem de andamento da instalação
    public static event Action? Mudou;

    /// <summary>
    /// Both are required: without the key downloads cannot be made, and without the uninstaller
    /// beside the exe the copy was not installed by the installer.
    /// </summary>
    public static bool Ativo => Chave != null && Instalado;

    private static bool Instalado
    {
        get
        {
            var dir = Path.GetDirectoryName(Environment.ProcessPath);
            return dir != null && File.Exists(Path.Combine(dir, "unins000.exe"));
        }
    }

    private static DispatcherQueue? _ui;
    private static bool _baixando;

    /// Inicia o ciclo; chamar uma vez, na janela raiz.
    public static void Iniciar(DispatcherQueue ui)
    {
        // A second call, or a call when inactive, does nothing, so only one loop ever runs.
        if (!Ativo || _ui != null) return;
        _ui = ui;
        Ui.Forget(Loop());
    }

    private static async Task Loop()
    {
        // The first check is delayed 20 s, then the loop repeats every 6 h for the life of the
        // process.
        await Task.Delay(TimeSpan.FromSeconds(20));  // o primeiro clique do app não espera rede
        while (true)
        {
            await Procurar();
            await Task.Delay(TimeSpan.FromHours(6));
        }
    }

    public static async Task Procurar()
    {
        // Skipped while a download runs, so Disponivel is not replaced under Instalar.
        if (!Ativo || _baixando) return;
        var o = await Atualizacao.Procurar(Http, Versao);
        Post(() => { Disponivel = o; Mudou?.Invoke(); });
    }

    /// Diz o que aconteceu na última procura manual.
    public static string? Resultado { get; private set; }

    /// Procura na hora, com o resultado na tela. Retorna com o motivo quando nada vem.
    public static async Task ProcurarAgora()
    {
        if (!Ativo || _baixando) return;
        Post(() => { Resultado = "Procurando…"; Mudou?.Invoke(); });
        string? recado;
        try
        {
            using var limite = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            // The 30 s token bounds this manual check on its own, apart from the client's
            // 15-minute timeout that is meant for downloads.
            using var resposta = await Http.GetAsync("https://downloads.example/versoes.json", limite.Token);
            resposta.EnsureSuccessStatusCode();
            var catalogo = await resposta.Content.ReadAsStringAsync(limite.Token);
            var achou = Atualizacao.Ler(catalogo, Versao, Atualizacao.Arquitetura);
            Post(() => Disponivel = achou);
            // A null message after a hit lets the offer itself show, instead of a result text.
            recado = achou == null ? "Você já tem a versão mais nova." : null;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException)
        {
            Log.Write("atualização: " + e.Message);
            recado = "Não deu para procurar agora. Confira a internet e tente de novo.";
        }
        Post(() => { Resultado = recado; Mudou?.Invoke(); });
    }

    /// Baixa o instalador e o roda; o app fecha para o instalador terminar.
    public static async Task Instalar()
    {
        // Copied into locals first so a periodic check that replaces Disponivel during the
        // download cannot change what gets installed.
        var o = Disponivel;
        var chave = Chave;
        if (o == null || chave == null || _baixando) return;
        _baixando = true;
        try
        {
            var pasta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VelroTec", "atualizacao");
            // Progress is reported only when the whole percentage changes, so at most about 101 UI
            // posts are made, not one per chunk.
            var ultimo = -1;
            var progresso = new Progress<double>(f =>
            {
                var pct = (int)Math.Floor(f * 100);
                if (pct == ultimo) return;
                ultimo = pct;
                Post(() => { Estado = $"Baixando {pct}%"; Mudou?.Invoke(); });
            });
            var instalador = await Atualizacao.Baixar(Http, o, chave, pasta, progresso);
            Post(() => { Estado = "Instalando…"; Mudou?.Invoke(); });
            // The app exits right after starting the installer so its files are free to be
            // replaced.
            Process.Start(new ProcessStartInfo(instalador, "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS") { UseShellExecute = true });
            Post(() => Application.Current.Exit());
        }
        catch (Exception e) when (e is HttpRequestException or IOException or TaskCanceledException or Win32Exception or UnauthorizedAccessException)
        {
            Log.Write("atualização: " + e.Message);
            Post(() => { Estado = "Não deu para atualizar agora. Tente de novo mais tarde."; Mudou?.Invoke(); });
        }
        finally { _baixando = false; }
    }

    private static void Post(Action a)
    {
        // Before Iniciar there is no UI queue, so the action runs on the calling thread.
        if (_ui == null) { a(); return; }
        _ui.TryEnqueue(() => a());
    }

    private static string VersaoDoApp()
    {
        var v = typeof(Atualizador).Assembly.GetName().Version;
        // Only three parts are kept; for a missing version this gives "1.0.0".
        return $"{v?.Major ?? 1}.{v?.Minor ?? 0}.{v?.Build ?? 0}";
    }
}
