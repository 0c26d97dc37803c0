using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DalnoRo.Audio;

namespace DalnoRo.Nucleo;

/// <summary>Roda o <c>stream-motor.exe</c> (captura, encoder e libwebrtc, em código nativo)
/// e cuida da vida dele: sobe, manda o som por pipe, lê os eventos, reabre se cair e, quando
/// desiste, conta pro diagnóstico.</summary>
public sealed class MotorNativo : System.IDisposable
{
    /// <summary>O que é preciso reunir antes de subir o motor.</summary>
    public sealed record Opcoes(
        string Servidor,
        string Canal,
        string Chave,
        System.IntPtr HMon,
        int Kbps,
        int Altura,
        int Fps,
        System.Func<MotorAudio> MontarAudio);

    /// <summary>Onde fica o motor nativo que veio junto com o app.</summary>
    private static string AoLado => Path.Combine(System.AppContext.BaseDirectory, "stream-motor.exe");

    /// <summary>A cópia que o app baixa na atualização, na pasta dos dados.</summary>
    private static string Baixado => Path.Combine(Ambiente.PastaDados, "stream-motor.exe");

    /// <summary>O motor que vai ser usado hoje: o baixado quando ele existe e é mais novo que o que veio
    /// aí dentro.</summary>
    public static string Caminho
    {
        get
        {
            // When both copies exist, the one with the newer write time wins. When only one
            // exists, that one is used. When neither exists, the result is AoLado, so UsarAqui's
            // File.Exists check fails.
            bool aqui = File.Exists(AoLado), la = File.Exists(Baixado);
            return aqui && la
                ? (File.GetLastWriteTimeUtc(Baixado) > File.GetLastWriteTimeUtc(AoLado) ? Baixado : AoLado)
                : la ? Baixado : AoLado;
        }
    }

    /// <summary>Garante o motor nativo da versão do site na pasta dos dados: baixa (com a trava de
    /// SHA-256) quando o que está lá não é o esperado, e se basta quando é.</summary>
    public static async System.Threading.Tasks.Task GarantirAsync(System.Action<string>? log)
    {
        try
        {
            InfoVersao? info = await Atualizacao.LerVersaoJson().ConfigureAwait(false);
            // Without a download link or an expected hash in the version file, nothing is checked
            // or downloaded.
            if (string.IsNullOrWhiteSpace(info?.Motor) || string.IsNullOrWhiteSpace(info.MotorSha256)) return;
            // Sha256 returns lowercase hex, so the case used in the version file doesn't affect
            // the comparison.
            string quer = info.MotorSha256.Trim().ToLowerInvariant();
            // Either copy having the expected hash is enough, even an older one beside the app.
            foreach (string c in new[] { AoLado, Baixado })
                if (File.Exists(c) && Sha256(c) == quer) return;

            // The download goes to a side name, so an interrupted or rejected file never takes
            // Baixado's place.
            string tmp = Baixado + ".baixando";
            using (HttpClient http = new() { Timeout = System.TimeSpan.FromMinutes(3) })
            using (System.IO.Stream fonte = await http.GetStreamAsync(info.Motor).ConfigureAwait(false))
            using (FileStream f = File.Create(tmp))
                await fonte.CopyToAsync(f).ConfigureAwait(false);
            if (Sha256(tmp) != quer)
            {
                File.Delete(tmp);
                log?.Invoke("motor nativo: download veio diferente do esperado (SHA-256), descartado");
                return;
            }
            // The move also gives Baixado a fresh write time, which is what makes Caminho prefer
            // it over the copy beside the app.
            File.Move(tmp, Baixado, overwrite: true);
            log?.Invoke($"motor nativo: baixado o stream-motor.exe da versao {info.Versao}");
        }
        catch (System.Exception e) { log?.Invoke($"motor nativo: nao baixou o motor ({e.Message})"); }
    }

    private static string Sha256(string caminho)
    {
        using FileStream f = File.OpenRead(caminho);
        return System.Convert.ToHexString(SHA256.HashData(f)).ToLowerInvariant();
    }

