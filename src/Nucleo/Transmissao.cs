/*
 * Runs a live broadcast as a chain of ffmpeg sessions, one process per session, feeding float
 * stereo audio through the process's stdin while video comes from one of four paths: a native
 * capture that hands over already-encoded IVF through a pipe, a graphics-capture filter graph, a
 * raw BGRA pipe, or the d3d11 desktop filter. Iniciar resets the per-live state and calls Subir.
 * Subir picks the encoder and the capture, builds the arguments with MontarComando, starts ffmpeg,
 * and then starts the audio, stderr, watcher and capture threads. Vigiar waits for the process to
 * exit, classifies the drop, and calls MatarProcessos and then Subir again, unless the generation
 * counter shows the live ended or moved on. In automatic mode the bitrate walks a fixed ladder and
 * learns a ceiling from failures. _trava guards the process, capture and transport references
 * shared across those threads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using DalnoRo.Audio;
using DalnoRo.Rede;
using DalnoRo.Video;

namespace DalnoRo.Nucleo;

/// <summary>
/// O coração do Stream: monta o comando do ffmpeg, sobe o processo, alimenta o áudio
/// por pipe, escolhe a captura de vídeo e cuida de reconectar quando a live cai.
/// </summary>
public sealed class Transmissao
{
    /// <summary>
    /// In microseconds: 2_000_000 is 2 s. MontarSrt passes it as latency=, and the transport log
    /// divides it by 1000 to show 2000 ms.
    /// </summary>
    public const int SrtLatenciaUs = 2_000_000;
    /// <summary>
    /// Only sessions that die before SegParaFirmar increment _tentativas, and any session that
    /// lasts resets it. So this counts consecutive quick failures, and reaching it makes Vigiar
    /// send the log and end the live.
    /// </summary>
    const int MaxFalhasRapidas = 12;   // acima disso desistimos em vez de martelar o servidor
    /// <summary>
    /// Vigiar compares the session's wall-clock lifetime to this value to choose between the "live
    /// was up" branch and the quick-failure branch.
    /// </summary>
    const int SegParaFirmar = 8;       // ficar no ar mais que isso = a live era viva

    // ---- relatório no fim da sessão ------------------------------------------
    int _quedasCaptura, _quedasRede, _quedasOutras;
    /// <summary>
    /// Makes the third drop of a live send the log only once. Iniciar clears it for each new live.
    /// </summary>
    bool _logEnviadoNestaLive;
    /// <summary>
    /// Start of the whole live, not of the session. It is used for elapsed seconds in diagnostics
    /// and as the start of the Windows event window in ResumoFim.
    /// </summary>
    DateTime _liveDesde;
    /// <summary>
    /// 99 is a sentinel that any real speed lowers. ResumoFim reports null for both speed values
    /// while _speedN is still 0.
    /// </summary>
    double _speedMin = 99, _speedSoma;
    int _speedN;
    /// <summary>
    /// ffmpeg's dup/drop counters are cumulative per process, so each stats line overwrites the
    /// session values. Vigiar folds them into the totals when the process exits, and ResumoFim adds
    /// the still-open session on top.
    /// </summary>
    long _dupSessao, _dropSessao, _dupTotal, _dropTotal;
    /// <summary>
    /// Last raw stats line, truncated to 200 characters in the end-of-live summary.
    /// </summary>
    string _ultimoStatsTxt = "";
    /// <summary>
    /// Incremented once per Subir, so it counts ffmpeg processes started in this live,
    /// reconnections included.
    /// </summary>
    int _sessoesFfmpeg;
    public int QuedasCaptura => _quedasCaptura;
    public int QuedasRede => _quedasRede;
    public int QuedasOutras => _quedasOutras;
    /// <summary>
    /// ContarQueda compares this sum against 3 to decide when to send the log.
    /// </summary>
    public int Quedas => _quedasCaptura + _quedasRede + _quedasOutras;

    public event Action<string>? Log;
    /// <summary>
    /// Raised with true every time a session's ffmpeg starts, reconnections included, and with
    /// false only from Encerrar.
    /// </summary>
    public event Action<bool>? Mudou;
    /// <summary>
    /// Raised after every counted drop with the three running totals. A planned restart never
    /// reaches ContarQueda and so never raises it.
    /// </summary>
    public event Action<int,int,int>? QuedaContada;   // captura, rede, outras
    /// <summary>o servidor exige uma versão mais nova do app (a versão mínima vem no argumento): fim da live</summary>
    public event Action<string>? VersaoExigida;
    /// <summary>estado ao vivo: a linha de stats do ffmpeg (velocidade, dup/drop)</summary>
    public event Action<string>? Stats;

    /// <summary>
    /// Margin applied to the learned ceiling. See the worked example in TetoAgora.
    /// </summary>
    const double MargemDoTeto = 0.92;
    const double AlivioDoTeto = 0.1;
    const double SegParaAliviar = 45;
    /// <summary>
    /// TentarSubir needs this many calls in a row without a failure in between before it raises the
    /// bitrate.
    /// </summary>
    const int SessoesLimpasParaSubir = 2;
    /// <summary>
    /// A session must last at least this many seconds, with no slowness reaction and no network
    /// error, before Vigiar counts it as clean.
    /// </summary>
    const double SegParaSessaoLimpa = 40;

    /// <summary>O menor bitrate que já falhou nesta live (0 = nunca falhou).</summary>
    int _tetoAprendido;
    /// <summary>
    /// Clock the ceiling relief counts from. Aprender resets it on every failure, and
    /// MonitorarVelocidade resets it when it steps down.
    /// </summary>
    DateTime _tetoDesde;
    /// <summary>Sessões seguidas terminadas sem lentidão nem queda de rede (sobe após 2).</summary>
    int _sessoesLimpas;
    /// <summary>Teto do HD enquanto ninguém assiste em HD; 0 = sem limite. Ver AoAssistindo.</summary>
    int _tetoViewers;
    /// <summary>
    /// In kbps. Also used as the floor in ProximoDegrauAbaixo when `_op?.ChaoKbps` yields null.
    /// </summary>
    const int TetoSemHd = 2500;
    /// <summary>
    /// Iniciar can run for several lives on the same instance. This flag keeps Reporte.Assistindo
    /// from receiving the handler more than once.
    /// </summary>
    bool _assinouNiveis;

    /// <summary>
    /// Enquanto ninguem assiste em HD (mas tem gente no medio ou no leve), segura o HD
    /// no teto TetoSemHd; voltando gente no HD, solta. So no modo automatico.
    /// </summary>
    void AoAssistindo(Reporte.Niveis n)
    {
        // Manual bitrate is never capped by the audience.
        if (_op == null || !_op.Automatico) return;
        // Example: Hd=0, Medio=2, Leve=1 gives a cap of 2500. Hd=0 with nobody in the other tiers
        // gives 0 (no cap), as does any Hd above 0.
        int teto = n.Hd == 0 && (n.Medio + n.Leve) > 0 ? TetoSemHd : 0;
        // Same cap as before: nothing to announce or apply.
        if (teto == _tetoViewers) return;
        // Compare the effective bitrate before and after, so a cap that does not bite causes no
        // restart. With _kbps at 1500 and a cap of 2500, the effective value stays 1500.
        var antes = KbpsEfetivo;
        _tetoViewers = teto;
        if (KbpsEfetivo == antes) return;          // já abaixo do teto — só guarda pra depois
        Diz(teto > 0
            ? $"ninguem assistindo em HD ({n.Medio} no medio, {n.Leve} no leve) — segurando o HD em {KbpsEfetivo}k, como o Discord faz"
            : $"voltou gente no HD ({n.Hd}) — HD de volta a {KbpsEfetivo}k");
        // The live change is tried only while a native capture exists and the live is up.
        // Otherwise the new cap is only stored and reaches ffmpeg through KbpsEfetivo at the next
        // Subir.
        CapturaNativa? agora;
        lock (_trava) agora = _nativa;
        if (agora != null && NoAr) AplicarNovoBitrate();
        else Diz("  (vale na proxima reconexao)");
    }

    /// <summary>
    /// Only the exact value "0" disables simulcast. Unset or any other value leaves it allowed.
    /// </summary>
    static bool SimulcastDesligado => Environment.GetEnvironmentVariable("DALNORO_SIMULCAST") == "0";

    /// <summary>
    /// Read by MontarComando and by Subir's log. MontarComando freezes the result in
    /// _simulcastNestaSessao for the session.
    /// </summary>
    bool QuerSimulcast => !SimulcastDesligado && !_compat && !_simulcastFalhou && _enc != null && _kbps >= 4000;

    /// <summary>
    /// Checks the same conditions as QuerSimulcast in the same order and names the first one that
    /// blocks. An empty string means simulcast is wanted, and it is only used in the log.
    /// </summary>
    string MotivoSemSimulcast()
    {
        if (SimulcastDesligado) return "DALNORO_SIMULCAST=0";
        if (_compat) return "motor de compatibilidade";
        if (_simulcastFalhou) return "o ramo leve nao firmou nesta live";
        if (_enc == null) return "sem encoder de video conhecido";
        if (_kbps < 4000) return $"bitrate em {_kbps}k (so com 4000k ou mais)";
        return "";
    }
    bool _webrtcFalhou;                // WebRTC não firmou nesta live: cai e reabre por SRT
    /// <summary>
    /// Set by MontarComando. Vigiar uses it to decide whether two quick failures should switch the
    /// rest of the live to SRT.
    /// </summary>
    bool _webrtcNestaSessao;
    TransporteWebRtc? _webrtc;         // dono das portas RTP
    int _perdasSeguidas;               // relatorios seguidos com perda alta
    bool _simulcastFalhou;             // o ffmpeg com o ramo leve não firmou nesta live: resto em HD
    /// <summary>
    /// Session copy of QuerSimulcast, so a change of _kbps during the session does not change what
    /// Vigiar blames.
    /// </summary>
    bool _simulcastNestaSessao;

    /// <summary>
    /// Replaced by each Subir and cleared by MatarProcessos, always under _trava. The event
    /// handlers read it under the lock before killing the process.
    /// </summary>
    Process? _ffmpeg;
    /// <summary>
    /// One token per session. MatarProcessos cancels it so the audio and capture pumps of the old
    /// session stop before the next one starts.
    /// </summary>
    CancellationTokenSource? _cts;
    /// <summary>
    /// Only the last audio thread is kept. It is a background thread and is stopped through the
    /// session token, not joined.
    /// </summary>
    Thread? _threadAudio;
    OpcoesTransmissao? _op;
    Encoder? _enc;
    string? _ffmpegDoEncoder;          // o "ffmpeg" que tem esse encoder (principal ou compat)
    bool _compat;
    /// <summary>
    /// Set from the continuation of the compatibility download, which runs outside the session's
    /// threads, and read by the next Subir to run encoder detection again.
    /// </summary>
    volatile bool _tentarNvencDeNovo;
    bool _usarHwdownload;                 // encoder sem D3D → recebe o quadro pela CPU em vez de BGRA na GPU
    bool _hdrFalhou;                      // o modo HDR (tone mapping) nao subiu nesta maquina
    bool _hdrNestaSessao;
    CapturaTela? _wgc;                    // captura nova entrando por pipe (DALNORO_CAPTURA=pipe)
    CapturaNativa? _nativa;               // captura nativa (o vídeo vai pro ffmpeg pelo pipe)
    bool _nativaFalhou;                   // a captura nativa não serviu nesta live
    bool _antigaRecusada;                 // a Antiga levou 2 recusas DXGI seguidas na partida: resto da live na Nova
    /// <summary>
    /// Counters copied from the native capture in MatarProcessos, so ResumoFim can still report
    /// them after _nativa is cleared.
    /// </summary>
    long _natRecebidos, _natEnviados, _natEsperas, _natIdrs, _natPulados;
    bool _dxgiRecusouWin10;               // a captura levou 2 recusas DXGI no Win10: resto da live na nativa
    /// <summary>
    /// True when the panel chose the new capture or when two early DXGI refusals forced it for this
    /// live. It dereferences _op, so it is only valid after Iniciar.
    /// </summary>
    bool QuerNova => _op.CapturaNova || _antigaRecusada;
    /// <summary>
    /// Any of these four DALNORO_CAPTURA values turns the native capture off. Other values, or no
    /// value, leave it allowed.
    /// </summary>
    static bool NativaDesligada
    {
        get
        {
            string? c = Environment.GetEnvironmentVariable("DALNORO_CAPTURA");
            return c == "gfx" || c == "pipe" || c == "ddagrab" || c == "hibrido";
        }
    }
    /// <summary>
    /// Build numbers below 22000 count as Windows 10. DALNORO_NATIVA_WIN10=1 makes the code treat
    /// the machine as if it were not.
    /// </summary>
    static bool Win10 => Environment.OSVersion.Version.Build < 22000
                         && Environment.GetEnvironmentVariable("DALNORO_NATIVA_WIN10") != "1";
    /// <summary>
    /// On Windows 10 the native capture stays blocked until Vigiar sees two DXGI refusals and sets
    /// _dxgiRecusouWin10.
    /// </summary>
    bool Win10SemNativa => Win10 && !_dxgiRecusouWin10;
    bool _wgcFalhou;                      // a captura nova não abriu nesta maquina: cai pro ddagrab
    bool _gfxNestaSessao;
    /// <summary>
    /// True for both the pipe and the gfx forms of the new capture. MonitorarVelocidade uses it to
    /// watch for a capture that delivers almost nothing.
    /// </summary>
    public bool CapturaWgc => _wgc != null || _gfxNestaSessao;
    bool _statsMuitoLentos;               // a captura nova entregando quase nada: trocou pro ddagrab
    bool _gfxAgora;                       // modo hibrido: a proxima sessao vai pra captura nova
    /// <summary>
    /// ffmpeg's time= at the last stats line whose frame count changed. VigiarImagemParada measures
    /// the still image from it.
    /// </summary>
    double _tempoDoUltimoFrame;
    /// <summary>
    /// Counters of hybrid-mode switches, reported only in ResumoFim.
    /// </summary>
    int _trocasParaGfx, _trocasParaDdagrab;
    int _statsCravados;                   // relatorios seguidos de speed quase parado na captura nova
    /// <summary>
    /// Only exact values switch these modes. Each property reads the environment again on every
    /// access.
    /// </summary>
    static bool CapturaPorPipe => Environment.GetEnvironmentVariable("DALNORO_CAPTURA") == "pipe";
    static bool CapturaPorGfx => Environment.GetEnvironmentVariable("DALNORO_CAPTURA") == "gfx";
    static bool CapturaHibrida => Environment.GetEnvironmentVariable("DALNORO_CAPTURA") == "hibrido";

    /// <summary>
    /// The chosen bitrate in kbps, before the audience cap. The ladder functions change it, and the
    /// next command or the native encoder picks it up through KbpsEfetivo.
    /// </summary>
    int _kbps;
    /// <summary>o que manda: o bitrate bom, a menos que ninguém assista em HD — aí
    /// o HD segura no teto de _tetoViewers.</summary>
    int KbpsEfetivo => _tetoViewers > 0 ? Math.Min(_kbps, _tetoViewers) : _kbps;
    volatile bool _quedaPlanejada;  // a queda do ffmpeg é MINHA (troca de bitrate ou de captura):
                                    // reconecta logo, sem contar como falha
    bool _reagiuLentidao;
    volatile bool _erroDeRede;      // o stderr mostrou erro de escrita/conexão — é rede, não computador
    /// <summary>
    /// Stats lines seen in this session. The first 20 are a grace period for speed checks and
    /// sampling.
    /// </summary>
    int _statsVistos;
    /// <summary>
    /// Consecutive stats lines at 0.95x or slower. A faster line resets it.
    /// </summary>
    int _statsLentos;
    /// <summary>
    /// Written under _trava by Subir (true) and Encerrar (false). Vigiar checks it together with
    /// the generation before reconnecting.
    /// </summary>
    public bool NoAr { get; private set; }
    public Encoder? EncoderEmUso => _enc;
    public bool EncoderCompat => _compat;
    public bool ModoHdr => _hdrNestaSessao;
    /// <summary>
    /// True when frames reach the encoder through system memory: hwdownload was forced, or the
    /// detected encoder does not take GPU frames directly.
    /// </summary>
    public bool UsaMaisCpu => _usarHwdownload || !EncoderRecebeGpu;

    /// <summary>
    /// False while no encoder has been detected yet, so an unknown encoder is treated as CPU-fed.
    /// </summary>
    bool EncoderRecebeGpu => _enc != null && _enc.GpuDireto;

    /// <summary>
    /// Sample rate written into the -ar of the raw f32le stdin input. DALNORO_TAXA_DECL overrides
    /// the default 8000 when it parses as an integer. The output filter then relabels the stream as
    /// 48000 Hz with asetrate before aresample.
    /// </summary>
    static int TaxaDeclarada =>
        int.TryParse(Environment.GetEnvironmentVariable("DALNORO_TAXA_DECL"), out int t) ? t : 8000;

    /// <summary>
    /// Capture rate handed to FiltroVideo.Montar for the desktop filter. The default is 120 unless
    /// DALNORO_FPS_CAPTURA parses.
    /// </summary>
    static int FpsCaptura =>
        int.TryParse(Environment.GetEnvironmentVariable("DALNORO_FPS_CAPTURA"), out int f) ? f : 120;

    /// <summary>
    /// Frame count handed to the encoder's Retencao arguments. The default is 5 unless
    /// DALNORO_ATRASO_V parses.
    /// </summary>
    static int AtrasoVideoFrames =>
        int.TryParse(Environment.GetEnvironmentVariable("DALNORO_ATRASO_V"), out int a) ? a : 5;

    /// <summary>
    /// Every message goes through the Log event. Nothing is written here when no handler is
    /// attached.
    /// </summary>
    void Diz(string s) => Log?.Invoke(s);

    /// <summary>
    /// The key comes from Salas for this channel and falls back to Ambiente.Senha().
    /// </summary>
    public static string MontarSrt(string canal) => MontarSrt(canal, Salas.LerChave(canal) ?? Ambiente.Senha());

    public static string MontarSrt(string canal, string chave)
    {
        // Example: canal "ana" with key "k" gives "publish:live/ana:ana:k", which
        // Uri.EscapeDataString turns into "publish%3Alive%2Fana%3Aana%3Ak". With an empty key only
        // "publish:live/ana" is sent.
        string resource = $"publish:live/{canal}";
        if (!string.IsNullOrEmpty(chave)) resource += $":{canal}:{chave}";
        // pkt_size 1316 is seven 188-byte MPEG-TS packets. linger=0 closes the socket without
        // waiting for unsent data.
        return $"srt://{Ambiente.Servidor}?streamid={Uri.EscapeDataString(resource)}&pkt_size=1316&latency={SrtLatenciaUs}&linger=0";
    }

    /// <summary>
    /// Incremented by every Subir and by Encerrar. Each Vigiar holds the value of its own session
    /// and ignores the exit once the counter has moved.
    /// </summary>
    int _geracao;
    /// <summary>
    /// Name of the capture chosen for the current session. ResumoFim prefers it over NomeCaptura,
    /// which reflects fields MatarProcessos may already have cleared.
    /// </summary>
    string? _capturaDaSessao;
    /// <summary>
    /// Disposed both before a new live subscribes again and in Encerrar.
    /// </summary>
    IDisposable? _vigiaWindows;
    /// <summary>
    /// Incremented with Interlocked in AvisoDoWindows. Only the first five events produce
    /// diagnostics.
    /// </summary>
    int _avisosWindows;
    /// <summary>
    /// A new instance per session, so GPU-refusal and capture-failure detection starts fresh for
    /// each ffmpeg.
    /// </summary>
    VigiaFormato _formato = new();
    /// <summary>
    /// -1 means no frame seen yet. VigiarImagemParada sets long.MaxValue after switching, so the
    /// next line re-records the baseline instead of triggering again.
    /// </summary>
    long _ultimoFrame = -1;
    /// <summary>
    /// Times of switches back to the old capture caused by a still image, pruned to the last 60 s.
    /// Three inside that window pause the new capture.
    /// </summary>
    readonly Queue<DateTime> _voltasPorParada = new();
    /// <summary>
    /// Until this time hybrid mode will not move to the gfx capture, even if _gfxAgora is set.
    /// </summary>
    DateTime _gfxPausadoAte = DateTime.MinValue;
    /// <summary>
    /// Guards _ffmpeg, _cts, _nativa, _wgc, _webrtc, _geracao and NoAr, which the pump, stderr,
    /// watcher and transport threads all touch.
    /// </summary>
    readonly object _trava = new();
    /// <summary>
    /// Throttles writing stats and WebRTC summaries to the log file to once every 30 s.
    /// </summary>
    DateTime _ultimoStatsNoLog = DateTime.MinValue;

    /// <summary>
    /// Stderr lines starting with any of these prefixes are not relayed to Log. "  " drops every
    /// indented line, and "frame=" lines are handled separately as stats.
    /// </summary>
    static readonly string[] Ruido =
    {
        "frame=", "Stream mapping:", "Press [q]", "Output #", "Input #", "Metadata:", "encoder", "Stream #", "  ",
        "configuration:", "lib", "built with", "Last message repeated", "non monotonically increasing dts"
    };

    // ---- arranque ---------------------------------------------------------
    public void Iniciar(OpcoesTransmissao op)
    {
        // Resets everything that belongs to one live. _nativaFalhou, _wgcFalhou, _hdrFalhou, _enc
        // and _compat are not reset here, so what they learned carries over to later lives on the
        // same instance.
        _op = op;
        _tentativas = 0;
        _capturaDaSessao = null;
        _webrtcFalhou = false;
        _perdasSeguidas = 0;
        _simulcastFalhou = false;
        _tetoViewers = 0;
        // Subscribes once per instance, because Iniciar runs again for every live.
        if (!_assinouNiveis)
        {
            _assinouNiveis = true;
            Reporte.Assistindo += AoAssistindo;
        }
        // _kbpsInicial becomes the upper bound for climbing back up. TentarSubir never goes above
        // the panel choice.
        _kbps = KbpsDe(op.Bitrate);
        _kbpsInicial = _kbps;
        _usarHwdownload = false;
        _tetoAprendido = 0;
        _tetoDesde = DateTime.UtcNow;
        _sessoesLimpas = 0;
        // These static audio-servo counters are per live and are reported by Parar.
        Captura.SlipsPulados = 0;
        Captura.SlipsEsticados = 0;
        _quedasCaptura = _quedasRede = _quedasOutras = 0;
        _logEnviadoNestaLive = false;           // primeira leva de quedas de CADA live manda o log
        _liveDesde = DateTime.UtcNow;
        _gfxAgora = false;
        _gfxPausadoAte = DateTime.MinValue;
        _voltasPorParada.Clear();
        _trocasParaGfx = _trocasParaDdagrab = 0;
        _antigaRecusada = false;                // cada live comeca na opcao do painel e decide de novo na partida
        _dxgiRecusouWin10 = false;
        _speedMin = 99;
        _speedSoma = 0;
        _speedN = 0;
        _dupSessao = _dropSessao = _dupTotal = _dropTotal = 0;
        _ultimoStatsTxt = "";
        _sessoesFfmpeg = 0;
        // The first session's log header is written here, which is why Subir(true) skips AbrirLog.
        AbrirLog();
        _avisosWindows = 0;
        // Disposes the previous live's watcher before subscribing again, so a second Iniciar does
        // not leave two watchers running.
        _vigiaWindows?.Dispose();
        // avisos da placa de vídeo no log de eventos do Windows durante a live
        _vigiaWindows = EventosPlaca.Vigiar(AvisoDoWindows);
        // Paired with Reporte.Parar in Encerrar.
        Reporte.Iniciar(op.Canal);
        // true marks the first session, the only one that sends the "inicio" diagnostic.
        Subir(true);
    }

    int _kbpsInicial;
    /// <summary>
    /// In descending order. ProximoDegrauAbaixo relies on that order to return the largest step
    /// below the current one.
    /// </summary>
    static readonly int[] DegrausAuto = [8000, 6000, 4000, 2500, 1500];

    /// <summary>
    /// Example: "6000k" gives 6000. "abc", "300" or null (read as "") give 4000, because anything
    /// unparsable or below 500 falls back.
    /// </summary>
    static int KbpsDe(string bitrate)
    {
        if (!int.TryParse((bitrate ?? "").TrimEnd('k', 'K').Trim(), out int v) || v < 500) v = 4000;
        return v;
    }

    /// <summary>Descida automática: o próximo degrau abaixo do atual, sem passar do chão.</summary>
    int ProximoDegrauAbaixo()
    {
        // Example: _kbps 6000 with floor 2500 gives 4000. _kbps 2500 with floor 2500 gives 0,
        // because 1500 is under the floor.
        foreach (int k in DegrausAuto)
            if (k < _kbps && k >= (_op?.ChaoKbps ?? TetoSemHd)) return k;
        // 0 means there is no lower step. Callers then only warn and keep the bitrate.
        return 0;
    }

    /// <summary>
    /// A live nao sustentou o que estava no ar: guarda o menor bitrate que falhou
    /// e recomeça a contar o alivio do teto.
    /// </summary>
    void Aprender(int kbpsQueFalhou)
    {
        // Keeps the smallest bitrate that has ever failed in this live. A failure at a higher
        // bitrate does not raise the ceiling.
        if (_tetoAprendido <= 0 || kbpsQueFalhou < _tetoAprendido) _tetoAprendido = kbpsQueFalhou;
        // Every failure restarts the relief clock and cancels the progress toward climbing.
        _tetoDesde = DateTime.UtcNow;
        _sessoesLimpas = 0;
    }

    /// <summary>Teto da subida = 0,92 do que falhou, relaxando 10% a cada 45 s, nunca acima do inicial.</summary>
    int TetoAgora()
    {
        // Never failed, so the only limit is the panel's initial bitrate.
        if (_tetoAprendido <= 0) return _kbpsInicial;      // nunca falhou: sem teto nenhum
        // Number of 45 s periods since the last failure. The result is fractional, so the relief
        // grows continuously.
        double periodos = (DateTime.UtcNow - _tetoDesde).TotalSeconds / SegParaAliviar;
        if (periodos < 0) periodos = 0;
        double relaxado = _tetoAprendido * Math.Pow(1 + AlivioDoTeto, periodos);
        // Example: learned 6000 and initial 8000. At t=0 the ceiling is 6000×0.92 = 5520. After 90
        // s it is 6000×1.1²×0.92 ≈ 6679. Much later it is capped at 8000. The outer Max keeps it
        // from ever going under 5520.
        return (int)Math.Max(Math.Min(relaxado * MargemDoTeto, _kbpsInicial), _tetoAprendido * MargemDoTeto);
    }

    /// <summary>
    /// Sessão limpa: talvez a rede tenha voltado. Depois de 2 seguidas sobe um degrau,
    /// mas nunca acima do teto do que já falhou.
    /// </summary>
    bool TentarSubir()
    {
        // Manual bitrate never climbs.
        if (!_op.Automatico) return false;
        _sessoesLimpas++;
        // The counter persists across sessions and is reset by Aprender and by
        // MonitorarVelocidade's step-down.
        if (_sessoesLimpas < SessoesLimpasParaSubir) return false;   // um perdão só não basta
        // 0 means already at or above the highest ladder step allowed by the initial bitrate.
        int acima = ProximoDegrauAcima();
        if (acima <= 0) return false;
        int teto = TetoAgora();
        // Example: _kbps 4000, ceiling 5520, next step 6000. Too high, so the call returns false.
        // Because the counter stays at 2, the next call checks the ceiling again at once.
        if (acima > teto)
        {
            _sessoesLimpas = SessoesLimpasParaSubir; // ja limpo: se o teto subir depois, sobe no ato
            return false;
        }
        // Only _kbps changes here. MonitorarVelocidade applies it live, and Vigiar lets the next
        // Subir use it.
        _sessoesLimpas = 0;
        Diz($"a internet esta segurando {_kbps}k com folga — tentando {acima}k"
            + (_tetoAprendido > 0 ? $" (teto aprendido: {teto}k)" : "") + "…");
        _kbps = acima;
        return true;
    }

    /// <summary>
    /// Smallest ladder step above the current bitrate and not above the initial one. Example: _kbps
    /// 2500 with initial 6000 gives 4000. An off-ladder _kbps of 5000 with initial 8000 gives 6000.
    /// </summary>
    int ProximoDegrauAcima()
    {
        int melhor = 0;
        foreach (int k in DegrausAuto)
            if (k > _kbps && k <= _kbpsInicial && (melhor == 0 || k < melhor)) melhor = k;
        return melhor;
    }

    /// <summary>
    /// Used only from MonitorarVelocidade, and only when a native capture exists in automatic mode.
    /// </summary>
    void PedirDegrauAbaixo(double speed)
    {
        int baixo = ProximoDegrauAbaixo();
        if (baixo <= 0)
        {
            Diz($"⚠ a live segue para tras mesmo em {_kbps}k (velocidade {speed:0.00}x) — " +
                "ja estou no minimo; e o PC (placa/jogo) ou a conexao.");
            return;
        }
        // The current bitrate is recorded as failed before it is replaced, so TetoAgora keeps
        // later climbs below it.
        Aprender(_kbps);                 // este volume não sustentou
        _kbps = baixo;
        Diz($"a live ficou para tras (velocidade {speed:0.00}x) — descendo para {_kbps}k…");
        AplicarNovoBitrate();
    }

    /// <summary>Troca o bitrate no encoder da captura nativa; sem ela (ou se recusar), reinicia o ffmpeg.</summary>
    void AplicarNovoBitrate()
    {
        // Holds off the speed, loss and congestion reactions until the change settles. The native
        // success callback clears it, and a restart clears it when Subir resets the session state.
        _reagiuLentidao = true;
        CapturaNativa? nat;
        // Snapshot under the lock. The capture may be swapped by another thread right after.
        lock (_trava) nat = _nativa;
        if (nat != null)
            nat.MudarBitrate(KbpsEfetivo, ok =>
            {
                // When the native encoder refuses, the change goes through a planned ffmpeg
                // restart instead.
                if (!ok) { ReiniciarPraBitrate(); return; }
                // o WebRTC segue o que o encoder acabou de receber
                TransporteWebRtc? w;
                lock (_trava) w = _webrtc;
                // The WebRTC transport is told the new effective rate only after the encoder
                // accepted it.
                w?.AtualizarBitrate(KbpsEfetivo);
                // Fresh counters give the new bitrate its own 20-line grace period before speed
                // checks resume.
                _statsVistos = 0;
                _statsLentos = 0;
                _reagiuLentidao = false;
            });
        else ReiniciarPraBitrate();
    }

    /// <summary>
    /// Tira a economia de energia do ffmpeg e pede prioridade de GPU REALTIME para ele.
    /// Best-effort: sem admin o Windows recusa — avisa e segue.
    /// </summary>
    void PrioridadeGpuNoFfmpeg(Process proc)
    {
        try
        {
            // An empty result from RecusarEconomia is treated as a refusal. Any exception is
            // ignored.
            if (EsperaPrecisa.RecusarEconomia(proc.Handle).Length == 0)
                Diz("ffmpeg: o Windows nao aceitou tirar a economia de energia");
        }
        catch {}
        // -1 on the first request gives up at once with no retries. Any other status starts the
        // retry loop below.
        if (PrioridadeGpu.PedirRealtime(proc.Handle) == -1)
        {
            Diz("ffmpeg: prioridade de GPU normal (sem admin, igual ao Discord)");
            return;
        }
        // Runs in the background: up to 20 tries 500 ms apart (about 10 s) until status 0,
        // stopping early if the process exits or the call throws. The last status is logged in
        // hex.
        _ = Task.Run(async () =>
        {
            int st = -1;
            for (int i = 0; i < 20; i++)
            {
                try { if (proc.HasExited) return; st = PrioridadeGpu.PedirRealtime(proc.Handle); }
                catch (Exception e) { Diz($"ffmpeg: prioridade de GPU falhou ({e.Message})"); return; }
                if (st == 0)
                {
                    Diz($"ffmpeg: prioridade de GPU REALTIME (admin, tentativa {i + 1})");
                    return;
                }
                await Task.Delay(500);
            }
            Diz($"ffmpeg: prioridade de GPU recusada (0x{st:X8})");
        });
    }

    /// <summary>Queda deliberada (nunca a culpa do PC): bitrate e troca de captura.</summary>
    void ReiniciarPraBitrate()
    {
        // Set before the kill, so Vigiar sees a planned drop: no drop counted, _tentativas reset,
        // a 400 ms pause and an immediate restart.
        _quedaPlanejada = true;
        Process? p;
        lock (_trava) p = _ffmpeg;
        // The whole process tree is killed. Exceptions from a process that is already gone are
        // ignored.
        try { if (p != null && !p.HasExited) p.Kill(entireProcessTree: true); } catch { }
    }

    static bool TransporteSrtForcado => Environment.GetEnvironmentVariable("DALNORO_TRANSPORTE") == "srt";

    /// <summary>
    /// An empty string means WebRTC is wanted. Subir still falls back to SRT for one session if the
    /// local ports cannot be opened.
    /// </summary>
    string MotivoSemWebRtc()
    {
        if (TransporteSrtForcado) return "DALNORO_TRANSPORTE=srt";
        if (_webrtcFalhou) return "o WebRTC nao firmou nesta live";
        return "";
    }

    /// <summary>Perda reportada pelo servidor: 5 relatorios seguidos com 5% ou mais descem um degrau.</summary>
    void MonitorarPerda(double fracao)
    {
        // Example: five consecutive reports of 6% step down one rung. A single report under 5% in
        // between resets the count.
        if (_op == null || !_op.Automatico) return;
        if (fracao < 0.05)
        {
            _perdasSeguidas = 0;
            return;
        }
        // While a previous reaction is still settling, lossy reports neither count nor reset the
        // streak.
        if (_reagiuLentidao) return;
        // The streak is cleared after triggering, so five more lossy reports are needed for the
        // next step.
        if (++_perdasSeguidas < 5) return;
        _perdasSeguidas = 0;
        int baixo = ProximoDegrauAbaixo();
        if (baixo <= 0)
        {
            Diz($"⚠ o servidor reporta {fracao * 100:0}% de perda e ja estou no minimo ({_kbps}k) — e a internet.");
            return;
        }
        Aprender(_kbps);
        _kbps = baixo;
        Diz($"o servidor reporta {fracao * 100:0}% de perda ha 5 relatorios — descendo para {_kbps}k…");
        AplicarNovoBitrate();
    }

    /// <summary>
    /// Inputs depend on the capture: IVF pipe with video copied (native), a filter-graph source
    /// (gfx), a raw BGRA pipe (wgc) or the d3d11 desktop filter. Audio always comes from stdin
    /// after any video -i. Outputs are RTP ports for WebRTC or MPEG-TS over SRT, each optionally
    /// with a second, light simulcast branch.
    /// </summary>
    List<string> MontarComando(OpcoesTransmissao op)
    {
        // Sets the session's HDR flag as a side effect. ModoHdr and Subir's log read it
        // afterwards.
        _hdrNestaSessao = op.Hdr && !_compat && !_hdrFalhou;
        // Built every time, but only the desktop path uses it. The last argument tells the filter
        // to bring frames to system memory.
        string filtro = FiltroVideo.Montar(op.Monitor, FpsCaptura, _compat, _hdrNestaSessao, _usarHwdownload || !EncoderRecebeGpu);
        var cmd = new List<string> { "-hide_banner", "-loglevel", Environment.GetEnvironmentVariable("DALNORO_LOGLEVEL") ?? "info", "-stats" };
        bool pelaCpu = _usarHwdownload || !EncoderRecebeGpu;
        // Frozen for the session, so Vigiar blames simulcast only if this session really used it.
        _simulcastNestaSessao = QuerSimulcast;
        bool simul = _simulcastNestaSessao;

        // Native path: ffmpeg reads already-encoded IVF from the pipe. The small probesize and
        // zero analyzeduration let it start reading without waiting.
        if (_nativa != null)
        {
            // Hardware decode options must come before this input's -i to apply to it.
            if (simul) cmd.AddRange(Simulcast.HwaccelNativa(_enc!.Id));
            cmd.AddRange(new[] { "-f", "ivf", "-probesize", "500000", "-analyzeduration", "0" });
            cmd.AddRange(FilaEntrada(256));
            cmd.AddRange(new[] { "-i", _nativa.CaminhoPipe });
        }
        else if (_gfxNestaSessao)
        {
            // The gfx source is a filter graph with no -i, so stdin audio becomes input 0.
            string gfx = FiltroVideo.MontarGfx(_op!.HMon.ToInt64(), pelaCpu);
            cmd.AddRange(new[] { "-filter_complex", simul ? Simulcast.Anexar(gfx, !pelaCpu) : gfx });
        }
        else if (_wgc != null)
        {
            // The raw pipe carries no header, so size, pixel format and a 60 fps rate must be
            // declared here.
            cmd.AddRange(new[] { "-f", "rawvideo", "-pix_fmt", "bgra", "-video_size", $"{_wgc.Largura}x{_wgc.Altura}", "-framerate", "60" });
            cmd.AddRange(FilaEntrada(64));
            cmd.AddRange(new[] { "-i", _wgc.CaminhoPipe });
            // Simulcast on the pipe input splits the unmodified video through a null filter.
            if (simul) cmd.AddRange(new[] { "-filter_complex", Simulcast.Anexar("[0:v]null", false) });
        }
        else
        {
            // Desktop path: a d3d11va device on the chosen adapter index (default device when 0).
            // The graph's output is labeled [vhd] for WebRTC so it can be mapped by label.
            cmd.AddRange(new[]
            {
                "-init_hw_device", op.Adaptador > 0 ? $"d3d11va:{op.Adaptador}" : "d3d11va",
                "-filter_complex", simul ? Simulcast.Anexar(filtro, !pelaCpu && !_hdrNestaSessao) : _webrtc != null ? filtro + "[vhd]" : filtro
            });
        }

        // áudio: float estéreo pelo stdin
        cmd.AddRange(FilaEntrada(1024));
        // probesize 32 and analyzeduration 0 let ffmpeg read stdin audio immediately. Native video
        // is copied because it arrives already encoded.
        cmd.AddRange(new[]
        {
            "-analyzeduration", "0", "-probesize", "32", "-f", "f32le", "-ar", TaxaDeclarada.ToString(), "-ac", "2",
            "-i", "pipe:0", "-c:v", _nativa != null ? "copy" : _enc!.Codec
        });

        // Audio is input 1 when a piped video -i comes first (native, wgc). Otherwise it is input
        // 0.
        string mapaAudio = _nativa != null || _wgc != null ? "1:a" : "0:a";
        bool viaWebRtc = _webrtc != null;
        // Native maps input 0, gfx maps its graph label, and wgc maps input 0 or the split label.
        // The desktop path with neither simulcast nor WebRTC gets null, and ffmpeg then picks the
        // streams itself.
        string? mapaVideo = _nativa != null ? "0:v"
            : _gfxNestaSessao ? (simul ? "[vhd]" : "[v]")
            : _wgc != null ? (simul ? "[vhd]" : "0:v")
            : simul || viaWebRtc ? "[vhd]" : null;
        if (_nativa != null && simul)
            cmd.AddRange(new[] { "-filter_complex", Simulcast.FiltroNativa(_enc!.Id) });
        if (mapaVideo != null)
        {
            cmd.AddRange(new[] { "-map", mapaVideo });
            // With WebRTC the audio goes to its own RTP output, so it is mapped there instead.
            if (!viaWebRtc) cmd.AddRange(new[] { "-map", mapaAudio });
        }
        // Fixes the gfx output at 60 fps, since that source only delivers frames when the screen
        // changes.
        if (_gfxNestaSessao) cmd.AddRange(new[] { "-r", "60" });

        // Encoder options apply only when ffmpeg encodes. The native capture already delivers
        // encoded video.
        if (_nativa == null)
        {
            // The pipe input is BGRA, so every encoder except nvenc is given nv12.
            if (_wgc != null && _enc!.Id != "nvenc") cmd.AddRange(new[] { "-pix_fmt", "nv12" });
            string kbps = $"{KbpsEfetivo}k";
            cmd.AddRange(_enc!.Args);
            if (_enc.Id == "amf" && !_compat) cmd.AddRange(new[] { "-forced_idr", "1" });
            // Example: an effective 6000 gives -b:v 6000k -maxrate 6000k -bufsize 12000k with a
            // 60-frame GOP.
            cmd.AddRange(new[] { "-b:v", kbps, "-maxrate", kbps, "-bufsize", $"{KbpsEfetivo * 2}k", "-g", "60" });
            cmd.AddRange(_enc.Retencao(AtrasoVideoFrames));
        }

        // asetrate relabels the input as 48000 Hz. aresample with async=1 stretches or trims to
        // follow timestamps, and first_pts=0 starts the audio at zero.
        string filtroAudio = "asetrate=48000,aresample=async=1:first_pts=0";
        string[] ArgsAudio(string kbpsOpus) =>
            new[] { "-c:a", "libopus", "-b:a", kbpsOpus, "-ar", "48000", "-ac", "2", "-application", "audio", "-af", filtroAudio };

        // These are output options. ffmpeg applies them only to the next output, so they are
        // repeated before each output.
        string[] semAtraso = { "-muxdelay", "0", "-muxpreload", "0", "-flush_packets", "1" };
        // Native timestamps pass through untouched. Every other capture is forced to constant
        // frame rate.
        string[] cadencia = { "-fps_mode", _nativa != null ? "passthrough" : "cfr" };
        _webrtcNestaSessao = viaWebRtc;
        string chave = Salas.LerChave(op.Canal) ?? Ambiente.Senha();
        string? extra = Environment.GetEnvironmentVariable("DALNORO_EXTRA_SAIDA");
        // Split on single spaces with no quoting support, and appended to the first output only.
        string[] extras = string.IsNullOrWhiteSpace(extra) ? Array.Empty<string>() : extra.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        // WebRTC uses one RTP output per stream: HD video, Opus audio with in-band FEC tuned for
        // 5% loss, and an optional light video. Each output's options are listed before its RTP
        // arguments.
        if (viaWebRtc)
        {
            cmd.AddRange(cadencia);
            cmd.AddRange(semAtraso);
            cmd.AddRange(extras);
            cmd.AddRange(Transporte.ArgsRtp(_webrtc!.PortaVideoHd));
            cmd.AddRange(new[] { "-map", mapaAudio });
            cmd.AddRange(ArgsAudio("160k"));
            cmd.AddRange(new[] { "-fec:a", "1", "-packet_loss:a", "5" });
            cmd.AddRange(semAtraso);
            cmd.AddRange(Transporte.ArgsRtp(_webrtc.PortaAudio));
            if (simul)
            {
                cmd.AddRange(new[] { "-map", "[leve]" });
                cmd.AddRange(Simulcast.ArgsVideo(_enc!, _compat));
                cmd.AddRange(semAtraso);
                cmd.AddRange(Transporte.ArgsRtp(_webrtc.PortaVideoLeve));
            }
            // The WebRTC command ends here, without any SRT output.
            return cmd;
        }

        // SRT uses a single MPEG-TS output carrying video and 160k audio. The URL carries the
        // channel key in its streamid.
        cmd.AddRange(ArgsAudio("160k"));
        cmd.AddRange(cadencia);
        cmd.AddRange(semAtraso);
        cmd.AddRange(extras);
        cmd.AddRange(new[] { "-f", "mpegts", MontarSrt(op.Canal, chave) });
        // Simulcast adds a second MPEG-TS output on the light channel, with its own encoder
        // settings and 96k audio.
        if (simul)
        {
            cmd.AddRange(new[] { "-map", "[leve]", "-map", mapaAudio });
            cmd.AddRange(Simulcast.ArgsVideo(_enc!, _compat));
            cmd.AddRange(ArgsAudio("96k"));
            cmd.AddRange(semAtraso);
            cmd.AddRange(new[] { "-f", "mpegts", MontarSrt(Simulcast.Canal(op.Canal), chave) });
        }
        return cmd;
    }

    /// <summary>
    /// Order matters: checks, encoder detection, capture choice, logs, transport, ffmpeg start, and
    /// only then the threads and transport handlers. Any hard failure goes through Falhar or
    /// Encerrar, which ends the whole live rather than retrying.
    /// </summary>
    void Subir(bool primeira)
    {
        // A missing executable is fatal for the live, not counted as a drop.
        string ffmpeg = Ambiente.AcharFfmpeg();
        if (ffmpeg == null)
        {
            Falhar("sem-ffmpeg", "ERRO: ffmpeg nao encontrado. Reinstale o Stream.");
            return;
        }

        // Without a channel the SRT URL and the WHIP URL cannot be built.
        if (string.IsNullOrWhiteSpace(_op.Canal))
        {
            Falhar("sem-canal", "ERRO: sem nome de transmissor. Clique em 'trocar' e diga como voce quer aparecer na live.");
            return;
        }

        // Later sessions rotate and open the log file here. The first one was opened by Iniciar.
        if (!primeira) AbrirLog();
        _sessoesFfmpeg++;

        MotorAudio audio;
        // The audio engine is built per session. A failure here ends the live.
        try { audio = _op.MontarAudio(); }
        catch (Exception e) { Falhar("audio", "ERRO ao preparar o audio: " + e.Message); return; }
        Diz("audio: " + audio.Descricao);
        Diz($"tela: monitor {_op.Monitor+1} | bitrate: {_kbps}k" + (_op.Automatico ? " (automatico)" : ""));

        // Per-session reset. The stats grace period, the slowness reaction, the network flag and
        // the format watcher all start over with each ffmpeg.
        _statsVistos = 0; _statsLentos = 0; _reagiuLentidao = false; _erroDeRede = false; _formato = new(); _statsCravados = 0; _statsMuitoLentos = false;
        _ultimoFrame = -1; _tempoDoUltimoFrame = 0;

        // Detection runs when no encoder is known yet, or when the compatibility download finished
        // and the current encoder is not nvenc.
        if (_enc == null || (_tentarNvencDeNovo && _enc.Id != "nvenc"))
        {
            // sem encoder conhecido, ou o motor de compatibilidade acabou de chegar: detecta de novo
            _tentarNvencDeNovo = false;
            Diz("detectando encoder de video...");
            var esc = Encoders.Detectar(ffmpeg, Ambiente.AcharFfmpegCompat(), Diz);
            _enc = esc.Enc; _ffmpegDoEncoder = esc.Ffmpeg; _compat = esc.Compat;
            Diz("encoder: " + _enc.Nome + (_compat ? " (motor de compatibilidade — driver NVIDIA antigo)" : ""));
            // An NVIDIA driver without nvenc and without a compatibility ffmpeg starts a
            // background download. When it succeeds, the flag makes the next Subir detect again.
            if (_enc.Id != "nvenc" && Ambiente.TemDriverNvidia && Ambiente.AcharFfmpegCompat() == null)
                _ = MotorCompat.BaixarSePrecisar(Diz).ContinueWith(t =>
                {
                    if (t.Status == TaskStatus.RanToCompletion && t.Result) _tentarNvencDeNovo = true;
                });
        }
        // Both new-capture forms are cleared before deciding again. MatarProcessos already
        // disposed the previous session's objects.
        _wgc = null;
        _gfxNestaSessao = false;

        // o HDR do monitor pode ter mudado desde a ultima sessao
        var hdrAtual = Sistema.HdrDoMonitor(_op.HMon);
        // A null reading means unknown and leaves the panel's HDR choice as it is.
        if (hdrAtual != null && hdrAtual.Value != _op.Hdr)
        {
            Diz(hdrAtual.Value ? "o HDR foi LIGADO nesse monitor — trocando pro modo HDR"
                               : "o HDR foi DESLIGADO nesse monitor — voltando pra captura normal");
            _op.Hdr = hdrAtual.Value;
        }
        // HDR excludes the native, gfx and pipe captures, so querHdr keeps the session on the
        // desktop filter.
        bool querHdr = _op.Hdr && !_compat && !_hdrFalhou;
        // Cleared before the decision, so a failed attempt below leaves no native capture in this
        // session.
        _nativa = null;
        // The native capture needs the new capture wanted, no earlier native failure, no HDR, a
        // real monitor handle, no environment override, and not Windows 10 unless DXGI refusals
        // unlocked it.
        if (QuerNova && !_nativaFalhou && !querHdr && _op.HMon != IntPtr.Zero && !NativaDesligada && !Win10SemNativa)
        {
            // Not available: the native capture is marked failed for the rest of this live.
            if (!CapturaNativa.Disponivel())
            {
                _nativaFalhou = true;
                Diz("captura nativa indisponivel neste Windows — usando a captura antiga");
            }
            else if (SondaEncoder.NenhumaFunciona(SondaEncoder.Ultimo))
            {
                // a sonda já abriu cada encoder de hardware e todos falharam
                _nativaFalhou = true;
                // The probe summary is truncated to 200 characters in the diagnostic.
                string teste = SondaEncoder.Resumo(SondaEncoder.Ultimo);
                Diz($"captura nativa pulada: nenhum encoder de hardware abre nesta maquina ({teste}) — usando a captura antiga");
                Diagnostico.Enviar(_op?.Canal, "falha", new() { ["motivo"] = "nativa-sonda", ["detalhe"] = teste.Length > 200 ? teste[..200] : teste, ["encoder"] = _enc?.Id }, forcar: true);
            }
            else
            {
                var nat = new CapturaNativa();
                // _nativa is assigned only after Iniciar returns. On an exception the half-open
                // capture is disposed and the live goes on with the old capture.
                try { nat.Iniciar(_op.HMon, KbpsEfetivo, Diz, _op.AlturaAlvo, _op.Fps); _nativa = nat; }
                catch (Exception e)
                {
                    _nativaFalhou = true;
                    try { nat.Dispose(); } catch { }
                    Diz($"captura nativa nao abriu ({e.Message}) — usando a captura antiga");
                    Diagnostico.Enviar(_op?.Canal, "falha", new() { ["motivo"] = "nativa-nao-abriu", ["detalhe"] = e.Message.Length > 200 ? e.Message[..200] : e.Message, ["encoder"] = _enc?.Id }, forcar: true);
                }
                if (_nativa != null)
                {
                    // Each handler keeps its own instance, so events from a capture that has since
                    // been replaced are ignored.
                    var minha = _nativa;
                    minha.NaoServe += motivo =>
                    {
                        Process? pn;
                        // Compared under the lock, so a late event cannot kill the next session's
                        // ffmpeg.
                        lock (_trava) { if (_nativa != minha) return; pn = _ffmpeg; }   // a live já virou outra captura
                        // Marking the failure before the planned kill makes the immediate restart
                        // skip the native capture.
                        _nativaFalhou = true;
                        Diz($"a captura nativa nao serve nesta maquina ({motivo}) — voltando pra captura antiga");
                        Diagnostico.Enviar(_op?.Canal, "falha", new() { ["motivo"] = "nativa-" + motivo, ["detalhe"] = "encoder " + minha.NomeEncoder, ["encoder"] = _enc?.Id }, forcar: true);
                        _quedaPlanejada = true;
                        try { if (pn != null && !pn.HasExited) pn.Kill(entireProcessTree: true); } catch { }
                    };
                    // captura invalidada: derruba o ffmpeg e deixa o vigia reabrir do zero
                    minha.Invalidada += () =>
                    {
                        // Invalidation does not mark the native capture as failed, so the restart
                        // opens it again.
                        Process? pn;
                        lock (_trava)
                        {
                            if (_nativa != minha) return;
                            pn = _ffmpeg;
                        }
                        // A planned kill: Vigiar restarts right away and counts no drop.
                        _quedaPlanejada = true;
                        try { if (pn != null && !pn.HasExited) pn.Kill(entireProcessTree: true); } catch { }
                    };
                }
            }
        }
        // The gfx capture needs the new capture wanted, no prior failure, no HDR, a monitor
        // handle, no compat engine and no pipe mode. It is then used when forced, or when hybrid
        // mode asked for it and is not paused.
        if (_nativa == null && QuerNova && !_wgcFalhou && !querHdr
            && _op.HMon != IntPtr.Zero && !_compat && !CapturaPorPipe
            && (CapturaPorGfx
                || (_gfxAgora && DateTime.UtcNow >= _gfxPausadoAte)))
            _gfxNestaSessao = true;
        // Pipe mode is chosen only through DALNORO_CAPTURA=pipe, and only when no native capture
        // opened.
        if (_nativa == null && QuerNova && !_wgcFalhou && !querHdr
            && _op.HMon != IntPtr.Zero && CapturaPorPipe)
        {
            // Not available: the new capture is marked failed for the rest of the live, which also
            // blocks gfx.
            if (!CapturaTela.Disponivel())
            {
                _wgcFalhou = true;
                Diz("captura nova indisponivel neste Windows (precisa do 10 versao 1903 ou mais) — usando a captura antiga");
            }
            else
            {
                var wgc = new CapturaTela();
                // _wgc is assigned only after Iniciar returns. On an exception the capture is
                // disposed and the desktop filter is used.
                try { wgc.Iniciar(_op.HMon, Diz); _wgc = wgc; }
                catch (Exception e)
                {
                    _wgcFalhou = true;
                    try { wgc.Dispose(); } catch { }
                    Diz($"captura nova falhou ({e.Message}) — usando a captura antiga");
                }
                if (_wgc != null)
                {
                    // Same instance-guard pattern as the native handlers.
                    var minha = _wgc;
                    // Invalidação da nova: derruba o ffmpeg igual à nativa faz
                    minha.Invalidada += () =>
                    {
                        Process? p;
                        lock (_trava)
                        {
                            if (_wgc != minha) return;   // a live já voltou pra outra captura
                            p = _ffmpeg;
                        }
                        _quedaPlanejada = true;
                        try { if (p != null && !p.HasExited) p.Kill(entireProcessTree: true); } catch { }
                    };
                    // A black screen disables the new capture for the whole live before the
                    // planned kill, so the restart uses the desktop filter.
                    minha.TelaPreta += () =>
                    {
                        Process? p;
                        lock (_trava)
                        {
                            if (_wgc != minha) return;   // a live já voltou pra outra captura
                            p = _ffmpeg;
                        }
                        _wgcFalhou = true;           // nesta live a nova não presta: ddagrab de novo
                        Diz("a captura nova entregou so tela preta — trocando pra captura antiga");
                        Diagnostico.Enviar(_op?.Canal, "falha", new() { ["motivo"] = "tela-preta-wgc", ["detalhe"] = "10 s de quadros pretos com o compositor entregando; trocou pro ddagrab", ["encoder"] = _enc?.Id }, forcar: true);
                        _quedaPlanejada = true;
                        try { if (p != null && !p.HasExited) p.Kill(entireProcessTree: true); } catch { }
                    };
                }
            }
        }
        // The first part names the capture in use. The second part is only added when none of the
        // newer captures runs, and gives the first reason that blocked them.
        Diz("video: " + (
            _nativa != null
                ? $"captura nativa ({_nativa.NomeEncoder}, {_nativa.Largura}x{_nativa.Altura}, quadro sempre na placa, aguenta alt-tab)"
              : _gfxNestaSessao
                ? "captura nova (Windows Graphics Capture na placa, aguenta alt-tab)" + (_usarHwdownload || !EncoderRecebeGpu ? " + hwdownload pro encoder" : "")
              : _wgc != null
                ? $"captura nova por pipe (Windows Graphics Capture, {_wgc.Largura}x{_wgc.Altura}, aguenta alt-tab)"
              : querHdr ? "modo HDR (captura FP16 + tone mapping na GPU)"
              : _usarHwdownload || !EncoderRecebeGpu ? "hwdownload (fallback, mais CPU)"
              : "BGRA direto na GPU")
            + (_nativa != null || _gfxNestaSessao || _wgc != null ? ""
              : !QuerNova ? " — captura ANTIGA escolhida no painel: cai no alt-tab em tela cheia exclusiva; a Nova aguenta"
              : _nativaFalhou ? " — a captura nativa nao serviu nesta live"
              : querHdr ? " — HDR ligado no monitor (a nativa nao faz HDR)"
              : _op.HMon == IntPtr.Zero ? " — monitor sem HMONITOR"
              : NativaDesligada ? " — DALNORO_CAPTURA desliga a nativa"
              : Win10SemNativa ? " — Windows 10: igual ao Discord, captura WGC so no Windows 11"
              : ""));

        // Recorded after the capture is chosen, so the end summary shows this session's capture
        // even after MatarProcessos clears the fields.
        _capturaDaSessao = NomeCaptura;     // o resumo do fim grava a captura da SESSÃO
        // The same reason string decides the transport, the log line and the "transporte" field of
        // the first diagnostic.
        string semWebRtc = MotivoSemWebRtc();
        Diz("transporte: " + (semWebRtc.Length == 0
            ? "WebRTC pelo app (igual ao Discord: pacer, NACK, perda reportada pelo servidor; sem colchao fixo)"
            : $"SRT (latencia fixa de {SrtLatenciaUs / 1000} ms) — " + semWebRtc));
        Diz("simulcast: " + (QuerSimulcast
            ? $"LEVE 540p30 a 900k junto, em live/{Simulcast.Canal(_op.Canal)} (o servidor nao transcodifica)"
            : "so HD — " + MotivoSemSimulcast()));

        // Only the first session sends the "inicio" diagnostic. Reconnections do not.
        if (primeira)
        {
            var info = new Dictionary<string, object?>
            {
                ["monitor"] = _op.Monitor,
                ["adaptador"] = _op.Adaptador,
                ["bitrateK"] = _kbps,
                ["automatico"] = _op.Automatico,
                ["hdr"] = _op.Hdr,
                ["encoder"] = _enc?.Id,
                ["encoderNome"] = _nativa?.NomeEncoder ?? _enc?.Nome,
                ["transporte"] = semWebRtc.Length == 0 ? "webrtc" : "srt",
                ["simulcast"] = _simulcastNestaSessao,
                ["tetoViewers"] = _tetoViewers,
                ["compat"] = _compat,
                ["hwdownload"] = _wgc == null && (_usarHwdownload || !EncoderRecebeGpu),
                ["captura"] = NomeCaptura,
                ["capturaOpcao"] = _op.CapturaNova ? "nova" : "antiga",
                ["audio"] = audio.Descricao
            };
            Diagnostico.Enviar(_op.Canal, "inicio", info, forcar: true);
        }

        // WebRTC opens local ports first. If that fails, this session uses SRT without setting
        // _webrtcFalhou, so the next session tries WebRTC again.
        TransporteWebRtc? web = null;
        if (semWebRtc.Length == 0)
        {
            try { web = new TransporteWebRtc(Diz); }
            catch (Exception e)
            {
                Diz($"webrtc: nao abriu as portas locais ({e.Message}) — SRT nesta sessao");
            }
        }
        // Must be published before MontarComando, which reads _webrtc to choose RTP outputs and
        // ports.
        lock (_trava) _webrtc = web;
        // Runs the ffmpeg that owns the detected encoder (main or compat), falling back to the one
        // found above.
        var psi = new ProcessStartInfo(_ffmpegDoEncoder ?? ffmpeg)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardError = true,
            StandardErrorEncoding = System.Text.Encoding.UTF8
        };
        // ArgumentList passes each entry as one argument, so filter graphs and URLs need no
        // quoting.
        foreach (var arg in MontarComando(_op)) psi.ArgumentList.Add(arg);
        // The key and light channel are needed only for WHIP publishing. The light channel is set
        // only when this session has simulcast.
        string? chave = null, canalLeve = null;
        if (web != null)
        {
            chave = Salas.LerChave(_op.Canal) ?? Ambiente.Senha();
            canalLeve = _simulcastNestaSessao ? Simulcast.Canal(_op.Canal) : null;
        }

        Process? proc;
        // A start failure ends the live instead of retrying.
        try { proc = Process.Start(psi); }
        catch (Exception e) { Diz("ERRO ao iniciar o ffmpeg: " + e.Message); Encerrar(); return; }
        if (proc == null) { Diz("ERRO: o ffmpeg nao subiu."); Encerrar(); return; }
        // job do Windows: o ffmpeg morre junto quando o Stream morrer
        Guarda.Adotar(proc);
        // Best effort. Its retries run in the background and never block the session start.
        PrioridadeGpuNoFfmpeg(proc);

        // The new process, token, generation and NoAr are swapped in together, so handlers and
        // Vigiar never see a mix of two sessions.
        int geracao;
        lock (_trava)
        {
            _ffmpeg = proc;
            _cts = new CancellationTokenSource();
            geracao = ++_geracao;
            NoAr = true;
        }
        // Raised for every session, reconnections included.
        Mudou?.Invoke(true);
        var ct = _cts.Token;

        // Wraps stdin. LerStderr later calls AlinharAgora when ffmpeg prints its output header,
        // and trims the audio that came before.
        var saida = new SaidaAlinhada(proc.StandardInput.BaseStream);

        // bomba de áudio em thread separada
        _threadAudio = new Thread(() =>
        {
            // Exceptions after cancellation are expected when the session ends, and are not
            // logged.
            try { audio.Bombear(saida, ct, Diz); }
            catch (Exception e) { if (!ct.IsCancellationRequested) Diz("audio parou: " + e.Message); }
        })
        { IsBackground = true, Name = "bomba-audio" };
        _threadAudio.Start();

        // The stderr reader drives stats, network detection, GPU fallbacks and the Log relay for
        // this process.
        var tLog = new Thread(() => LerStderr(proc, saida)) { IsBackground = true, Name = "ffmpeg-stderr" };
        tLog.Start();
        // The watcher holds this session's generation so it can ignore the exit if the live has
        // moved on.
        var tVigia = new Thread(() => Vigiar(proc, geracao)) { IsBackground = true, Name = "vigia" };
        tVigia.Start();

        // Locals are captured so the pump keeps feeding its own capture even after the fields are
        // cleared.
        var nat2 = _nativa;
        if (nat2 != null)
            new Thread(() =>
            {
                try { nat2.Bombear(ct); }
                catch (Exception e) { if (!ct.IsCancellationRequested) Diz("captura nativa parou: " + e.Message); }
            })
            { IsBackground = true, Name = "bomba-nativa", Priority = ThreadPriority.AboveNormal }.Start();

        // The pipe capture's pump runs above normal priority, like the native one.
        var wgc2 = _wgc;
        if (wgc2 != null)
            new Thread(() =>
            {
                try { wgc2.Bombear(ct); }
                catch (Exception e) { if (!ct.IsCancellationRequested) Diz("captura nova parou: " + e.Message); }
            })
            { IsBackground = true, Name = "bomba-video", Priority = ThreadPriority.AboveNormal }.Start();

        // Handlers are attached after ffmpeg starts, and Publicar comes last, so every callback
        // finds the session already in place.
        if (web != null)
        {
            // The transport's own failure is not planned: it marks a network error, so Vigiar
            // counts a network drop and may step down.
            web.Caiu += motivo =>
            {
                Process? p2;
                lock (_trava) { if (_webrtc != web) return; p2 = _ffmpeg; }
                // Set before the kill so Vigiar reads it when the process exits.
                _erroDeRede = true;
                Diz($"webrtc: {motivo} — derrubando o ffmpeg pra reconectar");
                try { if (p2 != null && !p2.HasExited) p2.Kill(entireProcessTree: true); } catch { }
            };
            // Loss reports feed the five-report streak in MonitorarPerda.
            web.Perda += MonitorarPerda;
            // A full send queue steps down right away, with no streak, as long as no reaction is
            // already settling.
            web.Congestionou += () =>
            {
                if (_op == null || !_op.Automatico || _reagiuLentidao) return;
                int baixo = ProximoDegrauAbaixo();
                if (baixo <= 0)
                {
                    Diz($"⚠ a fila de envio encheu e ja estou no minimo ({_kbps}k) — e a internet.");
                    return;
                }
                Aprender(_kbps);        // este volume não sustentou
                _kbps = baixo;
                Diz($"a fila de envio encheu (a rede nao leva {KbpsEfetivo}k) — descendo para {_kbps}k…");
                AplicarNovoBitrate();
            };
            // The main channel and the optional light channel each get a WHIP URL and a token
            // built from the same key. Simulcast.Kbps is passed for the light branch.
            web.Publicar(Transporte.UrlWhip(_op.Canal), Transporte.TokenWhip(_op.Canal, chave!),
                KbpsEfetivo, canalLeve != null ? Transporte.UrlWhip(canalLeve) : null,
                canalLeve != null ? Transporte.TokenWhip(canalLeve, chave!) : null,
                Simulcast.Kbps);
        }
    }

    /// <summary>Espera o ffmpeg desta sessão cair e decide como reconectar.</summary>
    void Vigiar(Process meu, int geracao)
    {
        // The session lifetime is measured from when the watcher starts, right after ffmpeg
        // launches.
        var inicio = DateTime.UtcNow;
        // If waiting fails, no reconnect is attempted from this watcher.
        try { meu.WaitForExit(); } catch { return; }
        // A stale generation or a stopped live means Encerrar or a newer session owns the state
        // now.
        lock (_trava)
            if (geracao != _geracao || !NoAr) return;

        double segundos = (DateTime.UtcNow - inicio).TotalSeconds;
        int codigo;
        try { codigo = meu.ExitCode; } catch { codigo = -1; }
        // The dup/drop counts of the finished process are folded into the live totals before the
        // next session starts from zero.
        _dupTotal += _dupSessao;
        _dropTotal += _dropSessao;
        _dupSessao = _dropSessao = 0;

        // Planned drop: no drop counted, _tentativas reset, a short pause, the generation checked
        // again, then old resources cleared and a new session started.
        if (_quedaPlanejada)
        {
            _quedaPlanejada = false;
            _tentativas = 0;
            Diz($"reiniciando em {_kbps}k…");
            // The pause gives the killed process tree time to release its pipes and ports.
            Thread.Sleep(400);
            lock (_trava)
                if (geracao != _geracao || !NoAr) return;
            // MatarProcessos must run before Subir, so the old capture, transport and token are
            // disposed and the fields are free.
            MatarProcessos();
            try { Subir(false); }
            catch (Exception e) { Falhar("reconexao", "ERRO ao reconectar: " + e.Message); }
            return;
        }

        bool invalidada = false;
        // A zero exit code that was not planned reaches neither the drop count nor the
        // invalidation checks.
        if (codigo != 0)
        {
            Diz($"ffmpeg encerrou com codigo {codigo}");
            uint u = unchecked((uint)codigo);
            // These two exit codes are treated as the screen capture being invalidated.
            if (u == 0xDFABA7BBu || u == 0xC00D0005u)
            {
                invalidada = true;
                Diz("  (a captura da tela foi invalidada pelo Windows — normal ao entrar/sair de jogo em tela cheia. Reabrindo…)");
            }
            // Capture invalidation is counted first. Otherwise _erroDeRede decides between a
            // network drop and any other drop.
            ContarQueda(invalidada);
            // Hybrid mode moves to the gfx capture after an invalidation of the desktop capture,
            // when the new capture is allowed and not paused.
            if (invalidada && CapturaHibrida && !_gfxNestaSessao && _wgc == null && QuerNova && !_wgcFalhou && !_compat
                && (!_op.Hdr || _hdrFalhou) && _op.HMon != IntPtr.Zero && DateTime.UtcNow >= _gfxPausadoAte)
            {
                _gfxAgora = true;
                _trocasParaGfx++;
                Diz("jogo em tela cheia exclusiva — trocando pra captura nova (aguenta alt-tab)");
            }
        }

        // After a network error the server is asked for its minimum version. This is a blocking
        // call on the watcher thread.
        if (_erroDeRede)
        {
            string? exige = Atualizacao.ServidorExige().GetAwaiter().GetResult();
            if (exige != null)
            {
                // The generation is checked again because the blocking call may have outlasted a
                // Parar.
                lock (_trava)
                    if (geracao != _geracao || !NoAr) return;
                VersaoExigida?.Invoke(exige);
                Falhar("versao-minima", $"o servidor so aceita o app {exige} ou mais novo (este e o {Atualizacao.AtualTexto}) — " +
                    "a live foi encerrada; atualize pela faixa \"Tem versao nova\" e transmita de novo");
                return;
            }
        }

        // The session stayed up long enough, so the quick-failure streak is cleared.
        if (segundos >= SegParaFirmar)
        {
            _tentativas = 0;
            Diz($"a live caiu apos {segundos:0}s no ar ("
                + (invalidada ? "captura invalidada pelo Windows" : _erroDeRede ? "cara de internet ou de servidor" : "ffmpeg encerrou")
                + ") — reconectando…");
            // A long clean session counts toward climbing. Only _kbps changes, and the next Subir
            // uses it.
            if (segundos >= SegParaSessaoLimpa && !_reagiuLentidao && !_erroDeRede) TentarSubir();
            // A network drop in automatic mode steps down before reconnecting. Example: 6000
            // becomes 4000, and 6000 becomes the learned ceiling.
            if (_op.Automatico && _erroDeRede)
            {
                int baixo = ProximoDegrauAbaixo();
                if (baixo > 0)
                {
                    Aprender(_kbps);
                    _kbps = baixo;
                    Diz($"a queda parece ter sido da internet — voltando em {_kbps}k");
                }
            }
        }
        else
        {
            // Each quick failure increments the streak that drives the fallbacks below and
            // MaxFalhasRapidas.
            _tentativas++;
            // The old capture refused twice at startup: the rest of the live moves to the new
            // capture, and the streak restarts.
            if (invalidada && !QuerNova && _tentativas >= 2)
            {
                _antigaRecusada = true;
                _tentativas = 0;
                Diz("o Windows recusou a captura antiga 2 vezes (jogo em tela cheia exclusiva) — usando a captura Nova nesta live pra nao travar o jogo");
                Diagnostico.Enviar(_op?.Canal, "falha", new() { ["motivo"] = "antiga-recusada", ["detalhe"] = "2 recusas DXGI seguidas na partida; resto da live na Nova" }, forcar: true);
            }
            // On Windows 10 two refusals unlock the native capture for the rest of the live.
            if (invalidada && QuerNova && _nativa == null && Win10SemNativa && !_nativaFalhou && !_compat
                && (!_op.Hdr || _hdrFalhou) && _tentativas >= 2)
            {
                _dxgiRecusouWin10 = true;
                _tentativas = 0;
                Diz("o Windows recusou a captura 2 vezes (jogo em tela cheia exclusiva) — usando a captura nativa nesta live pra nao travar o jogo");
                Diagnostico.Enviar(_op?.Canal, "falha", new() { ["motivo"] = "dxgi-recusado-win10", ["detalhe"] = "2 recusas DXGI seguidas na partida no Windows 10; resto da live na nativa" }, forcar: true);
            }
            // Does not reset _tentativas, so a simulcast or WebRTC fallback can still trigger on
            // the same drop.
            if (_nativa != null && _tentativas >= 2 && !_nativaFalhou)
            {
                _nativaFalhou = true;
                Diz("a captura nativa caiu 2 vezes logo na partida — usando a captura antiga");
                Diagnostico.Enviar(_op?.Canal, "falha", new() { ["motivo"] = "nativa-caiu-na-partida", ["detalhe"] = $"{_tentativas} quedas em menos de {SegParaFirmar}s", ["encoder"] = _nativa.NomeEncoder }, forcar: true);
            }
            // The else-if means a single quick failure drops either simulcast or WebRTC, never
            // both. Simulcast goes first, and each resets the streak.
            if (_simulcastNestaSessao && _tentativas >= 2 && !_simulcastFalhou)
            {
                _simulcastFalhou = true;
                _tentativas = 0;
                Diz("o ffmpeg com o ramo LEVE (simulcast) nao firmou 2 vezes na partida — resto da live so em HD");
                Diagnostico.Enviar(_op?.Canal, "falha", new() { ["motivo"] = "simulcast-nao-firmou", ["detalhe"] = $"2 quedas em menos de {SegParaFirmar}s com o ramo leve; resto da live so HD", ["encoder"] = _enc?.Id }, forcar: true);
            }
            else if (_webrtcNestaSessao && _tentativas >= 2 && !_webrtcFalhou)
            {
                _webrtcFalhou = true;
                _tentativas = 0;
                Diz("a subida por WebRTC nao firmou 2 vezes na partida — voltando pro SRT nesta live");
                Diagnostico.Enviar(_op?.Canal, "falha", new() { ["motivo"] = "webrtc-nao-firmou", ["detalhe"] = $"2 quedas em menos de {SegParaFirmar}s por WebRTC; resto da live em SRT", ["encoder"] = _enc?.Id }, forcar: true);
            }
            // Twelve quick failures in a row end the live and send the log plus a "desistiu"
            // summary.
            if (_tentativas >= MaxFalhasRapidas)
            {
                Diz($"ERRO: {_tentativas} quedas em menos de {SegParaFirmar}s cada. " +
                    "Veja o log acima (servidor? monitor? jogo em tela cheia exclusiva?).");
                Diz("enviando o log pro Welbetra…");
                EnvioLog.EnviarAsync(_op?.Canal, "desistiu", Atualizacao.AtualTexto, true);
                Diagnostico.Enviar(_op?.Canal, "fim", ResumoFim("desistiu"), forcar: true);
                Encerrar();
                return;
            }
            Diz($"caiu em {segundos:0.0}s — reconectando… ({_tentativas}/{MaxFalhasRapidas})");
        }

        // Example: after an invalidation on a long session the wait is 900 ms. Otherwise it is
        // 1500 + 500 × _tentativas, so 3 gives 3000 ms, and 7 or more reach the 5000 ms cap.
        Thread.Sleep(invalidada && segundos >= SegParaFirmar ? 900 : Math.Min(1500 + _tentativas * 500, 5000));
        // Checked again after the sleep, because Parar may have run in the meantime.
        lock (_trava)
            if (geracao != _geracao || !NoAr) return;
        MatarProcessos();
        try { Subir(false); }
        catch (Exception e) { Falhar("reconexao", "ERRO ao reconectar: " + e.Message); }
    }

    void Falhar(string motivo, string mensagem)
    {
        Diz(mensagem);
        // The failure diagnostic carries the session count and the seconds since the live began.
        Diagnostico.Enviar(_op?.Canal, "falha", new()
        {
            ["motivo"] = motivo,
            ["detalhe"] = mensagem,
            ["encoder"] = _enc?.Id,
            ["sessoes"] = _sessoesFfmpeg,
            ["segundos"] = (int)(DateTime.UtcNow - _liveDesde).TotalSeconds
        }, forcar: true);
        // Every Falhar ends the whole live.
        Encerrar();
    }

    void ColherStats(string txt)
    {
        // Every stats line is stored, even the grace-period ones, so the summary shows the latest.
        _ultimoStatsTxt = txt;
        // Example: "dup=3 drop=1" overwrites the session counters with 3 and 1, since ffmpeg
        // reports running totals.
        var m = Regex.Match(txt, @"dup=\s*(\d+)");
        if (m.Success && long.TryParse(m.Groups[1].Value, out long dup)) _dupSessao = dup;
        m = Regex.Match(txt, @"drop=\s*(\d+)");
        if (m.Success && long.TryParse(m.Groups[1].Value, out long drop)) _dropSessao = drop;
        // _statsVistos is incremented afterwards in MonitorarVelocidade, so speed sampling starts
        // on the 21st stats line of each session.
        if (_statsVistos < 20) return;   // a partida não conta na velocidade
        m = Regex.Match(txt, @"speed=\s*([\d.]+)x");
        // Invariant culture makes "1.02" parse on comma-decimal systems. A speed of zero is not
        // sampled.
        if (m.Success && double.TryParse(m.Groups[1].Value, CultureInfo.InvariantCulture, out double speed) && speed > 0)
        {
            if (speed < _speedMin) _speedMin = speed;
            _speedSoma += speed;
            _speedN++;
        }
    }

    /// <summary>
    /// Reflects the current fields. After MatarProcessos clears them it would read "ddagrab", which
    /// is why ResumoFim prefers _capturaDaSessao.
    /// </summary>
    string NomeCaptura =>
        _nativa != null ? "nativa"
        : _gfxNestaSessao ? "gfx"
        : _wgc != null ? "wgc"
        : _wgcFalhou ? "ddagrab-fallback"
        : "ddagrab";

    /// <summary>
    /// The native counters fall back to the copies MatarProcessos made, so they survive the end of
    /// a session. The pipe counters are null when no pipe capture is open.
    /// </summary>
    public Dictionary<string, object?> ResumoFim(string motivo)
    {
        // Totals of finished sessions plus the values of the session still running.
        long dup = _dupTotal + _dupSessao;
        long drop = _dropTotal + _dropSessao;
        return new Dictionary<string, object?>
        {
            ["motivo"] = motivo,
            ["segundos"] = (int)(DateTime.UtcNow - _liveDesde).TotalSeconds,
            ["quedas"] = new Dictionary<string, int> { ["captura"] = _quedasCaptura, ["rede"] = _quedasRede, ["outras"] = _quedasOutras },
            ["sessoes"] = _sessoesFfmpeg,
            ["bitrateK"] = _kbps,
            ["encoder"] = _enc?.Id,
            ["compat"] = _compat,
            ["hwdownload"] = _wgc == null && (_usarHwdownload || !EncoderRecebeGpu),
            ["captura"] = _capturaDaSessao ?? NomeCaptura,
            ["nativaRecebidos"] = _nativa?.QuadrosRecebidos ?? _natRecebidos,
            ["nativaEnviados"] = _nativa?.QuadrosEnviados ?? _natEnviados,
            ["nativaEsperas"] = _nativa?.Esperas ?? _natEsperas,
            ["nativaPulados"] = _nativa?.Pulados ?? _natPulados,
            ["nativaIdrs"] = _nativa?.Idrs ?? _natIdrs,
            ["wgcRecebidos"] = _wgc?.QuadrosRecebidos,
            ["wgcEscritos"] = _wgc?.QuadrosEscritos,
            ["wgcDuplicados"] = _wgc?.Duplicados,
            ["speedMin"] = _speedN > 0 ? Math.Round(_speedMin, 3) : null,
            ["speedMedia"] = _speedN > 0 ? Math.Round(_speedSoma / _speedN, 3) : null,
            ["statsAmostras"] = _speedN,
            ["dup"] = dup,
            ["drop"] = drop,
            ["ultimoStats"] = _ultimoStatsTxt.Length > 200 ? _ultimoStatsTxt[..200] : _ultimoStatsTxt,
            ["slipsPulados"] = Captura.SlipsPulados,
            ["slipsEsticados"] = Captura.SlipsEsticados,
            ["trocasParaGfx"] = _trocasParaGfx,
            ["trocasParaDdagrab"] = _trocasParaDdagrab,
            ["capturaOpcao"] = _op == null ? null : _op.CapturaNova ? "nova" : "antiga",
            ["windows"] = _liveDesde == default ? null : EventosPlaca.Desde(_liveDesde, 20)
        };
    }

    void ContarQueda(bool captura)
    {
        // A capture drop takes precedence, so an invalidation with a network error is counted as
        // capture.
        if (captura) _quedasCaptura++;
        else if (_erroDeRede) _quedasRede++;
        else _quedasOutras++;
        QuedaContada?.Invoke(_quedasCaptura, _quedasRede, _quedasOutras);
        // Equality means only the third drop triggers. The flag stops a repeat within the same
        // live.
        if (Quedas == 3 && !_logEnviadoNestaLive)
        {
            _logEnviadoNestaLive = true;
            Diz("3 quedas nesta live — enviando o log pro Welbetra…");
            EnvioLog.EnviarAsync(_op?.Canal, "quedas-3", Atualizacao.AtualTexto, false);
        }
    }

    /// <summary>A captura nova só manda quadro quando a tela muda: imagem parada volta pra captura antiga.</summary>
    void VigiarImagemParada(string txt)
    {
        // Lines without a parsable frame and time are skipped.
        if (!StatsFfmpeg.Ler(txt, out long frame, out double tempo)) return;
        // A changed frame count moves the baseline. The still-image check runs only while the
        // count stays the same.
        if (frame != _ultimoFrame)
        {
            _ultimoFrame = frame;
            _tempoDoUltimoFrame = tempo;
            return;
        }
        // StatsFfmpeg decides from the frame and the times whether the image has been still long
        // enough.
        if (!StatsFfmpeg.ImagemParada(frame, tempo, _tempoDoUltimoFrame)) return;
        // long.MaxValue makes the next stats line reset the baseline instead of triggering again.
        _ultimoFrame = long.MaxValue;
        var agora = DateTime.UtcNow;
        // Only switches from the last 60 s are kept. Three or more in that window pause gfx for
        // five minutes.
        while (_voltasPorParada.Count > 0 && (agora - _voltasPorParada.Peek()).TotalSeconds > 60)
            _voltasPorParada.Dequeue();
        _voltasPorParada.Enqueue(agora);
        // Clearing _gfxAgora makes the planned restart choose the desktop capture.
        _gfxAgora = false;
        _trocasParaDdagrab++;
        if (_voltasPorParada.Count >= 3)
        {
            _gfxPausadoAte = agora.AddMinutes(5);
            Diz("a captura alternou demais — ficando na captura antiga por 5 min");
        }
        Diz("imagem parada na captura nova — voltando pra captura antiga (a nova so manda quadro quando a tela muda)");
        Process? p;
        lock (_trava) p = _ffmpeg;
        // Set before the kill so Vigiar restarts without counting a drop.
        _quedaPlanejada = true;
        try { if (p != null && !p.HasExited) p.Kill(entireProcessTree: true); } catch { }
    }

    void CapturaNovaNaoServe(string motivo, string detalhe, string aviso)
    {
        // Marked before the kill, so the planned restart picks neither gfx nor the pipe capture
        // for the rest of the live.
        _wgcFalhou = true;
        Diz(aviso);
        Diagnostico.Enviar(_op?.Canal, "falha", new() { ["motivo"] = motivo, ["detalhe"] = detalhe, ["encoder"] = _enc?.Id }, forcar: true);
        Process? p;
        lock (_trava) p = _ffmpeg;
        _quedaPlanejada = true;
        try { if (p != null && !p.HasExited) p.Kill(entireProcessTree: true); } catch { }
    }

    void LerStderr(Process proc, SaidaAlinhada saida)
    {
        try
        {
            string? linha;
            // Reads until stderr closes at process exit. Each line is trimmed before every check.
            while ((linha = proc.StandardError.ReadLine()) != null)
            {
                string txt = linha.Trim();
                // The format watcher returns true when this line shows the encoder refusing the
                // GPU frame.
                bool recusouGpu = _formato.Linha(txt);
                // Only marks the failure and logs it. It does not kill ffmpeg, and later sessions
                // skip the new capture.
                if (_gfxNestaSessao && _formato.CapturaNovaFalhou && !_wgcFalhou)
                {
                    _wgcFalhou = true;
                    Diz($"captura nova nao abriu nesta maquina ({txt}) — usando a captura antiga");
                    Diagnostico.Enviar(_op?.Canal, "falha", new() { ["motivo"] = "gfxcapture-falhou", ["detalhe"] = txt.Length > 200 ? txt[..200] : txt, ["encoder"] = _enc?.Id }, forcar: true);
                }
                // ffmpeg's output header is the point where audio gets aligned to video. Stdin
                // audio written before it is trimmed.
                if (txt.StartsWith("Output #0", StringComparison.Ordinal))
                {
                    saida.AlinharAgora();
                    if (saida.CorteMs > 0) Diz($"audio alinhado ao video (cortados {saida.CorteMs} ms de partida)");
                }
                // Each stats line is collected, checked for speed, checked for a still image,
                // raised on Stats and sometimes written to the file.
                if (txt.StartsWith("frame=", StringComparison.Ordinal))
                {
                    ColherStats(txt);
                    MonitorarVelocidade(txt);
                    // The still-image switch runs only in hybrid mode, not when gfx was forced.
                    if (_gfxNestaSessao && !CapturaPorGfx) VigiarImagemParada(txt);
                    Stats?.Invoke(txt);
                    var agora = DateTime.UtcNow;
                    // At most one stats line and one WebRTC summary every 30 s reach the log file.
                    if ((agora - _ultimoStatsNoLog).TotalSeconds >= 30)
                    {
                        _ultimoStatsNoLog = agora;
                        GravarLog("stats: " + txt);
                        TransporteWebRtc? w;
                        lock (_trava) w = _webrtc;
                        if (w != null) GravarLog("webrtc: " + w.Resumo());
                    }
                }
                // Any of these stderr texts marks the session as a network drop for Vigiar and
                // ContarQueda.
                if (txt.Contains("Error muxing a packet") || txt.Contains("I/O error") || txt.Contains("Connection timed out"))
                    _erroDeRede = true;
                // A GPU refusal first disables HDR. Without HDR it forces hwdownload. Both take
                // effect at the next session.
                if (recusouGpu)
                {
                    if (_hdrNestaSessao && !_hdrFalhou)
                    {
                        _hdrFalhou = true;
                        Diz("o modo HDR falhou nesta maquina — voltando a captura normal (com HDR ligado a imagem pode sair escura; desligue com Win+Alt+B)");
                    }
                    else if (!_hdrNestaSessao && !_usarHwdownload)
                    {
                        _usarHwdownload = true;
                        Diz("o encoder recusou o frame direto da GPU — usando hwdownload (mais CPU) na proxima tentativa");
                    }
                }
                // Relayed lines have the streamid value masked, so the channel key never reaches
                // Log. Example: "streamid=publish%3A…" becomes "streamid=***".
                if (txt.Length != 0 && !Ruido.Any(r => txt.StartsWith(r, StringComparison.Ordinal)))
                    Diz(Regex.Replace(txt, @"streamid=[^&\s'""]*", "streamid=***"));
            }
        }
        catch { }
    }

    void MonitorarVelocidade(string txt)
    {
        // Incremented on every stats line, including those without a speed value.
        _statsVistos++;
        if (_op.Automatico && !_reagiuLentidao && _statsVistos > 20 && _statsVistos % 80 == 0 && TentarSubir())
        {
            AplicarNovoBitrate();
            return;
        }
        // No judgement during the first 20 lines or while a reaction is settling.
        if (_statsVistos <= 20 || _reagiuLentidao) return;
        var m = Regex.Match(txt, @"speed=\s*([\d.]+)x");
        if (!m.Success) return;
        if (!double.TryParse(m.Groups[1].Value, CultureInfo.InvariantCulture, out double speed)) return;

        // For the new capture, six consecutive lines under 0.3x mean it is delivering almost
        // nothing, and the live moves to the desktop capture for good.
        if (CapturaWgc && !_wgcFalhou && !_statsMuitoLentos)
        {
            if (speed < 0.3) _statsCravados++;
            else _statsCravados = 0;
            if (_statsCravados >= 6)
            {
                _statsMuitoLentos = true;
                _reagiuLentidao = true;
                CapturaNovaNaoServe("captura-nova-lenta",
                    $"speed {speed:0.00}x com a captura nova; trocou pro ddagrab",
                    $"a captura nova esta entregando quase nada (velocidade {speed:0.00}x) — trocando pra captura antiga");
                return;
            }
        }

        // Ten consecutive lines at 0.95x or slower trigger one reaction. _reagiuLentidao then
        // blocks more until it is cleared.
        if (speed <= 0.95) _statsLentos++;
        else _statsLentos = 0;
        if (_statsLentos < 10) return;
        _reagiuLentidao = true;

        CapturaNativa? nat;
        lock (_trava) nat = _nativa;
        // Without a native capture there is no restart and no step-down, only a warning.
        if (nat == null)
        {
            Diz($"⚠ a live esta ficando para tras (velocidade {speed:0.00}x) — sem reiniciar: " +
                "isso costuma ser o PC/placa cheio (jogo pesado, programas abertos), nao a internet. Limitar o fps do jogo e fechar overlay/navegador ajuda.");
            return;
        }
        // In automatic mode the relief clock and clean count are reset before stepping down.
        if (_op.Automatico)
        {
            _tetoDesde = DateTime.UtcNow;
            _sessoesLimpas = 0;
            PedirDegrauAbaixo(speed);
            return;
        }
        // Manual mode only warns. The bitrate stays as chosen.
        Diz($"⚠ a conexao (ou o PC) nao esta acompanhando {_kbps}k — velocidade {speed:0.00}x.");
        Diz("  considere uma qualidade menor, ou o Automatico, que desce sozinho.");
    }

    public void Parar()
    {
        // Encerrar bumps the generation first, so the watcher of the killed process does not
        // reconnect.
        Encerrar();
        long pulados = Captura.SlipsPulados;
        long esticados = Captura.SlipsEsticados;
        // The servo counters were reset by Iniciar, so this reports only this live.
        if (pulados + esticados > 0)
            Diz($"servo de audio: {esticados} esticadas, {pulados} puladas " +
                "(correcoes de 20 microssegundos, inaudiveis — e o esperado)");
        else
            Diz("servo de audio: nenhuma correcao nesta transmissao");
        Diz("transmissao encerrada");
        // The end summary here is not forced, unlike the failure and give-up paths.
        if (_op != null) Diagnostico.Enviar(_op.Canal, "fim", ResumoFim("parou"), forcar: false);
        if (Quedas > 0)
        {
            Diz($"quedas nesta live: {_quedasCaptura} de captura, {_quedasRede} de rede, {_quedasOutras} outras — enviando o log pro Welbetra…");
            EnvioLog.EnviarAsync(_op?.Canal, $"parou-{Quedas}-quedas", Atualizacao.AtualTexto, true);
        }
    }

    void AvisoDoWindows(Dictionary<string, object?> ev)
    {
        // Atomic increment. The count decides the diagnostic limit and whether the log is sent.
        int n = Interlocked.Increment(ref _avisosWindows);
        Diz($"WINDOWS: {ev["fonte"]} {ev["id"]} — {ev["texto"]}");
        // Every event is logged, but only the first five produce diagnostics.
        if (n > 5) return;
        var info = new Dictionary<string, object?>(ev)
        {
            ["motivo"] = $"windows: {ev["fonte"]} {ev["id"]}",
            ["detalhe"] = ev["texto"],
            ["segundosNoAr"] = (int)(DateTime.UtcNow - _liveDesde).TotalSeconds
        };
        Diagnostico.Enviar(_op?.Canal, "falha", info, forcar: false);
        // Only the first event sends the log, after a 3 s delay.
        if (n == 1)
            _ = Task.Run(async () =>
            {
                await Task.Delay(3000);
                await EnvioLog.EnviarAsync(_op?.Canal, "windows-placa", Atualizacao.AtualTexto, true);
            });
    }

    void Encerrar()
    {
        // Stops watching Windows events. Iniciar subscribes again on the next live.
        _vigiaWindows?.Dispose();
        _vigiaWindows = null;
        Reporte.Parar();
        // The bump under the lock makes every pending Vigiar and handler ignore the kill that
        // follows.
        lock (_trava)
        {
            _geracao++;
            NoAr = false;
        }
        // Clears and disposes the session resources, then tells listeners the live is off.
        MatarProcessos();
        Mudou?.Invoke(false);
    }

    void MatarProcessos()
    {
        CancellationTokenSource? cts;
        Process? p;
        CapturaTela? wgc;
        CapturaNativa? nat;
        TransporteWebRtc? web;
        // Fields are taken and nulled under the lock, so handlers that compare against them return
        // early.
        lock (_trava)
        {
            cts = _cts;
            p = _ffmpeg;
            wgc = _wgc;
            nat = _nativa;
            web = _webrtc;
            _cts = null;
            _ffmpeg = null;
            _wgc = null;
            _nativa = null;
            _webrtc = null;
        }
        // The WebRTC summary is logged before stopping the transport.
        if (web != null)
        {
            Diz("webrtc: " + web.Resumo());
            try { web.Parar(); } catch { }
        }
        if (nat != null)
        {
            // Counters are copied before disposal for ResumoFim.
            _natRecebidos = nat.QuadrosRecebidos;
            _natEnviados = nat.QuadrosEnviados;
            _natEsperas = nat.Esperas;
            _natIdrs = nat.Idrs;
            _natPulados = nat.Pulados;
            // An encoder that broke during the session disables the native capture for the rest of
            // the live.
            if (nat.Falhou && !_nativaFalhou)
            {
                _nativaFalhou = true;
                Diz("o encoder da captura nativa quebrou — resto da live na captura antiga");
            }
        }
        // The token is canceled before the kill, so the pumps treat their pipe errors as a normal
        // stop and stay quiet.
        try { cts?.Cancel(); } catch { }
        try
        {
            // Waits up to 3 s for the tree to exit before disposing.
            if (p != null && !p.HasExited) p.Kill(entireProcessTree: true);
            p?.WaitForExit(3000);
        }
        catch { }
        // Disposed last, after the process has exited, so no pump still writes into a disposed
        // capture.
        try { p?.Dispose(); } catch { }
        try { cts?.Dispose(); } catch { }
        try { wgc?.Dispose(); } catch { }
        try { nat?.Dispose(); } catch { }
    }

    void AbrirLog()
    {
        try
        {
            string arq = Ambiente.ArqLog;
            // Above 2 MiB the file is rotated. Only one ".old" copy is kept, and any earlier one
            // is deleted.
            if (File.Exists(arq) && new FileInfo(arq).Length > 2 * 1024 * 1024)
            {
                string velho = arq + ".old";
                if (File.Exists(velho)) File.Delete(velho);
                File.Move(arq, velho);
            }
            // The header gives the app version, the system version, the machine name and, when
            // ready, the machine summary.
            var maquina = Maquina.Pronto;
            string barra = new string('=', 62);
            File.AppendAllText(arq,
                "\n" + barra + "\n"
                + $"INICIO {DateTime.Now:yyyy-MM-dd HH:mm:ss}  app v{Atualizacao.AtualTexto}  "
                + Environment.OSVersion.VersionString + "  " + Environment.MachineName + "\n"
                + (maquina != null ? "MAQUINA " + Maquina.Resumo(maquina) + "\n" : "")
                + barra + "\n");
        }
        catch { }
    }

    public static void GravarLog(string txt)
    {
        // File errors are swallowed, so logging can never break the live.
        try { File.AppendAllText(Ambiente.ArqLog, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {txt}\n"); }
        catch { }
    }

    /// <summary>
    /// Consecutive quick failures. Vigiar resets it after a long session, a planned drop or some
    /// fallbacks.
    /// </summary>
    int _tentativas;
    /// <summary>
    /// Caches the probe result for a single executable. A different path probes again and replaces
    /// the entry.
    /// </summary>
    static string? _filaProbeExe;
    static bool _filaProbeAceita = true;
    static readonly object _travaFila = new();

    /// <summary>
    /// Testa uma vez por executável se o ffmpeg aceita -thread_queue_size na entrada;
    /// build que recusa recebe o comando sem a fila.
    /// </summary>
    public static bool FfmpegAceitaFilaEntrada(string? exe)
    {
        // With no path, the code assumes the option is accepted and runs no probe.
        if (string.IsNullOrEmpty(exe)) return true;
        lock (_travaFila)
        {
            // Cache hit for the same executable path.
            if (exe == _filaProbeExe) return _filaProbeAceita;
        }
        bool aceita = true;
        try
        {
            var psi = new ProcessStartInfo(exe)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true
            };
            // Probe: one 16x16 frame from a null source to the null muxer with a queue size of 8,
            // with only errors printed.
            foreach (var arg in new[] { "-hide_banner", "-loglevel", "error", "-thread_queue_size", "8",
                                        "-f", "lavfi", "-i", "nullsrc=s=16x16:r=1", "-frames:v", "1", "-f", "null", "-" })
                psi.ArgumentList.Add(arg);
            using var p = Process.Start(psi)!;
            string erro = p.StandardError.ReadToEnd();
            // stderr is read to the end before waiting, so a full pipe cannot block the probe. The
            // wait itself is capped at 8 s.
            p.WaitForExit(8000);
            // Transporte.RecusouFilaEntrada decides from the error text whether the option was
            // refused.
            aceita = !Transporte.RecusouFilaEntrada(erro);
            if (!aceita) GravarLog("ffmpeg: este build nao aceita -thread_queue_size na entrada — comando sem a fila");
        }
        catch { } // não rodou: assume aceito (o erro real apareceria na sessão mesmo)
        // The cache is written even when the probe failed to run, with the default "accepted".
        lock (_travaFila) { _filaProbeExe = exe; _filaProbeAceita = aceita; }
        return aceita;
    }

    /// <summary>
    /// Example: FilaEntrada(256) gives "-thread_queue_size" "256" when the build accepts it, and an
    /// empty array otherwise.
    /// </summary>
    string[] FilaEntrada(int n) =>
        FfmpegAceitaFilaEntrada(_ffmpegDoEncoder ?? Ambiente.AcharFfmpeg())
            ? new[] { "-thread_queue_size", n.ToString() } : [];
}
