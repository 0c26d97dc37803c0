/*
 * Hosts the site in WebView2 and relays JSON messages between the page and a hidden MainWindow
 * panel, which does the publishing. Page messages are parsed by Ponte and dispatched in Tratar,
 * while replies and panel events return through Postar on the UI thread. A second copy of the
 * program brings this window forward, and closing it disposes the audio relay and closes the panel
 * for real.
 */
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using DalnoRo.Nucleo;
using Microsoft.Web.WebView2.Core;

namespace DalnoRo;

/// <summary>
/// A janela da sala: o site no WebView2 e a Ponte entre as mensagens dele e o painel
/// (a MainWindow, escondida), que é quem transmite — um processo só publica o canal.
/// </summary>
public partial class JanelaApp : Window
{
    /// <summary>
    /// The panel is created with this window but only shown when the page sends "painel".
    /// </summary>
    private readonly MainWindow _painel = new();
    private AudioParaSite? _audio;

    public JanelaApp()
    {
        InitializeComponent();
        // Each live state change is pushed to the page together with the current channel.
        _painel.MudouLive += noAr => Postar(Ponte.MsgTela(noAr, _painel.CanalAtual));
        // The wake callback runs on InstanciaUnica's background thread, so the window work is
        // handed to the Dispatcher; a minimized window is restored before activation.
        InstanciaUnica.AoAcordar(() => Dispatcher.BeginInvoke(() =>
        {
            Show();
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Activate();
        }));
        Loaded += async (_, _) => await Abrir();
        Closed += (_, _) =>
        {
            _audio?.Dispose();
            _painel.FecharDeVerdade();
        };
        // pedido de log que chegou com o app fechado não espera a próxima live
        Reporte.ChecarPedidoUmaVez(Ambiente.LerIdentidade()?.Canal ?? "");
    }

    private async Task Abrir()
    {
        // os dados do navegador ficam na pasta do usuário: a do programa pode ser só leitura
        var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Ambiente.PastaDados, "WebView2"));
        await web.EnsureCoreWebView2Async(env);
        // The script is registered before the first Navigate, so every document, the first page
        // included, starts with it and the current version text.
        await web.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(Ponte.ScriptInicial(Atualizacao.AtualTexto));
        web.CoreWebView2.WebMessageReceived += (_, e) =>
        {
            string json;
            // Non-string messages make TryGetWebMessageAsString throw, and the raw JSON is used
            // instead.
            try { json = e.TryGetWebMessageAsString(); } catch { json = e.WebMessageAsJson; }
            Tratar(json);
        };
        // uma consulta só do versao.json; cada carregamento da página recebe o resultado dela
        var nova = Atualizacao.ProcurarNova();
        // This runs on every completed navigation; awaiting the same task reuses the single
        // version lookup.
        web.CoreWebView2.NavigationCompleted += async (_, _) =>
        {
            Postar(Ponte.MsgVersao(Atualizacao.AtualTexto));
            if (Ambiente.AcharFfmpeg() == null)
                Postar(Ponte.MsgAviso("Não achei o motor de vídeo (bin\\ffmpeg.exe). Extraia o .zip para uma pasta e abra o Stream.exe de lá."));
            // Only a non-null result posts an update notice.
            if (await nova is { } info)
                Postar(Ponte.MsgAtualizacao(info.Versao ?? "", info.Novidades ?? "", false));
        };
        web.CoreWebView2.Navigate(App.SiteUrl);
    }

    /// <summary>
    /// Callable from any thread; before WebView2 is ready CoreWebView2 is null and nothing is
    /// posted, and posting errors are ignored.
    /// </summary>
    private void Postar(string json) => Dispatcher.BeginInvoke(() =>
    {
        try { web.CoreWebView2?.PostWebMessageAsJson(json); } catch { }
    });

    /// <summary>
    /// Message types or actions not matched below are ignored.
    /// </summary>
    private async void Tratar(string json)
    {
        var m = Ponte.Ler(json);
        if (m == null) return;
        switch (m.Tipo)
        {
            case "tela" when m.Acao == "iniciar":
                // The channel, key, title and name are set on the panel before it starts with the
                // chosen screen, audio and quality.
                _painel.EntrarModoSala(m.Canal!, m.Chave!, m.Titulo!, m.Nome!);
                _painel.IniciarDaSala(m.Tela, m.Audio, m.Qualidade!);
                break;
            case "tela" when m.Acao == "parar":
                _painel.PararDaSala();
                break;
            case "fontes":
                var f = _painel.Fontes();
                Postar(Ponte.MsgFontes(f.Telas, f.TelaIdx, f.Audio, f.Qualidades, f.Atual));
                break;
            case "video":
                _painel.TelaDaSala(m.Tela);
                break;
            case "audio" when m.Acao == "iniciar":
                // The previous relay is disposed first, so at most one runs at a time.
                _audio?.Dispose();
                _audio = new AudioParaSite(_painel.AudioDaSala(m.Audio), Postar, Transmissao.GravarLog);
                break;
            case "audio" when m.Acao == "parar":
                _audio?.Dispose();
                _audio = null;
                break;
            case "abrir":
                // Shell execution hands the URL to the system's default handler; failures are
                // ignored.
                try { Process.Start(new ProcessStartInfo(m.Url!) { UseShellExecute = true }); } catch { }
                break;
            case "entrar":
                var r = await LoginSite.EntrarAsync(Transmissao.GravarLog);
                // The login result goes back to the page as either a session or an error message.
                Postar(r.Ok ? Ponte.MsgSessao(r.Sessao) : Ponte.MsgSessaoErro(r.Erro));
                break;
            case "painel":
                _painel.Show();
                _painel.Activate();
                break;
        }
    }
}
