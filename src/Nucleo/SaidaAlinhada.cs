namespace DalnoRo.Nucleo;

/// <summary>
/// O cano entre a bomba de áudio e o stdin do ffmpeg que alinha o som ao vídeo: até o ffmpeg
/// abrir a saída (AlinharAgora), só a primeira escrita passa (pra ele sondar a entrada) e o resto
/// é descartado e contado; depois tudo passa direto.
/// </summary>
public sealed class SaidaAlinhada : Stream
{
    private const int BytesPorSegundo = 48000 * 2 * 4;   // float estéreo 48 kHz

    private readonly Stream _destino;
    private volatile bool _alinhado;
    private bool _primeira = true;
    private long _cortados;

    public SaidaAlinhada(Stream destino) { _destino = destino; }

    /// <summary>Quantos milissegundos de som foram cortados antes do alinhamento.</summary>
    public long CorteMs => Interlocked.Read(ref _cortados) * 1000 / BytesPorSegundo;

    public void AlinharAgora() => _alinhado = true;

    public override void Write(byte[] buffer, int offset, int count)
    {
        if (!_alinhado && !_primeira)
        {
            Interlocked.Add(ref _cortados, count);
            return;
        }
        _primeira = false;
        _destino.Write(buffer, offset, count);
    }

    public override void Flush() => _destino.Flush();
    public override bool CanRead => false;
    public override bool CanSeek => false;
    public override bool CanWrite => true;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
}
