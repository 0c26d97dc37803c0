// STAND-IN (não é o publicador WebRTC de verdade).
// O publicador WebRTC do Stream (WHIP, ICE, DTLS-SRTP, pacer, NACK) dependia de uma pilha WebRTC que
// nenhum pacote servido aqui traz, e uma pilha própria seria maior que todos os que a chamam. As partes
// puras dele ficam em src/Nucleo/Transporte.cs. Este stand-in recusa no construtor: a Transmissao já
// trata isso ("webrtc: nao abriu as portas locais (...) — SRT nesta sessao") e manda a live por SRT.
namespace DalnoRo.Rede;

public sealed class TransporteWebRtc
{
    /// <summary>
    /// Always throws NotSupportedException, so nothing below ever runs.
    /// </summary>
    public TransporteWebRtc(Action<string> log) =>
        throw new NotSupportedException("este build nao tem a pilha WebRTC");

    public int PortaVideoHd => 0;
    public int PortaAudio => 0;
    public int PortaVideoLeve => 0;

    public event Action<string>? Caiu { add { } remove { } }
    public event Action<double>? Perda { add { } remove { } }
    public event Action? Congestionou { add { } remove { } }

    public void Publicar(string url, string? token, int kbps, string? urlLeve, string? tokenLeve, int kbpsLeve) { }
    public void AtualizarBitrate(int kbps) { }
    public string Resumo() => "";
    public void Parar() { }
}
