namespace DalnoRo.Nucleo;

/// <summary>Saída leve do simulcast: a mesma cadeia de filtro e o mesmo encoder do mix HD,
/// com decimador à frente e 540p/900 kbps na saída.</summary>
public static class Simulcast
{
    public const int Kbps = 900;
    public const int Altura = 540;
    public const int Fps = 30;
    /// <summary>
    /// Canal("aula") gives "aula__leve".
    /// </summary>
    public const string Sufixo = "__leve";
    public const string RotuloHd = "[vhd]";
    public const string RotuloLeve = "[leve]";

    public static string Canal(string canal) => canal + Sufixo;

    /// <summary>Args de HWACCEL de entrada da fonte nativa (antes do -i): com NVENC o quadro fica
    /// na placa e o decimador vira scale_cuda; com qualquer outro encoder usa d3d11va.</summary>
    public static IEnumerable<string> HwaccelNativa(string encId) => encId == "nvenc"
        ? new[] { "-hwaccel", "cuda", "-hwaccel_output_format", "cuda" }
        : new[] { "-hwaccel", "d3d11va" };

    /// <summary>Decimador da fonte nativa até o rótulo leve.</summary>
    public static string FiltroNativa(string encId) => encId == "nvenc"
        ? "[0:v]scale_cuda=w=-2:h=" + Altura + RotuloLeve
        : "[0:v]fps=" + Fps + ",scale=-2:" + Altura + ":flags=fast_bilinear" + RotuloLeve;

    /// <summary>Acrescenta a saída leve ao filtro do mix, que passa a terminar em [vhd] e [leve].
    /// hwdownload à frente quando o quadro está na placa.</summary>
    public static string Anexar(string filtro, bool quadroNaPlaca)
    {
        if (string.IsNullOrEmpty(filtro)) throw new ArgumentException("cadeia vazia");
        // Cadeia terminada em [v]: o rótulo sai antes do split.
        if (filtro.EndsWith("[v]", StringComparison.Ordinal)) filtro = filtro[..^"[v]".Length];
        // CPU scaling needs the frame in system memory, so it is downloaded first.
        var dl = quadroNaPlaca ? "hwdownload,format=bgra,format=nv12," : "";
        return filtro + ",split=2[vhd][vl];[vl]" + dl + "fps=" + Fps + ",scale=-2:" + Altura + ":flags=fast_bilinear" + RotuloLeve;
    }

    /// <summary>Args do encoder de vídeo do stream leve (mesmo perfil do HD, taxa e tamanho menores).</summary>
    public static IEnumerable<string> ArgsVideo(Encoder enc, bool compat)
    {
        yield return "-c:v";
        yield return enc.Codec;
        foreach (var a in enc.Args) yield return a;
        // -forced_idr is added only for AMF outside compat mode.
        if (enc.Id == "amf" && !compat) { yield return "-forced_idr"; yield return "1"; }
        yield return "-b:v"; yield return Kbps + "k";
        yield return "-maxrate"; yield return Kbps + "k";
        // The buffer is twice the rate: 1800k.
        yield return "-bufsize"; yield return 2 * Kbps + "k";
        // The GOP equals Fps, giving one keyframe per second at 30 fps.
        yield return "-g"; yield return Fps.ToString();
        yield return "-r"; yield return Fps.ToString();
        yield return "-fps_mode"; yield return "cfr";
    }
}
