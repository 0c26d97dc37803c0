/*
 * Tests the pure pieces of the capture and streaming pipeline: ffmpeg filter strings and the
 * simulcast split, parsing of ffmpeg log and progress lines, start alignment of the audio stream,
 * the queue servo step, the bitrate pilot's scripted run, quality levels, and SDP and H.264
 * helpers for WebRTC.
 */
using DalnoRo.Audio;
using DalnoRo.Nucleo;

namespace Nucleo.Tests;

public class TransmissaoTests
{
    [Fact]
    public void FiltroVideo_ddagrab_sem_rotulo_e_o_que_cpu_e_hdr_mudam()
    {
        // The last flag appends a BGRA download to the same GPU string; the HDR flag adds rgbaf16
        // output, tonemapping and a download, and the third flag drops rgbaf16 even with HDR set.
        var gpu = FiltroVideo.Montar(1, 120, false, false, false);
        Assert.Equal("ddagrab=output_idx=1:framerate=120:draw_mouse=1", gpu);
        var cpu = FiltroVideo.Montar(1, 120, false, false, true);
        Assert.StartsWith(gpu, cpu);
        Assert.EndsWith("hwdownload,format=bgra", cpu);
        var hdr = FiltroVideo.Montar(0, 60, false, true, false);
        Assert.Contains("output_fmt=rgbaf16", hdr);
        Assert.Contains("tonemapping", hdr);
        Assert.Contains("hwdownload", hdr);
        Assert.DoesNotContain("rgbaf16", FiltroVideo.Montar(0, 60, true, true, false));
        // No output carries a "[" label, leaving the caller to attach one.
        Assert.DoesNotContain("[", gpu + cpu + hdr);
        // o MontarComando cola [vhd] pro WebRTC, e o simulcast cola o split
        Assert.EndsWith("draw_mouse=1,split=2[vhd][vl];[vl]hwdownload,format=bgra,format=nv12,fps=30,scale=-2:540:flags=fast_bilinear[leve]",
            Simulcast.Anexar(gpu, true));
    }

    [Fact]
    public void FiltroVideo_gfx_termina_em_v_e_o_simulcast_troca_o_rotulo()
    {
        var gfx = FiltroVideo.MontarGfx(65537, false);
        Assert.StartsWith("gfxcapture=hmonitor=65537:", gfx);
        Assert.EndsWith("[v]", gfx);
        Assert.DoesNotContain("hwdownload", gfx);
        var cpu = FiltroVideo.MontarGfx(65537, true);
        Assert.EndsWith(",hwdownload,format=bgra[v]", cpu);
        // Anexar strips the chain's own [v] label before the split, and false adds no second
        // hwdownload to a string already downloaded; an empty filter throws.
        var simul = Simulcast.Anexar(cpu, false);
        Assert.DoesNotContain("[v]", simul);
        Assert.EndsWith("format=bgra,split=2[vhd][vl];[vl]fps=30,scale=-2:540:flags=fast_bilinear[leve]", simul);
        Assert.Throws<ArgumentException>(() => Simulcast.Anexar("", false));
    }

    [Fact]
    public void VigiaFormato_le_as_linhas_do_ffmpeg()
    {
        var v = new VigiaFormato();
        // Progress lines and ordinary capture messages are not errors; a format-conversion error
        // and "Error reinitializing filters!" return true.
        Assert.False(v.Linha("frame=  120 fps= 60 q=23.0 size=    1024kB time=00:00:02.00 bitrate=4194.3kbits/s speed=1.00x"));
        Assert.False(v.Linha("[Parsed_gfxcapture_0 @ 000001d2] Capturing monitor at 1920x1080"));
        Assert.False(v.CapturaNovaFalhou);
        Assert.True(v.Linha("[graph 0 @ 0000021c] Impossible to convert between the formats supported by the filter 'Parsed_ddagrab_0' and the filter 'auto_scale_0'"));
        Assert.True(v.Linha("Error reinitializing filters!"));
        // A missing gfxcapture filter returns false from Linha but sets CapturaNovaFalhou.
        Assert.False(v.Linha("[AVFilterGraph @ 000002a1] No such filter: 'gfxcapture'"));
        Assert.True(v.CapturaNovaFalhou);
    }

    [Fact]
    public void SaidaAlinhada_passa_a_primeira_corta_ate_alinhar_e_depois_passa_tudo()
    {
        var destino = new MemoryStream();
        var s = new SaidaAlinhada(destino);
        // The first write passes; the next 1 s and 0.5 s of 8-byte stereo float frames are cut, so
        // CorteMs is 1000 + 500 = 1500; after AlinharAgora writes pass straight through and
        // CorteMs stays.
        s.Write(new byte[100]);
        s.Write(new byte[48000 * 8]);          // 1 s de float estéreo
        s.Write(new byte[48000 * 4]);
        Assert.Equal(100, destino.Length);
        Assert.Equal(1500, s.CorteMs);
        s.AlinharAgora();
        s.Write(new byte[50]);
        Assert.Equal(150, destino.Length);
        Assert.Equal(1500, s.CorteMs);
    }

