using System.Diagnostics;
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace DalnoRo.Audio;

/// <summary>
/// O som da live: tudo o que a saída padrão toca, ou só o de alguns processos (uma sessão de
/// loopback por processo, cada uma cobrindo a árvore dele), misturado em float estéreo 48 kHz
/// e bombeado no ritmo do próprio relógio, com silêncio quando nada toca.
/// </summary>
public sealed class MotorAudio
{
    public const int Taxa = 48000;
    private const int QuadrosPorBloco = 480;   // 10 ms

    private readonly List<int>? _pids;         // null = sistema inteiro

    /// <summary>Uma linha pro log: de onde vem o som.</summary>
    public string Descricao { get; }

    private MotorAudio(List<int>? pids, string descricao)
    {
        _pids = pids;
        Descricao = descricao;
    }

    /// <summary>Tudo o que o dispositivo de saída padrão toca.</summary>
    public static MotorAudio SistemaInteiro() => new(null, "sistema inteiro (tudo o que a saida padrao toca)");

    /// <summary>Só o som destes processos e das árvores deles; <paramref name="fora"/> diz quem ficou de fora.</summary>
    public static MotorAudio Apenas(List<int> pids, string fora) =>
        new(pids, $"so os programas ligados ({pids.Count} sessoes)" + (string.IsNullOrEmpty(fora) ? "" : " — fora: " + fora));

    /// <summary>Abre a captura e escreve f32le estéreo 48 kHz em <paramref name="saida"/> até pedirem
    /// parada ou a saída cair. Captura que não abre sai como exceção.</summary>
    public void Bombear(Stream saida, CancellationToken ct, Action<string>? log)
    {
        var capturas = new List<Captura>();
        try
        {
            if (_pids == null) capturas.Add(Captura.Abrir(null));
            else foreach (var pid in _pids) capturas.Add(Captura.Abrir(pid));

            var mix = new float[QuadrosPorBloco * 2];
            var relogio = Stopwatch.StartNew();
            long enviados = 0;
            while (!ct.IsCancellationRequested)
            {
                long devidos = relogio.ElapsedTicks * Taxa / Stopwatch.Frequency;
                if (devidos - enviados < QuadrosPorBloco)
                {
                    ct.WaitHandle.WaitOne(2);
                    continue;
                }
                while (devidos - enviados >= QuadrosPorBloco)
                {
                    Array.Clear(mix);
                    foreach (var c in capturas) c.Somar(mix);
                    saida.Write(MemoryMarshal.AsBytes(mix.AsSpan()));
                    enviados += QuadrosPorBloco;
                }
                saida.Flush();
            }
        }
        catch (IOException) { }                 // o pipe (ou o stdin do ffmpeg) caiu
        catch (ObjectDisposedException) { }
        finally
        {
            foreach (var c in capturas) c.Dispose();
        }
    }
}

/// <summary>
/// A captura de uma fonte (loopback do dispositivo ou a árvore de um processo) numa fila pequena,
/// e o servo que segura a fila perto do alvo: relógio do dispositivo adiantado pula um quadro,
/// atrasado repete um.
/// </summary>
public sealed class Captura : IDisposable
{
    /// <summary>Correções do servo na live inteira (zeradas no começo de cada live).</summary>
    public static long SlipsPulados, SlipsEsticados;

    private const int Alvo = 1440;      // 30 ms na fila
    private const int Folga = 480;      // 10 ms pra cada lado antes de corrigir
    private const int Capacidade = MotorAudio.Taxa;   // 1 s

    private readonly WasapiRecorder _rec;
    private readonly float[] _fila = new float[Capacidade * 2];
    private int _inicio, _quadros;
    private bool _tocando;
    private double _nivel;          // média do nível da fila, desde que começou a tocar

    private Captura(WasapiRecorder rec) => _rec = rec;

    /// <summary>null = loopback da saída padrão; pid = o som daquele processo e dos filhos.</summary>
    public static Captura Abrir(int? pid)
    {
        var b = new WasapiRecorderBuilder().WithFormat(WaveFormat.CreateIeeeFloatWaveFormat(MotorAudio.Taxa, 2));
        var rec = pid is int p
            ? b.WithProcessLoopback((uint)p, ProcessLoopbackMode.IncludeTargetProcessTree).BuildAsync().GetAwaiter().GetResult()
            : b.WithLoopbackCapture().Build();
        var c = new Captura(rec);
        rec.DataAvailable += c.Chegou;
        try { rec.StartRecording(); }
        catch { rec.Dispose(); throw; }
        return c;
    }

    /// <summary>O passo do servo pelo nível médio da fila: 1 = pula um quadro, -1 = repete um, 0 = passa.</summary>
    public static int Passo(double nivel) => nivel > Alvo + Folga ? 1 : nivel < Alvo - Folga ? -1 : 0;

    private void Chegou(ReadOnlySpan<byte> dados, AudioClientBufferFlags flags, long posicao, long qpc)
    {
        var amostras = MemoryMarshal.Cast<byte, float>(dados);
        bool mudo = (flags & AudioClientBufferFlags.Silent) != 0;
        lock (_fila)
        {
            for (int i = 0; i + 1 < amostras.Length; i += 2)
            {
                if (_quadros == Capacidade) { _inicio = (_inicio + 1) % Capacidade; _quadros--; }
                int fim = (_inicio + _quadros) % Capacidade;
                _fila[fim * 2] = mudo ? 0 : amostras[i];
                _fila[fim * 2 + 1] = mudo ? 0 : amostras[i + 1];
                _quadros++;
            }
        }
    }

    /// <summary>Soma um bloco da fila no mix. Fila vazia = silêncio; depois dele, espera encher até o alvo.</summary>
    public void Somar(float[] mix)
    {
        int n = mix.Length / 2;
        lock (_fila)
        {
            if (!_tocando)
            {
                if (_quadros < Alvo) return;
                _tocando = true;
                _nivel = _quadros;
            }
            _nivel = _nivel * 0.98 + _quadros * 0.02;
            int passo = Passo(_nivel);
            if (passo > 0 && _quadros > n)
            {
                _inicio = (_inicio + 1) % Capacidade; _quadros--;
                Interlocked.Increment(ref SlipsPulados);
            }
            int pega = Math.Min(passo < 0 ? n - 1 : n, _quadros);
            for (int i = 0; i < pega; i++)
            {
                int q = (_inicio + i) % Capacidade;
                mix[i * 2] += _fila[q * 2];
                mix[i * 2 + 1] += _fila[q * 2 + 1];
            }
            if (passo < 0 && pega == n - 1)
            {
                int ultimo = (_inicio + pega - 1) % Capacidade;
                mix[pega * 2] += _fila[ultimo * 2];
                mix[pega * 2 + 1] += _fila[ultimo * 2 + 1];
                Interlocked.Increment(ref SlipsEsticados);
            }
            _inicio = (_inicio + pega) % Capacidade;
            _quadros -= pega;
            if (_quadros == 0) _tocando = false;
        }
    }

    public void Dispose()
    {
        try { _rec.StopRecording(); } catch { }
        try { _rec.Dispose(); } catch { }
    }
}
