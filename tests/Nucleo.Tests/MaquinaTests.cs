/*
 * Tests the pure helpers behind the machine diagnostics: the JSON report from Diagnostico.Montar,
 * the Maquina parsers for the Windows name, GPU driver version and ffmpeg banner, the
 * encoder-probe verdict, adapter choice by vendor, and process-tree pruning. No test here touches
 * environment variables, so the class stays outside the "Ambiente" collection.
 */
using System.Globalization;
using System.Text.Json;
using DalnoRo.Nucleo;

namespace Nucleo.Tests;

public class MaquinaTests
{
    [Fact]
    public void Diagnostico_Montar_deixa_de_fora_os_nulos_e_leva_a_maquina()
    {
        // The null entry is left out of the JSON rather than written as null, while the other
        // entries are flattened into the root next to tipo and canal.
        var dados = new Dictionary<string, object> { ["encoder"] = "nvenc", ["detalhe"] = null! };
        using var j = JsonDocument.Parse(Diagnostico.Montar("falha", "joao", dados, new Perfil { Cpu = "Ryzen" }));
        var r = j.RootElement;
        Assert.Equal(("falha", "joao", "nvenc"), (r.GetProperty("tipo").GetString(), r.GetProperty("canal").GetString(), r.GetProperty("encoder").GetString()));
        Assert.False(r.TryGetProperty("detalhe", out _));
        Assert.Equal("Ryzen", r.GetProperty("maquina").GetProperty("cpu").GetString());
        // With null channel, data and profile, canal is still written as an empty string and the
        // maquina object is left out.
        using var sem = JsonDocument.Parse(Diagnostico.Montar("fim", null!, null, null));
        Assert.Equal("", sem.RootElement.GetProperty("canal").GetString());
        Assert.False(sem.RootElement.TryGetProperty("maquina", out _));
        // a hora vai em ISO 8601 mesmo numa máquina com calendário budista (th-TH)
        var antes = CultureInfo.CurrentCulture;
        // Thai culture defaults to the Buddhist calendar, whose year runs ahead of the Gregorian
        // one, so a culture-sensitive format would fail the year check; the finally block restores
        // the culture for later tests.
        CultureInfo.CurrentCulture = new CultureInfo("th-TH");
        try
        {
            using var tai = JsonDocument.Parse(Diagnostico.Montar("app", "joao", null, null));
            var quando = DateTime.ParseExact(tai.RootElement.GetProperty("quando").GetString()!, "yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
            Assert.Equal(DateTime.UtcNow.Year, quando.Year);
        }
        finally { CultureInfo.CurrentCulture = antes; }
    }

    [Fact]
    public void Maquina_nome_do_windows_driver_nvidia_e_versao_do_ffmpeg()
    {
        // Build 22631 gives a Windows 11 name even when the stored name says Windows 10, with the
        // display version appended; 19045 with an empty display version keeps the stored name.
        Assert.Equal("Windows 11 Pro 23H2", Maquina.NomeWindows(22631, "23H2", "Windows 10 Pro"));
        Assert.Equal("Windows 10 Home", Maquina.NomeWindows(19045, "", "Windows 10 Home"));
        // The last two groups "15" and "5161" join to "155161", whose last five digits "55161"
        // become "551.61"; with only three groups the result is "".
        Assert.Equal("551.61", Maquina.VersaoNvidia("32.0.15.5161"));
        Assert.Equal("", Maquina.VersaoNvidia("32.0.15"));
        // Only the token after "ffmpeg version " is kept; a null banner gives "".
        Assert.Equal("8.1-essentials_build-www.gyan.dev", Maquina.PrimeiraLinhaVersao("ffmpeg version 8.1-essentials_build-www.gyan.dev Copyright (c) 2000-2025 the FFmpeg developers"));
        Assert.Equal("", Maquina.PrimeiraLinhaVersao(null));
    }

    [Fact]
    public void SondaEncoder_le_o_json_e_resume_o_veredito()
    {
        var falhou = SondaEncoder.Ler("{\"completa\":true,\"placas\":[{\"nome\":\"NVIDIA GeForce\",\"ok\":false,\"etapa\":\"ativar NVENC\",\"erro\":\"E_FAIL\"}]}");
        Assert.True(SondaEncoder.NenhumaFunciona(falhou!));
        Assert.Equal("NVIDIA GeForce: falhou em 'ativar NVENC' (E_FAIL)", SondaEncoder.Resumo(falhou!));

        // A round trip through Serializar and Ler, so the names written match the names read.
        var ok = SondaEncoder.Ler(SondaEncoder.Serializar(new SondaResultado
        {
            Completa = true,
            Placas = { new SondaPlaca { Nome = "Intel", Ok = true, Escolhido = "QSV", Ms = 12 } },
        }));
        Assert.False(SondaEncoder.NenhumaFunciona(ok!));
        Assert.Equal("Intel: ok (QSV, 12 ms)", SondaEncoder.Resumo(ok!));

        // An incomplete run never counts as "none works", even with a failed card, and its summary
        // shows only the run's error; unparsable text gives null.
        var incompleta = SondaEncoder.Ler("{\"completa\":false,\"erro\":\"travou\",\"placas\":[{\"ok\":false}]}");
        Assert.False(SondaEncoder.NenhumaFunciona(incompleta!));
        Assert.Equal("sondagem incompleta (travou)", SondaEncoder.Resumo(incompleta!));
        Assert.Null(SondaEncoder.Ler("lixo"));
    }

    [Fact]
    public void EncoderDaPlaca_acha_o_adaptador_pelo_vendor()
    {
        // Ids match with or without the VEN_ prefix and in either case, returning the first
        // matching index; null entries are skipped and vendor 0 gives -1.
        Assert.Equal(1, EncoderDaPlaca.Escolher(new[] { "VEN_8086", "VEN_10DE" }, 0x10DE));
        Assert.Equal(0, EncoderDaPlaca.Escolher(new[] { "10de" }, 0x10DE));
        Assert.Equal(-1, EncoderDaPlaca.Escolher(new[] { "VEN_1002", null }, 0x10DE));
        Assert.Equal(-1, EncoderDaPlaca.Escolher(new[] { "VEN_10DE" }, 0));
    }

    [Fact]
    public void Sistema_SoRaizes_poda_os_filhos_do_mesmo_app()
    {
        // 11 and 12 descend from 10, which is also listed, so only 10 and 20 remain.
        var pai = new Dictionary<int, int> { [10] = 1, [11] = 10, [12] = 11, [20] = 1 };
        Assert.Equal(new[] { 10, 20 }, Sistema.SoRaizes(new[] { 10, 11, 12, 20 }, pai));
        // In the 11/12 parent cycle neither is dropped and the call still returns; with no parent
        // data every process is a root.
        Assert.Equal(new[] { 11, 12 }, Sistema.SoRaizes(new[] { 11, 12 }, new Dictionary<int, int> { [11] = 12, [12] = 11 }));
        Assert.Equal(new[] { 11, 12 }, Sistema.SoRaizes(new[] { 11, 12 }, new Dictionary<int, int>()));
    }
}