    /// <summary>Com o Windows com HDR ligado no monitor, a captura do motor nativo ainda sai escura.</summary>
    public static bool UsarAqui(bool hdr, out string porque)
    {
        // DALNORO_MOTOR=antigo is checked before anything else and always keeps the old engine.
        if (System.Environment.GetEnvironmentVariable("DALNORO_MOTOR") == "antigo") { porque = "DALNORO_MOTOR=antigo"; return false; }
        if (!File.Exists(Caminho)) { porque = "sem stream-motor.exe (o app baixa sozinho na proxima abertura)"; return false; }
        // Windows 10 + HDR: a captura nativa sai escura — fica no modo HDR do motor antigo (ele converte).
        bool win10 = System.Environment.OSVersion.Version.Build < 22000;
        // Build numbers below 22000 count as Windows 10. DALNORO_MOTOR=nativo forces the native
        // engine even with HDR on.
        if (hdr && win10 && System.Environment.GetEnvironmentVariable("DALNORO_MOTOR") != "nativo")
        { porque = "Windows 10 com HDR ligado (a captura nativa sairia escura; usando o modo HDR do motor antigo)"; return false; }
        porque = (win10 ? "Windows 10" : "Windows 11") + (hdr ? ", HDR" : "");
        return true;
    }

    /// <summary>True quando o motor está entregando frames.</summary>
    public bool NoAr { get; private set; }
    /// <summary>Quedas desta live: reconexões e reaberturas.</summary>
    public int Quedas => _reconexoes + _reaberturas;
    public event System.Action<bool>? Mudou;
    public event System.Action<string>? Log;
    /// <summary>Desistiu de reabrir (falha, ou caiu várias vezes) — o texto é o motivo curto.</summary>
    public event System.Action<string>? Desistiu;
    /// <summary>O motor avisou que a captura não tem permissão agora. Um evento à parte do
    /// <see cref="Desistiu"/>: o motor não é reaberto.</summary>
    public event System.Action? SemPermissao;

    private readonly Opcoes _op;
    private readonly System.Threading.CancellationTokenSource _cts = new();
    private Process? _proc;
    private System.Threading.Thread? _audio, _leitor;
    private bool _jaEsteveNoAr, _parando;
    private System.DateTime _desde, _noArDesde;
    private int _reconexoes, _reaberturas, _seguidas;
    // o que o motor contou no arranque (vai nas estatísticas da transmissão no diagnóstico)
    private string _captura = "", _encoder = "", _placa = "";
    private int _w, _h;
    // estatísticas ao vivo
    private double _fpsSoma, _cpuSoma, _perdaMax;
    private double _fpsMin = 999, _rttSoma;
    private int _amostras;
    private string _ultimoStats = "";
    // um nome de cano por sessão: se um cano velho ficou preso no Windows, o novo não esbarra nele
    private readonly string _pipe = $"stream-audio-{System.Environment.ProcessId}-{System.Guid.NewGuid().ToString("N")[..8]}";
    /// <summary>Quantas vezes seguidas o motor pode cair depois de ter estado no ar antes de o app desistir.</summary>
    private const int MaxReaberturas = 3;

    public MotorNativo(Opcoes op) => _op = op;

    public void Iniciar()
    {
        _desde = System.DateTime.UtcNow;
        Reporte.Iniciar(_op.Canal);
        _audio = new System.Threading.Thread(() => ServirAudio(_pipe)) { IsBackground = true, Name = "motor-audio" };
        _audio.Start();                 // o pipe existe ANTES do motor, que se conecta logo no começo
        Abrir();
    }