    [Fact]
    public void Servo_pula_repete_ou_passa_pelo_nivel_da_fila()
    {
        // A 48000 queue level gives 1, an empty queue -1 and 1440 gives 0, read by the test name
        // as skip, repeat and pass.
        Assert.Equal(1, Captura.Passo(48000));
        Assert.Equal(-1, Captura.Passo(0));
        Assert.Equal(0, Captura.Passo(1440));
    }

    [Fact]
    public void PilotoTeste_desce_no_aperto_e_sobe_depois_que_curou()
    {
        var r = PilotoTeste.Rodar();
        int aperto = r.IndexOf("--- banda saturada"), recuperou = r.IndexOf("--- recuperou"), curou = r.IndexOf("--- curou de vez");
        Assert.True(aperto >= 0 && recuperou > aperto && curou > recuperou);
        // DESCE must appear between the saturation and recovery markers, and SOBE after the last
        // marker.
        Assert.Contains("DESCE", r[aperto..recuperou]);
        Assert.Contains("SOBE", r[curou..]);
    }

    [Fact]
    public void NiveisQualidade_valor_desconhecido_legado_chao_e_tamanho()
    {
        // Unknown values fall back to 1080p60, the legacy "15000k" maps to original60, and
        // matching ignores case.
        Assert.Equal("1080p60", NiveisQualidade.De("qualquer").Valor);
        Assert.Equal("original60", NiveisQualidade.De("15000k").Valor);
        Assert.Equal("720p30", NiveisQualidade.De("720P30").Valor);
        Assert.Equal(1500, NiveisQualidade.ChaoKbps(NiveisQualidade.De("720p30")));
        Assert.Equal(2500, NiveisQualidade.ChaoKbps(NiveisQualidade.De("original60")));
        // 1366×768 scaled to height 720 gives 1366·720/768 ≈ 1280.6, output as 1280; height 0
        // keeps the source size with the odd 767 brought down to 766.
        Assert.Equal((1280, 720), NiveisQualidade.TamanhoSaida(1366, 768, 720));
        Assert.Equal((1366, 766), NiveisQualidade.TamanhoSaida(1366, 767, 0));
    }

    [Fact]
    public void StatsFfmpeg_le_frame_e_tempo_e_ve_imagem_parada()
    {
        // time=00:01:02.50 is 60 + 2.5 = 62.5 s; a line without these fields returns false.
        Assert.True(StatsFfmpeg.Ler("frame= 1234 fps= 60 q=23.0 size=  9000kB time=00:01:02.50 bitrate=1179.6kbits/s speed=1x", out var frame, out var tempo));
        Assert.Equal((1234L, 62.5), (frame, tempo));
        Assert.False(StatsFfmpeg.Ler("Press [q] to stop", out _, out _));
        // The pairs bracket the limits: with frames, 5.0 against 3.9 counts as frozen and 4.5 does
        // not; with zero frames, 3.0 counts and 2.0 does not.
        Assert.True(StatsFfmpeg.ImagemParada(10, 5.0, 3.9));
        Assert.False(StatsFfmpeg.ImagemParada(10, 4.5, 3.9));
        Assert.False(StatsFfmpeg.ImagemParada(0, 2.0, 0));
        Assert.True(StatsFfmpeg.ImagemParada(0, 3.0, 0));
    }

    [Fact]
    public void Transporte_nack_no_sdp_e_quadro_chave()
    {
        var sdp = "v=0\r\nm=video 9 UDP/TLS/RTP/SAVPF 96\r\na=rtpmap:96 H264/90000\r\na=rtcp-fb:96 nack\r\na=rtpmap:111 opus/48000/2\r\n";
        // "nack pli" is inserted right after the H.264 rtpmap and the plain nack line stays
        // exactly once; the opus payload gets no feedback line, and every newline keeps its "\r".
        var r = Transporte.ComNack(sdp);
        Assert.Contains("a=rtpmap:96 H264/90000\r\na=rtcp-fb:96 nack pli\r\n", r);
        Assert.Single(r.Split("\r\n"), l => l == "a=rtcp-fb:96 nack");
        Assert.DoesNotContain("a=rtcp-fb:111", r);
        Assert.Equal(r.Split("\r\n").Length, r.Split('\n').Length);

        // The low five bits of the first byte give the NAL type: 0x65 is 5 (IDR); 0x7C is 28
        // (FU-A), where 0x85 has the start bit and type 5 but 0x05 lacks the start bit; 0x78 is 24
        // (STAP-A), whose first unit after the two-byte size begins 0x67, type 7 (SPS); 0x41 is 1,
        // an ordinary slice.
        Assert.True(Transporte.ComecaQuadroChave(new byte[] { 0x65, 0x88 }));              // IDR
        Assert.True(Transporte.ComecaQuadroChave(new byte[] { 0x7C, 0x85 }));              // FU-A início de IDR
        Assert.False(Transporte.ComecaQuadroChave(new byte[] { 0x7C, 0x05 }));             // FU-A do meio
        Assert.True(Transporte.ComecaQuadroChave(new byte[] { 0x78, 0x00, 0x02, 0x67, 0x42 })); // STAP-A com SPS
        Assert.False(Transporte.ComecaQuadroChave(new byte[] { 0x41, 0x9A }));
    }
}
