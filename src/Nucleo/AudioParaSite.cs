using System.IO;
using System.Net.Http;
using DalnoRo.Audio;

namespace DalnoRo.Nucleo;

/// <summary>
/// Audio do STREAM para o site: o motor de audio entrega floats estereo, que aqui viram pacotes de
/// 20 ms em PCM int16 LE, enviados pelo canal como mensagem JSON. Se o motor cair, e reaberto.
/// </summary>
public sealed class AudioParaSite : IDisposable
{
    private readonly Func<MotorAudio> _montar;
    private readonly Action<string> _postar;   // envia mensagem ao site PELO CANAL
    private readonly Action<string>? _log;
    private readonly Thread _thread;
    private readonly CancellationTokenSource _cts = new();

    public AudioParaSite(Func<MotorAudio> montar, Action<string> postar, Action<string>? log)
    {
        _montar = montar; _postar = postar; _log = log;
        // A background thread does not keep the process alive after the app closes.
        _thread = new Thread(Rodar) { IsBackground = true, Name = "audio-para-site" };
        _thread.Start();
    }

    /// Pacote de 20 ms: 960 quadros estereo float.
    private const int FramesPorPacote = 960;
    /// <summary>
    /// 960 frames in 20 ms means 48,000 frames per second.
    /// </summary>
    private const int BytesFloatPorPacote = FramesPorPacote * 2 * 4;   // 7.680 bytes do motor

    private void Rodar()
    {
        int falhas = 0;
        while (!_cts.IsCancellationRequested)
        {
            // Bombear blocks while the motor runs. Each new motor gets a fresh Saida, so a partly
            // filled packet from a dead motor is dropped.
            try { var m = _montar(); _log?.Invoke("audio (motor novo): " + m.Descricao); m.Bombear(new Saida(this), _cts.Token, _log); }
            catch (Exception e) when (!_cts.IsCancellationRequested)
            {
                // Only the first five failures are logged. Retries continue every 2 s, and waiting
                // on the cancel handle lets Dispose end the wait at once.
                if (++falhas <= 5) _log?.Invoke("audio (motor novo) caiu, reabrindo: " + e.Message);
                _cts.Token.WaitHandle.WaitOne(2000);
            }
            catch { }
        }
    }

    /// Converte um pacote de floats em PCM int16 LE e monta a mensagem JSON para o site.
    public static string Pacote(byte[] floats, int inicio)
    {
        // Floats -> PCM int16 LE (mesmo formato do site).
        var pcm = new byte[FramesPorPacote * 2 * 2];

        // src counts float samples (960 × 2 = 1,920), dst counts output bytes.
        int src = 0, dst = 0;
        while (src < FramesPorPacote * 2)
        {
            var f = BitConverter.ToSingle(floats, inicio + src * 4);
            // Example: 0.5 × 32767 = 16383.5, which rounds to 16384. -1 gives -32767, so -32768 is
            // never produced.
            var i16 = (int)Math.Round(Math.Clamp(f, -1f, 1f) * 32767f);
            // Low byte first, then high byte: little-endian.
            pcm[dst] = (byte)i16;
            pcm[dst + 1] = (byte)(i16 >> 8);
            src++;
            dst += 2;
        }
        return "{\"tipo\":\"pcm\",\"d\":\"" + Convert.ToBase64String(pcm) + "\"}";
    }

    public void Dispose()
    {
        _cts.Cancel();
        // Waits at most 2 s for the thread to end.
        try { _thread.Join(2000); } catch { }
    }

    private sealed class Saida : Stream
    {
        private readonly AudioParaSite _dono;
        private int _n;
        private readonly byte[] _acumulado = new byte[BytesFloatPorPacote];
        public Saida(AudioParaSite dono) { _dono = dono; }

        public override void Write(byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                var falta = BytesFloatPorPacote - _n;
                var pega = Math.Min(count, falta);
                Buffer.BlockCopy(buffer, offset, _acumulado, _n, pega);
                _n += pega; offset += pega; count -= pega;
                if (_n == BytesFloatPorPacote)
                {
                    // The counter is reset before posting. _acumulado is reused, which works
                    // because Pacote copies it synchronously. Post failures are swallowed so audio
                    // keeps flowing.
                    _n = 0;
                    try { _dono._postar(Pacote(_acumulado, 0)); } catch { }
                }
            }
        }
        public override void Flush() { }
        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