    private void Abrir()
    {
        ProcessStartInfo psi = new(Caminho)
        {
            UseShellExecute = false,
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            CreateNoWindow = true,
            WorkingDirectory = System.AppContext.BaseDirectory,
        };
        // Each value goes in as its own ArgumentList entry, so a key or server with spaces reaches
        // the engine as one argument.
        foreach (string a in new[]
        {
            $"--servidor={_op.Servidor}", $"--canal={_op.Canal}", $"--chave={_op.Chave}",
            $"--hmon={_op.HMon.ToInt64()}", $"--kbps={_op.Kbps}", $"--altura={_op.Altura}", $"--fps={_op.Fps}",
            $"--audio-pipe={_pipe}",
            $"--encoder={System.Environment.GetEnvironmentVariable("DALNORO_MOTOR_ENCODER") ?? "auto"}",
        })
        {
            psi.ArgumentList.Add(a);
        }
        if (System.Environment.GetEnvironmentVariable("DALNORO_MOTOR_TESTE_LOCAL") == "1") psi.ArgumentList.Add("--teste-local");
        if (System.Environment.GetEnvironmentVariable("DALNORO_SIMULCAST") == "0") psi.ArgumentList.Add("--sem-leve");

        Diz($"motor nativo: abrindo ({_op.Altura}p{_op.Fps}, até {_op.Kbps}k)");
        _proc = Process.Start(psi)!;
        Guarda.Adotar(_proc);
        // Without this, Exited never fires and AoSair never reopens the engine.
        _proc.EnableRaisingEvents = true;
        _proc.Exited += (_, _) => AoSair();
        _proc.ErrorDataReceived += (_, e) => { if (!string.IsNullOrEmpty(e.Data)) Diz($"motor (stderr): {e.Data}"); };
        // Stderr is drained asynchronously while a separate thread reads stdout. This way neither
        // redirected stream fills up and blocks the engine.
        _proc.BeginErrorReadLine();
        _leitor = new System.Threading.Thread(() => Ler(_proc)) { IsBackground = true, Name = "motor-eventos" };
        _leitor.Start();
    }

