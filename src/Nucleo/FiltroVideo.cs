namespace DalnoRo.Nucleo;

/// <summary>A cadeia de filtro (-filter_complex) da captura de vídeo pelo ffmpeg.</summary>
public static class FiltroVideo
{
    /// <summary>Captura antiga (ddagrab, depois do -init_hw_device d3d11va), com o mouse, sem rótulo de
    /// saída no fim. HDR: captura FP16 e tone mapping na placa, e o quadro desce já em SDR. pelaCpu: o
    /// quadro desce pra CPU em BGRA pro encoder que não recebe da placa.</summary>
    public static string Montar(int monitor, int fps, bool compat, bool hdr, bool pelaCpu)
    {
        string f = $"ddagrab=output_idx={monitor}:framerate={fps}:draw_mouse=1";
        // o ffmpeg de compatibilidade é antigo: nada de FP16 nem libplacebo nele
        if (hdr && !compat)
            return f + ":output_fmt=rgbaf16,hwmap=derive_device=vulkan,"
                     + "libplacebo=tonemapping=auto:colorspace=bt709:color_primaries=bt709:color_trc=bt709:range=tv:format=nv12,"
                     + "hwdownload,format=nv12";
        return pelaCpu ? f + ",hwdownload,format=bgra" : f;
    }

    /// <summary>Captura nova (filtro gfxcapture no HMONITOR), terminando no rótulo [v].</summary>
    public static string MontarGfx(long hmon, bool pelaCpu) =>
        $"gfxcapture=hmonitor={hmon}:capture_cursor=1:max_framerate=60" + (pelaCpu ? ",hwdownload,format=bgra" : "") + "[v]";
}
