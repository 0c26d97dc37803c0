using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using DalnoRo.Nucleo;

using Ambiente = DalnoRo.Nucleo.Ambiente;

namespace DalnoRo;

/// <summary>
/// Cliente de transmissão.
///
/// O que ela guarda, em resumo:
///   - um NOME que vira o canal da transmissão (joao -> live/joao);
///   - qual TELA vai pro ar e a qualidade;
///   - de qual PROGRAMA sai cada som.
/// </summary>
public partial class MainWindow : Window
{
    // O que será transmitido.
    private readonly Transmissao _tx = new();
    public Transmissao Tx => _tx;

    // Níveis de qualidade = (bitrate inicial, altura máxima, FPS) em vez de um
    // bitrate fixo.
    private static readonly (string Rotulo, string Valor)[] Qualidades =
        NiveisQualidade.Todos.Select(n => (n.Rotulo, n.Valor)).ToArray();

    private Ambiente.Config _cfg;
    private Ambiente.Identidade? _id;

    private List<Nucleo.Tela> _telas = new();
    private List<Nucleo.App> _apps = new();
    private Dictionary<string, bool> _escolhas = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, CheckBox> _switches = new(StringComparer.OrdinalIgnoreCase);

    private readonly StringBuilder _log = new();
    private bool _montando = true;   // evita gravar config no meio do preenchimento
    private int _viewers = -1;
    private bool _avisouHdr;

    // modo sala: a sala já escolheu canal, tela, qualidade e som. Não tem mais a
    // janelinha de nome, nem aba, nem o que escolher. Pra este lado é uma live qualquer.
    private bool _modoSala;

    // o motor NOVO (placa + libwebrtc). Cai pro antigo se não servir.
    private MotorNativo? _motor;
    private bool _motorFalhou;      // não tenta de novo na mesma abertura
    private string? _linkUpdate;    // link do release (ou do instalador)
    private InfoVersao? _novaVersao;

    // chamado da SALA: a sala abre o Transmitir, então eles NÃO ficam dois processos
    // publicando o mesmo canal (o que derrubava os dois). Abre escondido.
    public bool NoAr => _tx.NoAr || (_motor?.NoAr ?? false);
    public bool Transmitindo => _tx.NoAr || _motor != null;            // o que o usuário VÊ como "no ar"
    public event Action<bool>? MudouLive;        // no/fora do ar — a sala usa pra não abrir DOIS transmissores
    public string? CanalAtual => _id?.Canal;

    public void EntrarModoSala(string canal, string chave, string titulo, string nomePessoa)
    {
        // se já está transmitindo no canal dela, não derruba. Outro canal, sim:
        // para o que tinha.
        if (Transmitindo && !string.Equals(_id?.Canal, canal, StringComparison.OrdinalIgnoreCase))
            PararTudo();

        _modoSala = true;
        // The first-run name dialog is detached so it never pops up over room mode.
        ContentRendered -= PerguntaNomeNaPrimeiraVez;
        // O que aparece nas pessoas é o APELIDO escolhido pelo canal. O nome do
        // Windows fica escondido, porque em máquina de trabalho ele é um e-mail.
        var pessoa = !string.IsNullOrWhiteSpace(nomePessoa) ? nomePessoa
                   : !string.IsNullOrWhiteSpace(_id?.Nome)  ? _id.Nome
                   : canal;
        // The name shown follows this order: the room's nickname, then the saved name, then the
        // channel itself.
        _id = Ambiente.SalvarIdentidade(pessoa, canal, true);
        Salas.SalvarChave(canal, chave);

        Title = "Transmitir em live/" + canal + " — Stream";
        lbNome.Text = string.IsNullOrEmpty(titulo)
            ? "Sua tela vai pra sala live/" + canal
            : "Sua tela vai pra sala “" + titulo + "”  (live/" + canal + ")";
        lbNome.Foreground = (Brush)FindResource("Dim");
        btNome.Visibility = Visibility.Collapsed;           // a sala é que define, não dá pra trocar
        abaCanal.Visibility = Visibility.Collapsed;         // nem por chave
        abaLive.IsChecked = true;
        PintarChave();
        aoLog("sala: live/" + canal + (string.IsNullOrEmpty(titulo) ? "" : " (" + titulo + ")"));
    }

    /// <summary>O que a janelinha avulsa precisa mostrar (telas/apps/qualidades).</summary>
    public (List<(int Indice, string Rotulo, bool Hdr, string? Miniatura)> Telas, int TelaIdx,
            List<(string Nome, string Titulo, bool Marcado)> Audio,
            List<(string Valor, string Rotulo)> Qualidades, string Atual) Fontes()
    {
        // The lists are refreshed first, so the indices and names returned match the current
        // _telas and _switches.
        AtualizarListas();
        var telas = new List<(int, string, bool, string?)>();
        for (int i = 0; i < _telas.Count; i++)
            telas.Add((i, _telas[i].Rotulo, _telas[i].Hdr, Sistema.Miniatura(_telas[i], 360)));
        var audio = new List<(string, string, bool)>();
        foreach (var a in _apps)
            audio.Add((a.Nome, a.Titulo ?? "", _switches.TryGetValue(a.Nome, out var c) && c.IsChecked == true));
        var quals = new List<(string, string)>();
        foreach (var q in Qualidades) quals.Add((q.Valor, q.Rotulo));
        // Unselected combos (-1) are clamped to 0, so the first quality stands in when none is
        // chosen.
        return (telas, Math.Max(cbTela.SelectedIndex, 0), audio, quals, Qualidades[Math.Max(cbBitrate.SelectedIndex, 0)].Valor);
    }

    /// <summary>Começa a transmitir com o que a sala escolheu. Roda no UI.</summary>
    public void IniciarDaSala(int? tela, Dictionary<string, bool>? audio, string qualidade)
    {
        // Ignored while on air, so the room can never restart or change a running live.
        if (Transmitindo) return;

        // An out-of-range screen index keeps the current selection.
        if (tela is int i && i >= 0 && i < cbTela.Items.Count)
            cbTela.SelectedIndex = i;

        if (!string.IsNullOrEmpty(qualidade))
        {
            // Quality is normalized through NiveisQualidade.De before lookup. An unmatched value
            // leaves the combo as it is.
            var n = NiveisQualidade.De(qualidade);
            int idx = Array.FindIndex(Qualidades, q => q.Valor == n.Valor);
            if (idx >= 0) cbBitrate.SelectedIndex = idx;
        }

        if (audio != null)
            foreach (var a in audio)
                if (_switches.TryGetValue(a.Key, out var c)) c.IsChecked = a.Value;

        // Transmitindo is false here, so this takes the start path, including the key check and
        // the engine choice.
        Principal_Click(null!, null!);
    }