    /// <summary>Serve o pipe do áudio: o motor lê daqui e manda pro encoder.</summary>
    private void ServirAudio(string nome)
    {
        // falhas only limits the log to 5 messages. Retries keep going, 1 s apart, until
        // cancellation.
        int falhas = 0;
        while (!_cts.IsCancellationRequested)
        {
            try
            {
                using NamedPipeServerStream pipe = new(nome, PipeDirection.Out, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                pipe.WaitForConnectionAsync(_cts.Token).Wait(_cts.Token);
                MotorAudio audio = _op.MontarAudio();
                Diz($"motor nativo: som = {audio.Descricao}");
                audio.Bombear(pipe, _cts.Token, Diz);     // só retorna quando o pipe cai ou pedem parada
            }
            catch (System.OperationCanceledException) { return; }
            catch (System.Exception e) when (!_cts.IsCancellationRequested)
            {
                if (++falhas <= 5) Diz($"motor nativo: som caiu, reabrindo ({e.Message})");
                // Waiting on the token's handle cuts the pause short as soon as Parar cancels.
                _cts.Token.WaitHandle.WaitOne(1000);
            }
            catch { return; }
        }
    }

    private void Ler(Process p)
    {
        try
        {
            string? linha;
            while ((linha = p.StandardOutput.ReadLine()) != null) Tratar(linha);
        }
        catch { }
    }

    private void Tratar(string linha)
    {
        JsonElement j;
        // A line that isn't JSON is logged as plain text, not dropped.
        try { j = JsonDocument.Parse(linha).RootElement; }
        catch { Diz($"motor: {linha}"); return; }
        // An event with a missing or unknown "ev" matches no case and is ignored.
        string ev = j.TryGetProperty("ev", out JsonElement e) ? e.GetString() ?? "" : "";
        switch (ev)
        {
            case "log":
                Diz($"motor: {Str(j, "msg")}");
                break;
            case "pronto":
                _captura = Str(j, "captura");
                _encoder = Str(j, "encoder");
                _placa = Str(j, "placa");
                _w = Int(j, "w"); _h = Int(j, "h");
                Diz($"motor nativo: captura {_captura}, encoder {_encoder} ({_placa}), {_w}x{_h}");
                break;
            case "estado" when Str(j, "valor") == "no-ar":
                // Only the first "no-ar" sends "inicio" and starts the clock for the "segundos"
                // sent at the end.
                if (!_jaEsteveNoAr)
                {
                    _jaEsteveNoAr = true;
                    _noArDesde = System.DateTime.UtcNow;
                    Diagnostico.Enviar(_op.Canal, "inicio", new Dictionary<string, object?>
                    {
                        ["motor"] = "nativo",
                        ["captura"] = _captura, ["encoder"] = _encoder, ["placa"] = _placa,
                        ["w"] = _w, ["h"] = _h,
                        ["bitrateK"] = _op.Kbps, ["fps"] = _op.Fps, ["transporte"] = "libwebrtc", ["automatico"] = true,
                    }, true);
                }
                // Getting back on air resets the count, so MaxReaberturas limits consecutive
                // drops, not drops over the whole live.
                _seguidas = 0;
                Mudar(true);
                break;
            case "estado" when Str(j, "valor") == "reconectando":
                _reconexoes++;
                Mudar(false);
                Diz("motor nativo: reconectando");
                break;
            case "stats":
                // At most 600 characters of the last stats line go to the diagnostic.
                _ultimoStats = linha.Length > 600 ? linha[..600] : linha;
                double fps = Dbl(j, "fps");
                _amostras++;
                _fpsSoma += fps;
                // _fpsMin starts at 999, so the first sample always replaces it.
                if (fps < _fpsMin) _fpsMin = fps;
                _cpuSoma += Dbl(j, "cpu");
                _rttSoma += Dbl(j, "rtt");
                _perdaMax = System.Math.Max(_perdaMax, Dbl(j, "perda"));
                // This logs the 1st, 11th, 21st sample and so on. "alvo" comes in bps, "perda" as
                // a fraction and "rtt" in seconds: rtt 0.045 shows as 45 ms, perda 0.012 as 1.2%.
                if (_amostras % 10 == 1)
                    Diz($"motor nativo: {fps:0} fps, {Dbl(j, "kbps"):0} kbps (alvo {Dbl(j, "alvo") / 1000:0}), " +
                        $"perda {Dbl(j, "perda") * 100:0.0}%, rtt {Dbl(j, "rtt") * 1000:0} ms, cpu {Dbl(j, "cpu"):0.00}");
                break;
            case "erro":
                string motivo = Str(j, "motivo");
                Diz($"motor nativo: ERRO {motivo}: {Str(j, "detalhe")}");
                if (motivo == "permissao")
                {
                    // Setting _parando makes AoSair neither reopen the engine nor raise Desistiu
                    // when it exits.
                    _parando = true;
                    try { SemPermissao?.Invoke(); } catch { }
                }
                break;
        }
    }

    private void AoSair()
    {
        // The code stays -1 if the exit code can't be read.
        int cod = -1;
        try { cod = _proc!.ExitCode; } catch { }
        // This is read before Mudar(false) clears it, so the log can say whether the drop happened
        // mid-live.
        bool estavaNoAr = NoAr;
        Mudar(false);
        if (_parando || _cts.IsCancellationRequested) return;
        if (cod == 3) return;   // sem permissão: o SemPermissao já foi dito
        // Falha de verdade (captura/encoder) ou nunca chegou no ar: diagnóstico + desiste.
        if (!_jaEsteveNoAr || cod == 6 || cod == 5)
        {
            string motivo = cod switch
            {
                5 => "captura",
                6 => "encoder",
                2 => "argumentos",
                _ => $"saiu com {cod}",
            };
            Diagnostico.Enviar(_op.Canal, "falha", new Dictionary<string, object?>
            {
                ["motivo"] = $"motor-nativo-{motivo}", ["detalhe"] = $"captura {_captura}, encoder {_encoder}, {_placa}",
                ["motor"] = "nativo",
            }, true);
            // Cancelling also ends the audio pipe thread, and it makes Parar's later Cancel a
            // no-op.
            _cts.Cancel();
            try { Desistiu?.Invoke(motivo); } catch { }
            return;
        }
        // Já esteve no ar e caiu: segunda chance automática.
        _reaberturas++;
        // Drops 1, 2 and 3 reopen the engine. The 4th consecutive drop gives up with "caiu 4
        // vezes".
        if (++_seguidas > MaxReaberturas)
        {
            Diagnostico.Enviar(_op.Canal, "falha", new Dictionary<string, object?>
            {
                ["motivo"] = "motor-nativo-caiu", ["detalhe"] = $"saiu com {cod} {MaxReaberturas + 1} vezes",
                ["motor"] = "nativo",
            }, false);
            _cts.Cancel();
            try { Desistiu?.Invoke($"caiu {MaxReaberturas + 1} vezes"); } catch { }
            return;
        }
        Diz($"motor nativo: saiu com {cod}{(estavaNoAr ? " no meio da live" : "")} — reabrindo ({_seguidas}/{MaxReaberturas})");
        // This runs on the Exited callback thread. The pause blocks only that thread.
        System.Threading.Thread.Sleep(500);
        // Parar may have cancelled during the pause. In that case the engine isn't reopened.
        if (!_cts.IsCancellationRequested) Abrir();
    }

    private void Mudar(bool noAr)
    {
        // Only real transitions raise Mudou, so repeated "no-ar" events don't notify again.
        if (NoAr == noAr) return;
        NoAr = noAr;
        try { Mudou?.Invoke(noAr); } catch { }
    }

    public void Parar()
    {
        // A second call after a completed Parar does nothing.
        if (_parando && _proc == null) return;
        _parando = true;
        // Pede a saída limpa ao motor.
        try { _proc?.StandardInput.WriteLine("parar"); _proc?.StandardInput.Flush(); } catch { }
        try
        {
            if (_proc != null && !_proc.WaitForExit(4000)) _proc.Kill(entireProcessTree: true);
        }
        catch { }
        _proc = null;
        _cts.Cancel();
        Reporte.Parar();
        Mudar(false);
        if (_jaEsteveNoAr)
        {
            // This counts from the first time on air, not from Iniciar, and includes time spent
            // reconnecting.
            int seg = (int)(System.DateTime.UtcNow - _noArDesde).TotalSeconds;
            Diagnostico.Enviar(_op.Canal, "fim", new Dictionary<string, object?>
            {
                ["motivo"] = "parou", ["motor"] = "nativo", ["segundos"] = seg,
                ["quedas"] = new Dictionary<string, int> { ["captura"] = 0, ["rede"] = _reconexoes, ["outras"] = _reaberturas },
                ["captura"] = _captura, ["encoder"] = _encoder,
                ["fpsMedia"] = _amostras > 0 ? System.Math.Round(_fpsSoma / _amostras, 1) : null,
                ["fpsMin"] = _amostras > 0 ? _fpsMin : null,
                ["cpuMedia"] = _amostras > 0 ? System.Math.Round(_cpuSoma / _amostras, 3) : null,
                ["rttMedio"] = _amostras > 0 ? System.Math.Round(_rttSoma / _amostras * 1000) : null,
                ["perdaMax"] = System.Math.Round(_perdaMax, 3),
                ["ultimoStats"] = _ultimoStats,
                ["windows"] = EventosPlaca.Desde(_desde, 20),   // reinício da placa no intervalo = causa limpa do fim/queda
            }, false);
        }
        Diz("motor nativo: parado");
    }

    /// <summary>
    /// Handler exceptions are swallowed so logging can never break the reader, audio or exit
    /// threads.
    /// </summary>
    private void Diz(string s) { try { Log?.Invoke(s); } catch { } }

    /// <summary>
    /// A missing field or one of the wrong JSON type gives "" or 0 instead of throwing.
    /// </summary>
    private static string Str(JsonElement e, string k) => e.TryGetProperty(k, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
    private static int Int(JsonElement e, string k) => e.TryGetProperty(k, out JsonElement v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : 0;
    private static double Dbl(JsonElement e, string k) => e.TryGetProperty(k, out JsonElement v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : 0;

    public void Dispose() => Parar();
}
