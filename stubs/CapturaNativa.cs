// STAND-IN (não é a captura nativa de verdade).
// A captura nativa do Stream (Windows Graphics Capture direto num encoder H.264 de hardware do Media
// Foundation na placa, IVF por pipe nomeado pro ffmpeg) é um pipeline de dispositivo que precisa de
// bindings do Media Foundation que nenhum pacote servido aqui tem (Vortice.MediaFoundation não é
// servido). Disponivel() responde false: a Transmissao diz "captura nativa indisponivel neste Windows"
// e usa a captura do ffmpeg. Os auxiliares da sonda recusam com NotSupportedException, e a sonda
// registra a etapa que falhou ("lista de encoders de hardware").
using Vortice.Direct3D11;
using Vortice.MediaFoundation;

namespace DalnoRo.Video;

public sealed class CapturaNativa : IDisposable
{
    private const string Motivo = "captura nativa (Media Foundation) nao existe neste build";

    /// <summary>O encoder de hardware escolhido e a lista dos que a placa oferece.</summary>
    public sealed class Escolha
    {
        public string[] Nomes { get; init; } = [];
        public string[] Vendors { get; init; } = [];
        public string Nome { get; init; } = "";
        public IMFActivate Act { get; init; } = null!;
    }

    public static bool Disponivel() => false;

    public static Escolha EscolherEncoder(ID3D11Device dev, Action<string> log) => throw new NotSupportedException(Motivo);
    public static void DestravarEncoder(IMFTransform t) => throw new NotSupportedException(Motivo);
    public static IntPtr LigarDeviceManager(IMFTransform t, ID3D11Device dev) => throw new NotSupportedException(Motivo);
    public static void DefinirTipos(IMFTransform t, int w, int h, int fps, int kbps) => throw new NotSupportedException(Motivo);

    public string NomeEncoder => "";
    public int Largura => 0;
    public int Altura => 0;
    public string CaminhoPipe => "";
    public long QuadrosRecebidos => 0;
    public long QuadrosEnviados => 0;
    public long Esperas => 0;
    public long Idrs => 0;
    public long Pulados => 0;
    public bool Falhou => false;

    public event Action<string>? NaoServe { add { } remove { } }
    public event Action? Invalidada { add { } remove { } }

    public void Iniciar(IntPtr hMon, int kbps, Action<string> log, int alturaAlvo, int fps) => throw new NotSupportedException(Motivo);
    public void Bombear(CancellationToken ct) { }
    public void MudarBitrate(int kbps, Action<bool> pronto) => pronto(false);
    public void Dispose() { }
}