    /// <summary>
    /// A janelinha avulsa pega as listas e as escolhas daqui. MontarAudio continua
    /// lendo os toggles na hora certa.
    /// </summary>
    public Func<Audio.MotorAudio> AudioDaSala(Dictionary<string, bool>? audio)
    {
        AtualizarListas();
        if (audio != null)
            foreach (var a in audio)
                if (_switches.TryGetValue(a.Key, out var c)) c.IsChecked = a.Value;
        return MontarAudio;
    }

    /// <summary>O monitor escolhido pela sala (ou o atual) e se ele está em HDR.</summary>
    public (IntPtr HMon, bool Hdr) TelaDaSala(int? indice)
    {
        AtualizarListas();
        // An invalid index falls back to the combo selection or 0. A zero handle is returned when
        // there are no monitors.
        int i = (indice is int wanted && wanted >= 0 && wanted < _telas.Count)
            ? wanted
            : Math.Max(cbTela.SelectedIndex, 0);
        if (i >= _telas.Count) return (IntPtr.Zero, false);
        if (i < cbTela.Items.Count) cbTela.SelectedIndex = i;
        return (_telas[i].HMon, _telas[i].Hdr);
    }

    public void PararDaSala()
    {
        // Stopping only hides the window. It stays alive for the room to reuse.
        PararTudo();
        Hide();
    }

    public void FecharDeVerdade()
    {
        // _modoSala is cleared first. Otherwise AoFechar would cancel the close and only hide the
        // window.
        _modoSala = false;
        PararTudo();
        try { Close(); } catch { /* já fechando da bandeja */ }
    }

    public MainWindow()
    {
        InitializeComponent();
        _cfg = Ambiente.LerConfig();
        // The saved map is copied with a case-insensitive comparer, so app names match however
        // they were cased.
        _escolhas = new Dictionary<string, bool>(_cfg.Audio, StringComparer.OrdinalIgnoreCase);
        _id = Ambiente.LerIdentidade();

        foreach (var q in Qualidades) cbBitrate.Items.Add(q.Rotulo);
        // A saved quality that is not in the list gives -1 (no selection). Later reads clamp that
        // to the first level.
        cbBitrate.SelectedIndex = Array.FindIndex(Qualidades, q => q.Valor == NiveisQualidade.De(_cfg.Qualidade).Valor);

        _tx.Log += aoLog;
        _tx.Mudou += aoMudarEstado;
        // MudouLive is raised asynchronously, separately from aoMudarEstado, which blocks the
        // caller.
        _tx.Mudou += noAr => Dispatcher.BeginInvoke(() => MudouLive?.Invoke(noAr));
        _tx.QuedaContada += aoQueda;
        _tx.VersaoExigida += exige => Dispatcher.BeginInvoke(() => ProcurarAtualizacao());
        Reporte.Viewers += n => Dispatcher.BeginInvoke(() => { _viewers = n; PintarStatusNoAr(); });

        AtualizarListas();
        PintarNome();
        PintarChave();
        // _montando is cleared only after the lists and labels are painted, so filling the
        // controls never saves settings.
        _montando = false;
        PintarResumo();

        SourceInitialized += (_, _) => TituloEscuro();
        Closing += AoFechar;

        if (_id == null)
            // sem nome ainda: abre pra escolher já.
            ContentRendered += PerguntaNomeNaPrimeiraVez;

        lbVersao.Text = "v" + Atualizacao.AtualTexto;

        if (Ambiente.AcharFfmpeg() == null)
            faixaFfmpeg.Visibility = Visibility.Visible;

        // A TELA decide quando ProcurarAtualizacao é chamado.
        _ = ProcurarAtualizacao();
    }

    // ------------------------------------------------------------ atualização

    /// <summary>
    /// Acha uma versão nova no release e mostra o aviso. O usuário clica e o
    /// app troca o .exe e reinicia.
    /// </summary>
    private async Task ProcurarAtualizacao()
    {
        var nova = await Atualizacao.ProcurarNova();
        if (nova == null) return;
        _novaVersao = nova;

        // Só troca o .exe sozinho se o programa estiver numa pasta que ele
        // consegue gravar. Se tiver sido instalado em Program Files, o botão abre
        // o instalador, NAO o .exe solto do release.
        _linkUpdate = !Atualizacao.PodeTrocarSozinho() && !string.IsNullOrWhiteSpace(nova.Instalador)
                      ? nova.Instalador : nova.Baixar;
        // This mirrors peloExe in Baixar_Click. "Atualizar" appears only when the exe can be
        // replaced in place. The link prefers the installer when the exe cannot be replaced and an
        // installer exists.
        btUpdate.Content = (!string.IsNullOrWhiteSpace(nova.Exe) && Atualizacao.PodeTrocarSozinho())
                           ? "Atualizar" : "Baixar";

        lbUpdateTitulo.Text  = "Tem versão nova: " + nova.Versao;
        lbUpdateTexto.Text   = string.IsNullOrWhiteSpace(nova.Novidades)
                             ? "Você está na " + Atualizacao.AtualTexto + "."
                             : nova.Novidades;
        // Without any link, only the notice is shown.
        btUpdate.Visibility  = string.IsNullOrWhiteSpace(_linkUpdate) ? Visibility.Collapsed : Visibility.Visible;
        faixaUpdate.Visibility = Visibility.Visible;
    }

    private void DispensarUpdate_Click(object s, RoutedEventArgs e)
        => faixaUpdate.Visibility = Visibility.Collapsed;

