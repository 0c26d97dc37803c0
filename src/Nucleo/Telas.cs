using Vortice.Direct3D11;
using Vortice.DXGI;

namespace DalnoRo.Nucleo;

/// <summary>Uma tela pra captura: índice, rótulo, HDR, adaptador, posição/tamanho e o handle do monitor.</summary>
public sealed class Tela
{
    /// <summary>
    /// This is a screen's position in the capture list.
    /// </summary>
    public int Indice { get; init; }
    public string Rotulo { get; init; }
    public bool Hdr { get; init; }
    public int Adaptador { get; init; }
    public int X { get; init; }
    public int Y { get; init; }
    public int W { get; init; }
    public int H { get; init; }
    /// <summary>
    /// This is the native monitor handle. X, Y, W and H are its position and size.
    /// </summary>
    public nint HMon { get; init; }
}

public sealed class App
{
    public string Nome { get; init; }
    /// <summary>PID mais representativo do app.</summary>
    public int Pid { get; init; }
    /// <summary>Todos os processos do app.</summary>
    public List<int> Pids { get; init; } = new();
    /// <summary>
    /// The title defaults to empty so that unset values are never null.
    /// </summary>
    public string Titulo { get; init; } = "";
}
