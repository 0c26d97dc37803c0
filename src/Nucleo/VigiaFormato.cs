namespace DalnoRo.Nucleo;

/// <summary>Lê o stderr do ffmpeg linha a linha (um por sessão): acha a recusa do quadro que veio
/// direto da placa e a falha da captura nova (gfxcapture).</summary>
public sealed class VigiaFormato
{
    /// <summary>O filtro gfxcapture não abriu nesta sessão.</summary>
    public bool CapturaNovaFalhou { get; private set; }

    /// <returns>true na linha em que o encoder recusou o formato do quadro (conversão ou reinício de filtro).</returns>
    public bool Linha(string txt)
    {
        if (string.IsNullOrEmpty(txt)) return false;
        if (txt.Contains("gfxcapture", StringComparison.OrdinalIgnoreCase)
            && (txt.Contains("fail", StringComparison.OrdinalIgnoreCase) || txt.Contains("error", StringComparison.OrdinalIgnoreCase)
                || txt.Contains("No such filter", StringComparison.OrdinalIgnoreCase)))
            CapturaNovaFalhou = true;
        return txt.Contains("Impossible to convert between the formats", StringComparison.Ordinal)
            || txt.Contains("Error reinitializing filters", StringComparison.Ordinal);
    }
}
