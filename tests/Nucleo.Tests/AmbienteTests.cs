using DalnoRo.Nucleo;

namespace Nucleo.Tests;

/// <summary>
/// Sets XDG_DATA_HOME, which is process-wide, so it must share the Ambiente collection and never
/// run alongside the other tests that change it.
/// </summary>
[Collection("Ambiente")]
public class AmbienteTests
{
    [Fact]
    public void Slug_tira_acento_e_junta_o_resto_em_hifen()
    {
        Assert.Equal("joao-silva", Ambiente.Slug("  João   Silva! "));
        Assert.Equal("", Ambiente.Slug("!!! ??"));
        // Slug cuts its output at 64 characters.
        Assert.Equal(64, Ambiente.Slug(new string('a', 100)).Length);
        Assert.True(Salas.SlugParece(Ambiente.Slug("Élise d'Ávila")));
    }

    [Fact]
    public void Config_e_Identidade_gravadas_voltam_iguais_e_arquivo_quebrado_nao_derruba()
    {
        var pasta = Directory.CreateTempSubdirectory("dalnoro-").FullName;
        // A fresh temp folder as XDG_DATA_HOME means the first reads find no files and get the
        // defaults.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", pasta);
        try
        {
            var vazio = Ambiente.LerConfig();
            Assert.Equal(NiveisQualidade.Padrao, vazio.Qualidade);
            Assert.Empty(vazio.Audio);
            Assert.Null(Ambiente.LerIdentidade());

            Ambiente.SalvarConfig(new() { Tela = 2, Qualidade = "720p30", Audio = new() { ["Discord"] = false, ["chrome"] = true } });
            var cfg = Ambiente.LerConfig();
            Assert.Equal(2, cfg.Tela);
            Assert.Equal("720p30", cfg.Qualidade);
            Assert.False(cfg.Audio["Discord"]);
            Assert.True(cfg.Audio["chrome"]);

            var salvo = Ambiente.SalvarIdentidade("João", "joao", true);
            var lido = Ambiente.LerIdentidade();
            Assert.Equal(("João", "joao", true), (lido!.Nome, lido.Canal, lido.DaSala));
            Assert.Equal(salvo.Canal, lido.Canal);

            // A corrupt config.json must give the default quality rather than throw.
            File.WriteAllText(Path.Combine(Ambiente.PastaDados, "config.json"), "{lixo");
            Assert.Equal(NiveisQualidade.Padrao, Ambiente.LerConfig().Qualidade);
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
            Directory.Delete(pasta, true);
        }
    }

    [Fact]
    public void MontarSrt_com_e_sem_chave()
    {
        var chave = new string('a', 64);
        var com = Transmissao.MontarSrt("joao", chave);
        Assert.StartsWith("srt://", com);
        Assert.Contains(":8890?streamid=" + Uri.EscapeDataString("publish:live/joao:joao:" + chave) + "&", com);
        var sem = Transmissao.MontarSrt("joao", "");
        Assert.Contains("streamid=" + Uri.EscapeDataString("publish:live/joao") + "&pkt_size=1316", sem);
        Assert.Contains("latency=" + Transmissao.SrtLatenciaUs, sem);
    }
}