    /// <summary>
    /// Baixa o .exe direto e troca de verdade: o app fecha, copia o do release
    /// por cima e reabre na mesma hora. Se não der pro .exe solto, cai no
    /// instalador ou no link do navegador — nunca deixa o usuário parado.
    /// </summary>
    private async void Baixar_Click(object s, RoutedEventArgs e)
    {
        if (Transmitindo)
        {
            MessageBox.Show("Pare a transmissão antes de atualizar.",
                "Transmitir", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // peloExe and peloInstalador are mutually exclusive. The installer is used only when the
        // exe path is not usable.
        bool peloExe = !string.IsNullOrWhiteSpace(_novaVersao?.Exe) && Atualizacao.PodeTrocarSozinho();
        bool peloInstalador = !peloExe && !string.IsNullOrWhiteSpace(_novaVersao?.Instalador);

        // Nem .exe nem instalador no release: tudo que dá pro usuário fazer é
        // abrir o link — então abre na hora.
        if (!peloExe && !peloInstalador)
        {
            AbrirNoNavegador(_linkUpdate);
            return;
        }

        btUpdate.IsEnabled = false;
        var textoOriginal = lbUpdateTexto.Text;
        try
        {
            var progresso = new Progress<double>(p =>
                lbUpdateTexto.Text = $"Baixando… {p:0}%");

            if (peloInstalador)
            {
                // Instalador: o Windows pede permissão uma vez; depois é igual
                // a qualquer programa — o instalador atualiza e reabre o Stream.
                var caminho = await Atualizacao.BaixarInstalador(
                    _novaVersao!.Instalador!, _novaVersao.Versao!,
                    progresso, null);

                lbUpdateTexto.Text = "Pronto. O Windows vai pedir permissão; o programa reabre sozinho…";
                // A Win32Exception (e.g. permission refused) falls back to opening the installer
                // normally. The program then stays open and the button is enabled again.
                try { Atualizacao.RodarInstaladorSilencioso(caminho); }
                catch (System.ComponentModel.Win32Exception)
                {
                    lbUpdateTexto.Text = "Sem permissão pra atualizar sozinho — abri o instalador, é só clicar em Avançar.";
                    btUpdate.IsEnabled = true;
                    Process.Start(new ProcessStartInfo(caminho) { UseShellExecute = true });
                    return;
                }

                // The old engine is stopped, then a 400 ms pause passes before Shutdown.
                // Transmitindo was false on entry, so only the old engine can still hold anything.
                _tx.Parar();
                await Task.Delay(400);
                Application.Current.Shutdown();
                return;
            }

            var caminhoExe = await Atualizacao.BaixarExe(
                _novaVersao!.Exe!, _novaVersao.ExeBytes!,
                progresso, null);

            lbUpdateTexto.Text = "Pronto. Reabrindo o programa…";
            Atualizacao.AgendarTroca(caminhoExe);
            _tx.Parar();
            await Task.Delay(400);
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            // On any failure the original text and button state are restored before the browser is
            // offered.
            lbUpdateTexto.Text = textoOriginal;
            btUpdate.IsEnabled = true;
            var fazer = MessageBox.Show(
                "Não consegui atualizar sozinho:\n\n" + ex.Message +
                "\n\nQuer baixar manualmente pelo navegador?",
                "Transmitir", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (fazer == MessageBoxResult.Yes)
                AbrirNoNavegador(_linkUpdate);
        }
    }

    private void AbrirNoNavegador(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return;
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception e)
        {
            MessageBox.Show("Não consegui abrir o link:\n" + e.Message + "\n\n" + url,
                            "Transmitir", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void PerguntaNomeNaPrimeiraVez(object? s, EventArgs e)
    {
        // The handler detaches itself, so the name dialog opens only on the first render.
        ContentRendered -= PerguntaNomeNaPrimeiraVez;
        TrocarNome_Click(null, null!);
    }

    // ------------------------------------------------------- barra de título

    // Escurece a faixa de cima e os botões da barra de título. Sem isso surge
    // aquela listra cinza no topo.
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(
        IntPtr hwnd, int attr, ref int valor, int tam);

    private void TituloEscuro()
    {
        try
        {
            nint hwnd = new WindowInteropHelper(this).Handle;

            // DWMWA_USE_IMMERSIVE_DARK_MODE = 20
            int escuro = 1;
            if (DwmSetWindowAttribute(hwnd, 20, ref escuro, 4) != 0)
                DwmSetWindowAttribute(hwnd, 19, ref escuro, 4);   // versão velha
        }
        catch { /* Windows 7/8: fica como está */ }
    }

    // -------------------------------------------------------------- coisas

    private void aoLog(string txt)
    {
        // Invoke is synchronous, so the calling thread waits until the UI thread has appended the
        // line and written it to the file.
        Dispatcher.Invoke(() =>
        {
            _log.AppendLine($"{DateTime.Now:HH:mm:ss}  {txt}");
            // The buffer is trimmed to its last 40,000 chars once it passes 60,000. For example,
            // at 60,050 chars the first 20,050 are dropped. The cut can land in the middle of a
            // line. The TextBox is rebuilt from the whole buffer on every line.
            if (_log.Length > 60_000) _log.Remove(0, _log.Length - 40_000);
            txtLog.Text = _log.ToString();
            scrollLog.ScrollToEnd();
            // Grava no arquivo TAMBÉM quando dá pra ver na tela.
            Transmissao.GravarLog(txt);
        });
    }

    /// <summary>
    /// Atualiza a linha de status e, quando a captura caiu duas vezes ou mais,
    /// mostra a faixa de quedas.
    /// </summary>
    private void aoQueda(int captura, int rede, int outras)
    {
        Dispatcher.Invoke(() =>
        {
            int total = captura + rede + outras;
            PintarStatusNoAr();
            // The notice appears only from the second capture drop. Its wording uses the total
            // across all kinds, e.g. 2 capture drops plus 1 network drop gives 3.
            if (captura < 2) return;

            lbQuedasTitulo.Text = $"Sua captura caiu {captura} vezes nesta live";
            lbQuedasLog.Text = total >= 3
                ? "O log já foi enviado pro Welbetra."
                : "Na 3ª queda o log vai sozinho pro Welbetra.";
            faixaQuedas.Visibility = Visibility.Visible;
        });
    }

    private void aoMudarEstado(bool noAr)
    {
        Dispatcher.Invoke(() =>
        {
            if (noAr) faixaQuedas.Visibility = Visibility.Collapsed;   // live nova
            _viewers = -1;      // valor antigo de outra transmissão não pode aparecer primeiro

            btPrincipal.Content = noAr ? "PARAR TRANSMISSÃO" : "INICIAR TRANSMISSÃO";
            btPrincipal.Background = (Brush)FindResource(noAr ? "Verm" : "Verde");
            btPrincipal.Foreground = new SolidColorBrush(noAr
                ? Color.FromRgb(0x2A, 0x07, 0x05)
                : Color.FromRgb(0x06, 0x24, 0x0F));

            lbStatus.Text = noAr ? "NO AR" : "Parado";
            lbStatus.Foreground = (Brush)FindResource(noAr ? "Verde" : "Dim");
            bolinha.Fill = (Brush)FindResource(noAr ? "Verde" : "Dim");

            // The encoder label is updated only when the old engine reports one. It is not cleared
            // when stopping.
            if (_tx.EncoderEmUso != null)
                lbEncoder.Text = $"{_tx.EncoderEmUso.Nome}" +
                    (_tx.CapturaWgc ? "  ·  captura nova (WGC)" : _tx.ModoHdr ? "  (modo HDR)" : _tx.UsaMaisCpu ? "  (usa mais processador)" : "") +
                    (_tx.EncoderCompat ? "  ·  motor de compatibilidade: seu driver NVIDIA é antigo — atualize quando puder" : "");
        });
    }

    /// <summary>
    /// Monitores e programas de áudio do jeito que a pessoa espera:
    /// leves, um por linha, marcando ou desmarcando.
    /// </summary>
    private void AtualizarListas()
    {
        // The previous _montando value is saved and restored rather than set to false. Rebuilding
        // the switches would otherwise fire Config_Mudou and save a half-built list. Restoring
        // also keeps the flag true when this runs from the constructor.
        bool antes = _montando;
        _montando = true;

        _telas = Sistema.Telas();
        // The current selection is kept across refreshes. On the first fill (SelectedIndex -1) the
        // saved _cfg.Tela is used. An out-of-range value falls back to 0, e.g. saved screen 2 with
        // only two monitors gives 0.
        int agora = cbTela.SelectedIndex >= 0 ? cbTela.SelectedIndex : _cfg.Tela;
        cbTela.Items.Clear();
        foreach (var t in _telas) cbTela.Items.Add(t.Rotulo);
        cbTela.SelectedIndex = agora >= 0 && agora < _telas.Count ? agora : 0;

        // As marcacoes ficam na tela, nao so no arquivo salvo: guarda o que estava
        // marcado antes de apagar a lista.
        foreach (var kv in _switches) _escolhas[kv.Key] = kv.Value.IsChecked == true;

        _switches.Clear();
        listaAudio.Children.Clear();

        // Cada processo sai agrupado no seu App.Pids, e processo do proprio
        // Stream nunca entra.
        var pais = Sistema.PaisDosProcessos();
        _apps = Sistema.Apps().Where(a => !EhMeuProcesso(a, pais)).ToList();
        foreach (var app in _apps)
        {
            bool solta = !Nucleo.Ambiente.EhChatDeVoz(app.Nome);

            // chat de voz começa desmarcado; o resto, marcado.
            bool marcado = _escolhas.TryGetValue(app.Nome, out var m) ? m : solta;

            var linha = new Grid { Margin = new(0, 2, 12, 2), ToolTip = string.IsNullOrEmpty(app.Titulo) ? null : app.Titulo };
            linha.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
            linha.ColumnDefinitions.Add(new() { Width = GridLength.Auto });

            var nome = new TextBlock { Text = app.Nome, Foreground = (Brush)FindResource("Texto"), FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            Grid.SetColumn(nome, 0); linha.Children.Add(nome);

            var sw = new CheckBox { Style = (Style)FindResource("Interruptor"), IsChecked = marcado, VerticalAlignment = VerticalAlignment.Center, Margin = new(10, 0, 2, 0) };
            sw.Checked += Config_Mudou; sw.Unchecked += Config_Mudou;
            Grid.SetColumn(sw, 1); linha.Children.Add(sw);

            _switches[app.Nome] = sw;
            listaAudio.Children.Add(linha);
        }

        _montando = antes;
        PintarResumo();
    }

    private void Atualizar_Click(object s, RoutedEventArgs e) => AtualizarListas();

    /// <summary>
    /// É o processo do Stream ou de um filho seu? Sobe pela árvore de pais
    /// (até 32 níveis) a partir de cada processo do app.
    /// </summary>
    private static bool EhMeuProcesso(Nucleo.App app, Dictionary<int, int> pais)
    {
        int eu = Environment.ProcessId;
        // A null or empty Pids list falls back to the single Pid.
        var pids = (app.Pids == null || app.Pids.Count == 0) ? new List<int> { app.Pid } : app.Pids;
        foreach (var pid in pids)
        {
            int cur = pid;
            // This walks up at most 32 ancestors per pid. It stops at pid 0, at a pid with no
            // known parent, or at a process that is its own parent. An app is hidden when this
            // process is the pid itself or any ancestor, so processes started by this program are
            // never offered as audio sources.
            for (int pula = 0; pula < 32 && cur > 0; pula++)
            {
                if (cur == eu) return true;
                if (!pais.TryGetValue(cur, out int pai) || pai == cur) break;
                cur = pai;
            }
        }
        return false;
    }

    private void TodosAudio_Click(object s, RoutedEventArgs e)
    { foreach (var sw in _switches.Values) sw.IsChecked = true; }
    private void NenhumAudio_Click(object s, RoutedEventArgs e)
    { foreach (var sw in _switches.Values) sw.IsChecked = false; }

    // ---------------------------------------------------------- identidade

    private void PintarNome()
    {
        if (_id != null)
        {
            lbNome.Text = $"Você aparece como: {_id.Nome}  (canal {_id.Canal})";
            lbNome.Foreground = (Brush)FindResource("Dim");
        }
        else
        {
            lbNome.Text = "Sem nome definido — clique em";
            lbNome.Foreground = (Brush)FindResource("Verm");
        }
    }

    private void PintarChave()
    {
        var canal = _id?.Canal;
        // salva is true only when a channel exists and a non-empty key is stored for it. LerChave
        // is never called with an empty channel.
        bool salva = !string.IsNullOrEmpty(string.IsNullOrEmpty(canal) ? null : Salas.LerChave(canal!));
        if (lbCanalGrande == null) return;

        // O estado vem da chave guardada no disco, nao do campo de texto.
        lbCanalGrande.Text = string.IsNullOrEmpty(canal) ? "(sem nome ainda)" : "live/" + canal;
        lbCanalDono.Text = string.IsNullOrEmpty(_id?.Nome) ? "Escolha um nome pra sua live." : "Voce aparece como " + _id!.Nome + ".";
        if (salva)
        {
            lbChaveEstado.Text = "Configurada para live/" + canal + ".";
            lbChaveEstado.Foreground = (Brush)FindResource("Verde");
        }
        else
        {
            lbChaveEstado.Text = "Nenhuma chave guardada.";
            lbChaveEstado.Foreground = (Brush)FindResource("Dim");
            // With no stored key, the server is asked in the background whether this channel is a
            // registered room. The answer only replaces the text if the channel is unchanged and
            // still has no key when it arrives.
            _ = ConferirSeCanalExigeChave(canal!);
        }
        btApagarChave.Visibility = salva ? Visibility.Visible : Visibility.Collapsed;

        // O login do Google e feito no NAVEGADOR do sistema. O id do app sai da
        // API; se ela nao souber, a pessoa usa o codigo do site.
        if (btGoogleApp.Tag == null) _ = DescobrirLoginDoApp();
    }

    /// <summary>
    /// Avisa se este canal EXIGE chave e a pessoa não colou. A consulta é prévia,
    /// sem navegador.
    /// </summary>
    private async Task ConferirSeCanalExigeChave(string canal)
    {
        var tem = await Salas.TemSalaAsync(canal);
        // These are re-checked after the await, because the channel may have changed or a key may
        // have been saved meanwhile.
        if (lbChaveEstado == null || _id?.Canal != canal) return;
        if (!string.IsNullOrEmpty(Salas.LerChave(canal))) return;   // enquanto isso colou

        if (tem == true)
        {
            lbChaveEstado.Text = $"A sala live/{canal} existe e EXIGE a chave. Sem ela a live nao sobe.";
            lbChaveEstado.Foreground = (Brush)FindResource("Verm");
        }
        else if (tem == false)
        {
            lbChaveEstado.Text = $"Nenhuma chave — e este canal nao precisa de uma (live/{canal} nao e uma sala cadastrada). A live sobe como canal aberto.";
            lbChaveEstado.Foreground = (Brush)FindResource("Dim");
        }
        // tem == null: não deu pra saber; fica o texto de antes.
    }

    /// <summary>
    /// Acha o Client ID do app do Google. O login so funciona se for feito no
    /// NAVEGADOR (nao incorporado). Se o id nao vier, so o botao do Google fica
    /// apagado e o resto do programa segue normal.
    /// </summary>
    private async Task DescobrirLoginDoApp()
    {
        string? id = await Salas.ClientIdAppAsync();
        if (btGoogleApp == null) return;   // a janela fechou antes de responder
        if (string.IsNullOrEmpty(id))
        {
            // sem o id do app o login nao funcionaria. Melhor apagar o botao que
            // prometer um login que nao funciona.
            btGoogleApp.IsEnabled = false;
            btGoogleApp.ToolTip = "Ainda nao disponivel - use o codigo do site.";
            btGoogleApp.Tag = "";      // marca "desisti desta sessao" (null = "ainda nao olhei")
        }
        else
        {
            btGoogleApp.IsEnabled = true;
            btGoogleApp.ToolTip = null;
            btGoogleApp.Tag = id;
        }
    }

    /// <summary>Deixa o botao certo aceso conforme o que esta escrito. Tudo local, sem rede.</summary>
    private void Chave_Digitou(object s, RoutedEventArgs e)
    {
        if (lbChaveAviso == null) return;       // a tela ainda nao montou

        var texto = (txChave.Text ?? "").Trim();
        if (texto.Length == 0)
        {
            lbChaveAviso.Text = "";
            btSalvarChave.IsEnabled = false;
            return;
        }

        // A code that does not parse disables saving. A null slug means the code carried only the
        // key.
        if (!Salas.LerCodigo(texto, out var slug, out _))
        {
            lbChaveAviso.Text = "Nao reconheci esse codigo. Copie de novo no site, em Minhas salas.";
            lbChaveAviso.Foreground = (Brush)FindResource("Verm");
            btSalvarChave.IsEnabled = false;
            return;
        }

        btSalvarChave.IsEnabled = true;
        lbChaveAviso.Foreground = (Brush)FindResource("Dim");
        if (slug == null)
            lbChaveAviso.Text = $"Isto e so a chave. Vou usar o canal atual (live/{_id?.Canal ?? "?"}). Se a sua sala tem outro nome, pegue o codigo do app no site.";
        else if (!string.Equals(slug, _id?.Canal, StringComparison.OrdinalIgnoreCase))
            lbChaveAviso.Text = $"Este codigo e da sala live/{slug}. Ao salvar, a sua live passa a sair nela.";
        else
            lbChaveAviso.Text = $"Codigo da sua sala live/{slug}.";
    }

    private void SalvarChave_Click(object s, RoutedEventArgs e)
    {
        // The key cannot change while on air by either engine.
        if (Transmitindo) { aoLog("Pare a transmissao antes de trocar a chave."); return; }

        if (!Salas.LerCodigo(txChave.Text, out var slug, out var chave)) return;

        // A key-only code is saved for the current channel. Without a channel there is nothing to
        // attach it to.
        var alvo = slug ?? _id?.Canal;
        if (string.IsNullOrEmpty(alvo))
        {
            aoLog("Escolha um nome antes de salvar a chave.");
            return;
        }

        // Se o codigo for de outra sala, a live passa a sair nela.
        if (!string.Equals(alvo, _id?.Canal, StringComparison.OrdinalIgnoreCase))
        {
            // Moving to the code's room rewrites the identity but keeps the display name. When
            // there is no name yet, the room slug becomes the name.
            _id = Ambiente.SalvarIdentidade(_id?.Nome ?? alvo, alvo, false);
            PintarNome();
            aoLog("canal agora e live/" + alvo);
        }

        Salas.SalvarChave(alvo, chave);
        txChave.Clear();
        PintarChave();
        aoLog("chave guardada para live/" + alvo);
    }

    private void ApagarChave_Click(object s, RoutedEventArgs e)
    {
        if (MessageBox.Show("Apagar a chave guardada neste computador?\n\nVoce vai precisar colar de novo pra transmitir.",
                            "Transmitir", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
        // Passing null deletes the stored key for the current channel.
        Salas.SalvarChave(_id?.Canal, null);
        PintarChave();
        aoLog("chave apagada deste computador");
    }

    private void AbrirSite_Click(object s, RoutedEventArgs e)
    {
        try { Process.Start(new ProcessStartInfo(Ambiente.Link) { UseShellExecute = true }); }
        catch { aoLog("nao consegui abrir o navegador: " + Ambiente.Link); }
    }

    /// <summary>
    /// Entra com o Google do jeito certo pro app oficial: abre o NAVEGADOR do sistema,
    /// a pessoa loga la, e o programa pega as salas dela. O Google bloqueia o login
    /// dentro de janelinha (web view), por isso nao da pra fazer isso dentro do app.
    /// </summary>
    private async void GoogleApp_Click(object s, RoutedEventArgs e)
    {
        // The button does nothing unless Tag holds a real client id.
        if (!(btGoogleApp.Tag is string id) || id == "") return;

        btGoogleApp.IsEnabled = false;
        var antes = btGoogleApp.Content;
        btGoogleApp.Content = "abrindo o navegador...";
        var res = await Salas.EntrarComGoogleAsync(id, aoLog, CancellationToken.None);
        btGoogleApp.Content = antes;
        btGoogleApp.IsEnabled = true;

        if (!res.Ok || res.Salas.Count == 0)
        {
            aoLog(res.Erro ?? "login nao concluido");
            lbChaveAviso.Text = res.Erro ?? "Login nao concluido.";
            lbChaveAviso.Foreground = (Brush)FindResource("Verm");
            return;
        }

        // Preenche; a pessoa confere a sala antes de salvar.
        var sala = res.Salas[0];
        // Only the first returned room is filled in. It is written as slug:key and run through
        // Chave_Digitou, so it gets the same validation and messages as pasted text.
        txChave.Text = sala.Slug + ":" + sala.Chave;
        Chave_Digitou(null!, null!);
    }

    private void TrocarNome_Click(object s, RoutedEventArgs e)
    {
        if (Transmitindo) { aoLog("Pare a transmissão antes de trocar o nome."); return; }
        var janela = new JanelaNome(_id?.Nome ?? "") { Owner = this };
        if (janela.ShowDialog() != true) return;

        var canal = Ambiente.Slug(janela.Nome);
        // An empty slug is treated as a name without letters or digits, and nothing is saved.
        if (canal.Length == 0)
        {
            MessageBox.Show("Use letras ou números no nome.", "Transmitir", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        _id = Ambiente.SalvarIdentidade(janela.Nome, canal, false);
        PintarNome();
        PintarChave();
        aoLog($"nome: {_id.Nome}  ->  canal live/{_id.Canal}");
    }

    // -------------------------------------------------------- transmitir

    private async void Principal_Click(object s, RoutedEventArgs e)
    {
        // No ar por qualquer um dos motores: o botao para tudo.
        if (Transmitindo)
        {
            PararTudo();
            return;
        }

        if (_id == null)
        {
            TrocarNome_Click(null, null!);
            if (_id == null) return;
        }

        // Sala cadastrada e sem chave guardada: o servidor recusaria, entao manda
        // colar a chave antes de subir.
        var canal = _id.Canal;
        // The server is asked only when no key is stored. A null answer (unknown) is not treated
        // as missing, so the live goes ahead as an open channel.
        bool faltaChave = string.IsNullOrEmpty(Salas.LerChave(canal));
        if (faltaChave)
        {
            // Prévia, sem navegador.
            faltaChave = await Salas.TemSalaAsync(canal) == true;
        }
        if (faltaChave)
        {
            MessageBox.Show("A sala live/" + canal + " existe no site e pede uma chave, e este computador nao tem ela guardada.\n\n" +
                            "Abra o site em Minhas salas, clique em \"Copiar codigo do app\" e cole na aba Canal aqui do programa.",
                            "Transmitir", MessageBoxButton.OK, MessageBoxImage.Warning);
            abaCanal.IsChecked = true;
            txChave.Focus();
            return;
        }

        var ff = Ambiente.AcharFfmpeg();
        if (ff == null)
        {
            faixaFfmpeg.Visibility = Visibility.Visible;
            // sobe ANTES da janela: o diagnóstico chega no painel mesmo sem a
            // pessoa ver o texto.
            Diagnostico.Enviar(_id?.Canal, "falha", new()
            {
                ["motivo"] = "sem-ffmpeg",
                ["detalhe"] = "bin\\ffmpeg.exe nao encontrado ao lado do exe"
            }, true);
            MessageBox.Show(
                "Não achei o motor de vídeo (bin\\ffmpeg.exe), que vem junto do programa.\n\n" +
                "Isso quase sempre acontece quando o programa é aberto de dentro do " +
                "arquivo .zip. Extraia o .zip para uma pasta — a Área de Trabalho serve — " +
                "e abra o Stream.exe de lá.",
                "Transmitir", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // A missing selection (-1) is clamped to the first screen.
        int idxTela = Math.Max(cbTela.SelectedIndex, 0);
        bool hdr = _telas != null && idxTela < _telas.Count && _telas[idxTela].Hdr;
        // The HDR note is logged only once per window, however many starts follow.
        if (hdr && !_avisouHdr)
        {
            _avisouHdr = true;
            aoLog("HDR ligado nesse monitor — usando o modo HDR (tone mapping). " +
                  "Se a imagem sair estranha pra quem assiste, desligue o HDR com Win+Alt+B e transmita de novo.");
        }

        // Settings are saved before starting, so the chosen screen, quality and audio persist even
        // if the start fails.
        SalvarConfig();
        var nivel = NiveisQualidade.De(Qualidades[Math.Max(cbBitrate.SelectedIndex, 0)].Valor);
        aoLog($"qualidade: {nivel.Rotulo} (comeca em {nivel.KbpsInicial}k e ajusta sozinho)");

        // O motor novo não passa pelo ffmpeg: envia pela placa + libwebrtc. Se ele
        // não servir, cai no antigo.
        if (_motorFalhou)
        {
            aoLog("motor nativo: não subiu antes nesta abertura — indo pelo antigo");
        }
        else if (MotorNativo.UsarAqui(hdr, out var porque))
        {
            // When IniciarNativo returns false, this does not return, so the old engine starts in
            // the same click.
            if (IniciarNativo(nivel, idxTela, hdr)) return;
        }
        else
        {
            aoLog("motor nativo: não — " + porque);
        }

        IniciarAntigo(nivel, idxTela, hdr);
    }

    /// <summary>
    /// Tenta pelo motor novo. Devolve false se não serviu (ele já avisa no log e a
    /// pessoa cai no jeito antigo sozinha).
    /// </summary>
    private bool IniciarNativo(Nucleo.Nivel nivel, int idxTela, bool hdr)
    {
        // The native engine needs a stored key and a monitor handle. A channel without a key
        // therefore always takes the old path, within the same click.
        string chave = Salas.LerChave(_id!.Canal);
        IntPtr hmon = (_telas != null && idxTela < _telas.Count) ? _telas[idxTela].HMon : IntPtr.Zero;
        if (string.IsNullOrEmpty(chave) || hmon == IntPtr.Zero)
        {
            aoLog("motor nativo: sem chave/monitor — indo pelo antigo");
            return false;
        }

        aoLog("motor nativo: a live sai pela placa + libwebrtc (igual ao Discord)");
        var motor = new MotorNativo(new(App.SiteUrl, _id.Canal, chave, hmon,
                                          nivel.KbpsInicial, nivel.Altura, nivel.Fps,
                                          MontarAudio));
        // Engine events use InvokeAsync, so the engine's thread never waits for the UI thread.
        motor.Log += t => Dispatcher.InvokeAsync(() => aoLog(t));
        motor.Mudou += noAr => Dispatcher.InvokeAsync(() =>
        {
            // Each handler captures its own motor instance. After PararTudo or a later
            // IniciarNativo, _motor points elsewhere or is null, so events from an older instance
            // are dropped here.
            if (_motor != motor) return;       // parada velha chegando depois de um Iniciar novo
            aoMudarEstado(noAr); MudouLive?.Invoke(noAr);
        });
        motor.Desistiu += porque => Dispatcher.InvokeAsync(() =>
        {
            if (_motor != motor) return;
            // With _motorFalhou set, every later start in this window goes straight to the old
            // engine. Nothing in this class sets it back to false.
            _motor = null; _motorFalhou = true;
            aoLog("motor nativo não serviu (" + porque + ") — seguindo pelo antigo");
            // The fallback reuses the level, screen index and HDR flag captured when this engine
            // started, not whatever the combos show now.
            IniciarAntigo(nivel, idxTela, hdr);
        });
        motor.SemPermissao += () => Dispatcher.InvokeAsync(() =>
        {
            if (_motor != motor) return;
            aoLog("a sala não aceita mais esta chave (apagada ou recriada) — saia e entre de novo na sala");
            PararTudo();
        });
        _motor = motor;
        motor.Iniciar();
        return true;
    }

    private void PararTudo()
    {
        // ZERA O DONO ANTES DO Parar: o Mudou que o Parar dispara chega pelo
        // Dispatcher e já vê o motor morto, então a fila vira no-op.
        var motor = _motor;
        // The owner is cleared before Parar is called. The Mudou, Desistiu and SemPermissao
        // handlers are queued through the Dispatcher and compare against _motor, so they find it
        // null and do nothing. If the two lines were swapped, a late Mudou(false) could repaint
        // the window, or Desistiu could start the old engine after a deliberate stop. For that
        // reason the stopped state is painted here directly.
        _motor = null;
        if (motor != null) { motor.Parar(); aoMudarEstado(false); MudouLive?.Invoke(false); }
        if (_tx.NoAr) _tx.Parar();
    }

    private void IniciarAntigo(Nucleo.Nivel nivel, int idxTela, bool hdr)
    {
        _tx.Iniciar(new()
        {
        Monitor = (_telas != null && idxTela < _telas.Count) ? _telas[idxTela].Indice : idxTela,
        Adaptador = (_telas != null && idxTela < _telas.Count) ? _telas[idxTela].Adaptador : 0,
        HMon      = (_telas != null && idxTela < _telas.Count) ? _telas[idxTela].HMon      : IntPtr.Zero,
        CapturaNova = true,
        // Modo HDR só quando o monitor está em HDR.
        Hdr = hdr,
        // O bitrate começa no nível escolhido e se ajusta sozinho.
        Bitrate = nivel.KbpsInicial.ToString() + "k",
        Automatico = true,
        AlturaAlvo = nivel.Altura, Fps = nivel.Fps, ChaoKbps = NiveisQualidade.ChaoKbps(nivel),
        Canal = _id!.Canal,
        MontarAudio = MontarAudio
        });
    }

    // Chamado de fora do dispatcher (motor e janelinha da sala): os toggles são
    // lidos no UI.
    private Audio.MotorAudio MontarAudio() => Dispatcher.Invoke(() =>
    {
        // Quem está com o som LIGADO toca; quem está desligado fica fora.
        AtualizarListas();
        // The list is refreshed first, so an app that started after the last refresh appears with
        // its default toggle and counts as included.
        var fora = _apps.Where(a => _switches.TryGetValue(a.Nome, out var c) && c.IsChecked != true).ToList();
        var aIncluir = _apps.Where(a => !fora.Contains(a)).ToList();
        // If nothing is switched off, the whole system mix is captured. Otherwise only the kept
        // apps are captured, in include mode.
        if (fora.Count == 0) return Audio.MotorAudio.SistemaInteiro();

        // Poda: a sessão do processo raiz já cobre a árvore do app; os filhos
        // duplicariam a sessão.
        var pais = Sistema.PaisDosProcessos();
        var pidsIncluir = new List<int>();
        int totalPids = 0;
        foreach (var app in aIncluir)
        {
            var pids = app.Pids.Count > 0 ? app.Pids : new List<int> { app.Pid };
            totalPids += pids.Count;
            pidsIncluir.AddRange(Sistema.SoRaizes(pids, pais));
        }
        // This is logged only when pruning removed something, e.g. 7 pids across the kept apps
        // reduced to 3 root sessions.
        if (totalPids != pidsIncluir.Count)
            aoLog($"audio: {pidsIncluir.Count} sessões (podadas de {totalPids} pids — " +
                  "cada uma já cobre a árvore do app)");

        // modo INCLUIR: só som de processos COM janela entra.
        aoLog("  ⚠ modo incluir: som de processo SEM janela não entra. Se faltar áudio, desligue só 1 programa.");

        return Audio.MotorAudio.Apenas(pidsIncluir,
                                       string.Join(", ", fora.Select(f => f.Nome)));
    });

    // --------------------------------------------------------------- abas

    private void Aba_Checked(object s, RoutedEventArgs e)
    {
        if (painelLive == null || painelCfg == null || painelCanal == null) return;        // disparo durante o InitializeComponent
        painelLive.Visibility  = abaLive .IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        painelCanal.Visibility = abaCanal.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        painelCfg.Visibility   = abaCfg  .IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        // The Canal tab is repainted each time it is shown, so the key state reflects the disk.
        if (abaCanal.IsChecked == true) PintarChave();
    }

    private void Config_Mudou(object s, RoutedEventArgs e)
    {
        // Changes made while lists are being built are ignored.
        if (_montando) return;
        PintarResumo();
        SalvarConfig();
    }

    private void PintarResumo()
    {
        if (lbResumo == null || cbTela == null) return;   // o checkbox toca isto antes de tudo existir

        var tela = cbTela.SelectedItem as string ?? "-";
        var fora = _switches.Where(kv => kv.Value.IsChecked != true).Select(kv => kv.Key).ToList();
        string som = fora.Count == 0 ? "todos os sons"
                   : fora.Count <= 2 ? "sem " + string.Join(" e ", fora)
                   : $"sem {fora.Count} programas";
        lbResumo.Text = "Vai ao ar:  " + tela + "   ·   " + som;
    }

    private void SalvarConfig()
    {
        // Switches are flushed first. Apps absent right now keep their older entries in _escolhas
        // and are saved too.
        foreach (var kv in _switches) _escolhas[kv.Key] = kv.Value.IsChecked == true;
        _cfg = new()
        {
            Tela = Math.Max(cbTela.SelectedIndex, 0),
            Qualidade = Qualidades[Math.Max(cbBitrate.SelectedIndex, 0)].Valor,
            Audio = new Dictionary<string, bool>(_escolhas),
        };
        Ambiente.SalvarConfig(_cfg);
    }

    private async void EnviarLog_Click(object s, RoutedEventArgs e)
    {
        btEnviarLog.IsEnabled = false;
        lbLogEnviado.Visibility = Visibility.Visible;
        lbLogEnviado.Foreground = (Brush)FindResource("Dim");
        lbLogEnviado.Text = "enviando…";

        var ok = await EnvioLog.EnviarAsync(_id?.Canal ?? "sem-canal", "manual",
                                            Atualizacao.AtualTexto, true);
        lbLogEnviado.Text = ok ? "enviado ✓  (o Welbetra já consegue ver)" : "não deu (sem internet? tenta de novo)";
        lbLogEnviado.Foreground = (Brush)FindResource(ok ? "Verde" : "Verm");
        aoLog(ok ? "log enviado pro servidor" : "falha ao enviar o log pro servidor");
        btEnviarLog.IsEnabled = true;
    }

    private void AbrirArquivoLog_Click(object s, RoutedEventArgs e)
    {
        try
        {
            var arq = Ambiente.ArqLog;
            if (File.Exists(arq))
                Process.Start(new ProcessStartInfo(arq) { UseShellExecute = true });
            else
                Process.Start(new ProcessStartInfo(Ambiente.PastaDados) { UseShellExecute = true });
        }
        catch
        {
            // se o .txt nao abrir num editor, pelo menos abre a pasta onde ele esta
            try { Process.Start(new ProcessStartInfo("explorer.exe", $"\"{Ambiente.PastaDados}\"") { UseShellExecute = true }); }
            catch { /* sem ação possível aqui, não derruba a janela */ }
        }
    }

    /// <summary>
    /// Linha de status no ar: quedas e quantos estão assistindo.
    /// </summary>
    private void PintarStatusNoAr()
    {
        // The status line is touched only while on air. The native engine's drop count is used
        // when it is running.
        if (!NoAr) return;
        int quedas = _motor?.Quedas ?? _tx.Quedas;
        var linha = new List<string> { "NO AR" };
        if (quedas > 0) linha.Add(quedas == 1 ? "1 queda" : $"{quedas} quedas");
        // -1 means no count has arrived for this live yet.
        if (_viewers >= 0) linha.Add(_viewers == 1 ? "1 assistindo" : $"{_viewers} assistindo");
        lbStatus.Text = string.Join("  ·  ", linha);
    }

    private void AlternarLog_Click(object s, RoutedEventArgs e)
    {
        var aberto = caixaLog.Visibility != Visibility.Visible;
        caixaLog.Visibility = aberto ? Visibility.Visible : Visibility.Collapsed;
        btLog.Content = (aberto ? "▾" : "▸") + "  detalhes técnicos";
    }

    private void CopiarLink_Click(object s, RoutedEventArgs e)
    {
        try
        {
            Clipboard.SetText(Ambiente.Link);
            lbCopiado.Visibility = Visibility.Visible;
            var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            // The timer stops itself after its first tick, hiding the label after 2 s.
            t.Tick += (_, _) => { lbCopiado.Visibility = Visibility.Collapsed; t.Stop(); };
            t.Start();
        }
        catch { }
    }

    private void AoFechar(object? s, System.ComponentModel.CancelEventArgs e)
    {
        // Modo sala: o X só esconde; a sala decide quando fechar de verdade.
        if (_modoSala)
        {
            // In room mode the close is cancelled and the window hides. The live keeps running.
            e.Cancel = true;
            SalvarConfig();
            Hide();
            return;
        }
        // Live própria no ar: confirma antes de derrubar.
        if (Transmitindo)
        {
            if (MessageBox.Show("Você está NO AR. Fechar agora derruba a transmissão.\n\nFechar mesmo assim?",
                                "Transmitir", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                e.Cancel = true;
                return;
            }
            // Both engines are stopped only after the user confirms.
            PararTudo();
        }
        SalvarConfig();
    }
}
