using System.Linq;

namespace DalnoRo.Nucleo;

/// <summary>Um nível de transmissão: o que vai pra tela do Twitch/YouTube vem deste quadro.</summary>
public sealed record Nivel(string Valor, string Rotulo, string Descricao, int Altura, int Fps, int KbpsInicial);

/// <summary>Os níveis que o app conhece. A conversão Nível → kbps está em
/// <see cref="BalancoBitrate.CalcularAlvo"/>; aqui só mora o que é de apresentação.</summary>
public static class NiveisQualidade
{
    /// <summary>O nível recomendado.</summary>
    public const string Padrao = "1080p60";

    /// <summary>
    /// Order matters: De takes index 2 for the old kbps values. Altura 0 means the monitor's own
    /// height.
    /// </summary>
    public static readonly Nivel[] Todos =
    {
        new("720p30", "720p · 30 fps", "leve — internet ou PC mais fracos", 720, 30, 2500),
        new("1080p60", "1080p · 60 fps", "recomendado", 1080, 60, 6000),
        new("original60", "Original · 60 fps", "resolução do monitor (1440p/4K) — só com fibra boa", 0, 60, 8000),
    };

    /// <summary>O nível pelo valor gravado; valor que o app não conhece cai em
    /// 1080p60 (e da seleção antiga em kbps, no que se aproxima dela).</summary>
    public static Nivel De(string? valor)
    {
        Nivel? n = Todos.FirstOrDefault(x => string.Equals(x.Valor, valor, System.StringComparison.OrdinalIgnoreCase));
        if (n is not null) return n;
        // Other unknown values, and null, fall back to Padrao.
        bool legado = valor is "10000k" or "15000k";
        return legado ? Todos[2] : Todos.First(x => x.Valor == Padrao);
    }

    /// <summary>O piso do vai e vem conforme o nível: o original e o 1080p ficam em 2500 kbps,
    /// o 720p em 1500 kbps.</summary>
    public static int ChaoKbps(Nivel n)
    {
        // Altura 0 (original) fails the > 0 test and gets 2500.
        return n.Altura is > 0 and <= 720 ? 1500 : 2500;
    }

    /// <summary>O tamanho que o quadro transmitido usa dentro do monitor:
    /// a altura do nível e a largura que mantém a proporção. Pares, como os encoders pedem.</summary>
    public static (int W, int H) TamanhoSaida(int monW, int monH, int alturaAlvo)
    {
        // A target of zero or not below the monitor keeps the monitor size, made even: 2561x1441
        // becomes 2560x1440.
        if (alturaAlvo <= 0 || alturaAlvo >= monH) return (monW & ~1, monH & ~1);
        int h = alturaAlvo & ~1;
        // For example, 1366x768 at 720 gives 1366*720/768 = 1280.6, which rounds to 1281 and is
        // made even as 1280.
        int w = (int)System.Math.Round(monW * (double)h / monH) & ~1;
        return (w, h);
    }
}
