using System.Threading;

namespace DalnoRo;

/// <summary>Uma cópia do programa por vez: um mutex com nome segura a vez, e um evento com nome
/// deixa a segunda cópia acordar a primeira antes de fechar.</summary>
public static class InstanciaUnica
{
    private const string Nome = @"Local\DalnoRo.Stream";
    private static Mutex? _mutex;   // segurado pela vida do processo
    private static readonly EventWaitHandle Acordar = new(false, EventResetMode.AutoReset, Nome + ".acordar");

    /// <summary>true quando nenhuma outra cópia está rodando.</summary>
    public static bool Tomar()
    {
        _mutex = new Mutex(true, Nome, out bool primeira);
        return primeira;
    }

    public static void AcordarOutra()
    {
        try { Acordar.Set(); } catch { }
    }

    /// <summary>Chama <paramref name="acao"/> (numa thread de fundo) a cada vez que outra cópia pede pra acordar esta.</summary>
    public static void AoAcordar(Action acao) =>
        new Thread(() => { while (Acordar.WaitOne()) acao(); }) { IsBackground = true, Name = "acordar" }.Start();
}
