/*
 * Tests the text and byte work that links the app to the site: commands read by Ponte, PCM packets
 * for the site, login form decoding, stream-code parsing in Salas and the viewer report in
 * Reporte. No case needs a server.
 */
using System.Text.Json;
using DalnoRo.Nucleo;

namespace Nucleo.Tests;

public class SalaTests
{
    /// <summary>
    /// A 64-character key; the cases below show a short key such as "curta" is refused.
    /// </summary>
    static readonly string Chave = "0123456789abcdef0123456789ABCDEF0123456789abcdef0123456789abcdef";

    [Fact]
    public void Ponte_le_os_comandos_do_site_e_recusa_o_que_nao_serve()
    {
        // Type, action and channel come back lower-cased and the channel trimmed; the screen value
        // 40 comes back null while the message is still accepted.
        var m = Ponte.Ler($"{{\"tipo\":\"TELA\",\"acao\":\"Iniciar\",\"canal\":\" Joao \",\"chave\":\"{Chave}\",\"tela\":40,\"audio\":{{\"discord\":false}}}}");
        Assert.NotNull(m);
        Assert.Equal(("tela", "iniciar", "joao"), (m!.Tipo, m.Acao, m.Canal));
        Assert.Null(m.Tela);
        Assert.False(m.Audio!["discord"]);
        Assert.Null(Ponte.Ler("{\"tipo\":\"tela\",\"acao\":\"iniciar\",\"canal\":\"joao\",\"chave\":\"curta\"}"));
        // An "abrir" command survives only with an https URL like the next one; a file URL makes
        // Ler return null.
        Assert.Null(Ponte.Ler("{\"tipo\":\"abrir\",\"url\":\"file:///c:/windows\"}"));
        Assert.NotNull(Ponte.Ler("{\"tipo\":\"abrir\",\"url\":\"https://stream.dalnoro.com/x\"}"));
        Assert.Null(Ponte.Ler("nao e json"));

        // Off air, or with no channel, the canal field is left out.
        Assert.Equal("{\"tipo\":\"tela\",\"noAr\":true,\"canal\":\"joao\"}", Ponte.MsgTela(true, "joao"));
        Assert.Equal("{\"tipo\":\"tela\",\"noAr\":false}", Ponte.MsgTela(false, null));
    }

    [Fact]
    public void AudioParaSite_Pacote_limita_e_escreve_int16_LE()
    {
        // 960 stereo frames of 4-byte floats; only the first three samples are set and the rest
        // stay zero.
        var floats = new byte[960 * 2 * 4];
        BitConverter.GetBytes(1.5f).CopyTo(floats, 0);
        BitConverter.GetBytes(-2f).CopyTo(floats, 4);
        BitConverter.GetBytes(0.5f).CopyTo(floats, 8);
        using var j = JsonDocument.Parse(AudioParaSite.Pacote(floats, 0));
        Assert.Equal("pcm", j.RootElement.GetProperty("tipo").GetString());
        var pcm = Convert.FromBase64String(j.RootElement.GetProperty("d").GetString()!);
        Assert.Equal(960 * 2 * 2, pcm.Length);
        // 1.5 is clamped to 32767 and -2 to -32767, not -32768; 0.5 × 32767 = 16383.5 rounds to
        // 16384; the fourth sample stays 0.
        Assert.Equal(32767, BitConverter.ToInt16(pcm, 0));
        Assert.Equal(-32767, BitConverter.ToInt16(pcm, 2));
        Assert.Equal(16384, BitConverter.ToInt16(pcm, 4));
        Assert.Equal(0, BitConverter.ToInt16(pcm, 6));
    }

    [Fact]
    public void LoginSite_LerForm_decodifica_os_campos()
    {
        // %2B decodes to "+", "+" to a space and %C3%A3 as UTF-8; a key without "=" maps to an
        // empty string.
        var f = LoginSite.LerForm("estado=abc&token=t%2B1&nome=Jo%C3%A3o+Silva&vazio&=x");
        Assert.Equal("abc", f["estado"]);
        Assert.Equal("t+1", f["token"]);
        Assert.Equal("João Silva", f["nome"]);
        Assert.Equal("", f["vazio"]);
        Assert.Empty(LoginSite.LerForm(""));
    }

    [Fact]
    public void Salas_LerCodigo_url_do_obs_canal_chave_e_so_a_chave()
    {
        // From an SRT URL slug and key come from the streamid; "canal:chave" is trimmed and
        // lower-cased; a bare key gives a null slug; a short key fails.
        Assert.True(Salas.LerCodigo($"srt://x:8890?streamid=publish:live/joao:joao:{Chave}&pkt_size=1316", out var slug, out var chave));
        Assert.Equal(("joao", Chave), (slug, chave));
        Assert.True(Salas.LerCodigo($" Joao:{Chave} ", out slug, out chave));
        Assert.Equal(("joao", Chave), (slug, chave));
        Assert.True(Salas.LerCodigo(Chave, out slug, out chave));
        Assert.Equal((null, Chave), (slug, chave));
        Assert.False(Salas.LerCodigo("joao:abc123", out _, out _));
        Assert.False(Salas.LerCodigo("", out _, out _));
    }

    [Fact]
    public void Reporte_viewers_niveis_e_pedido_de_log()
    {
        // Viewers are found by channel name; a missing channel or broken JSON gives -1.
        var json = "{\"canais\":[{\"nome\":\"ana\",\"viewers\":9},{\"nome\":\"joao\",\"viewers\":3,\"viewersHd\":1,\"viewersMedio\":2}]}";
        Assert.Equal(3, Reporte.ViewersDe(json, "joao"));
        Assert.Equal(-1, Reporte.ViewersDe(json, "maria"));
        Assert.Equal(-1, Reporte.ViewersDe("{quebrado", "joao"));
        // A missing level reads as 0, but a channel with no level fields, like ana, gives null;
        // PediuLog is true only for a JSON true, not the string "true" or non-JSON text.
        Assert.Equal(new Reporte.Niveis(1, 2, 0), Reporte.NiveisDe(json, "joao"));
        Assert.Null(Reporte.NiveisDe(json, "ana"));
        Assert.True(Reporte.PediuLog("{\"pedirLog\":true}"));
        Assert.False(Reporte.PediuLog("{\"pedirLog\":\"true\"}"));
        Assert.False(Reporte.PediuLog("lixo"));
    }
}
