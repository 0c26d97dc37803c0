/*
 * Tests the code that talks to the site over HTTP, each against a ServidorLocal: update lookup in
 * Atualizacao, log upload in EnvioLog, the public room lookup in Salas and the browser login in
 * LoginSite. The class is in the "Ambiente" collection because it sets DALNORO_SITE and PATH.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using DalnoRo.Nucleo;

namespace Nucleo.Tests;

[Collection("Ambiente")]
public class SiteTests
{
    /// <summary>
    /// Keeps the current minor and build and shifts the major by somaMajor, so 1 gives a newer
    /// version and 0 the current one.
    /// </summary>
    static string Versao(int somaMajor) => $"{Atualizacao.Atual.Major + somaMajor}.{Atualizacao.Atual.Minor}.{Atualizacao.Atual.Build}";

    [Fact]
    public async Task ProcurarNova_acha_so_versao_maior_e_ServidorExige_a_minima()
    {
        string json = "";
        // The lambda reads json as each request arrives, so reassigning it changes the next
        // answer.
        using var site = new ServidorLocal(c => c == "/versao.json" ? (200, json) : (404, ""));

        // A higher version comes back with its notes and size; with no "minima" field
        // ServidorExige gives null.
        json = $"{{\"versao\":\"{Versao(1)}\",\"novidades\":\"mais rapido\",\"exeBytes\":123}}";
        var nova = await Atualizacao.ProcurarNova();
        Assert.Equal(Versao(1), nova!.Versao);
        Assert.Equal("mais rapido", nova.Novidades);
        Assert.Equal(123, nova.ExeBytes);
        Assert.Null(await Atualizacao.ServidorExige());

        // The leading byte-order mark must be tolerated; an equal version is not new, while a
        // minimum above the current version is returned.
        json = $"\uFEFF{{\"versao\":\"{Versao(0)}\",\"minima\":\"{Versao(1)}\"}}";
        Assert.Null(await Atualizacao.ProcurarNova());
        Assert.Equal(Versao(1), await Atualizacao.ServidorExige());
    }

    [Fact]
    public async Task EnvioLog_chega_ao_servidor_e_sem_servidor_devolve_false()
    {
        using (var site = new ServidorLocal(c => c == "/diag-app/log" ? (200, "ok") : (404, "")))
        {
            // Each call makes one request with canal and motivo in the query; an empty channel is
            // sent as "sem-canal".
            Assert.True(await EnvioLog.EnviarAsync("joao", "manual", "1.2.3", false));
            var (caminho, consulta, _) = Assert.Single(site.Pedidos);
            Assert.Contains("canal=joao", consulta);
            Assert.Contains("motivo=manual", consulta);
            Assert.True(await EnvioLog.EnviarAsync("", "pedido", "1.2.3", false));
            Assert.Contains("canal=sem-canal", site.Pedidos[1].Consulta);
        }
        // A port just released by PortaLivre has nothing listening, so the upload returns false
        // instead of throwing.
        Environment.SetEnvironmentVariable("DALNORO_SITE", "http://127.0.0.1:" + ServidorLocal.PortaLivre());
        try { Assert.False(await EnvioLog.EnviarAsync("joao", "manual", "1.2.3", false)); }
        finally { Environment.SetEnvironmentVariable("DALNORO_SITE", null); }
    }

    [Fact]
    public async Task TemSalaAsync_pergunta_as_salas_publicas()
    {
        using var site = new ServidorLocal(c => c == "/salas/publicas" ? (200, "{\"salas\":[{\"slug\":\"joao\"},{\"slug\":\"ana\"}]}") : (404, ""));
        // "Joao" matches the slug "joao", so the lookup ignores case.
        Assert.True(await Salas.TemSalaAsync("Joao"));
        Assert.False(await Salas.TemSalaAsync("maria"));
    }

    [Fact]
    public async Task LoginSite_EntrarAsync_nao_espera_o_prazo_numa_conexao_parada()
    {
        // o "navegador": um xdg-open no PATH que só anota a URL
        var pasta = Directory.CreateTempSubdirectory().FullName;
        var anotada = Path.Combine(pasta, "url");
        var abridor = Path.Combine(pasta, "xdg-open");
        // Writing a temp name and renaming means the polling loop never reads a half-written URL.
        File.WriteAllText(abridor, $"#!/bin/sh\necho \"$1\" > '{anotada}.tmp' && mv '{anotada}.tmp' '{anotada}'\n");
        File.SetUnixFileMode(abridor, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        // Prepending the folder puts the fake xdg-open ahead of any real one.
        Environment.SetEnvironmentVariable("PATH", pasta + ":" + path);
        try
        {
            // The site answers "/salas/eu" with an empty object and 404 elsewhere.
            using var site = new ServidorLocal(c => c == "/salas/eu" ? (200, "{}") : (404, ""));
            var login = LoginSite.EntrarAsync(_ => { });
            while (!File.Exists(anotada)) await Task.Delay(50);
            // The opened URL carries the local callback port and the estado value the POST must
            // echo.
            var q = LoginSite.LerForm(new Uri(File.ReadAllText(anotada).Trim()).Query.TrimStart('?'));
            int porta = int.Parse(q["porta"]);

            // The idle connection opens first; the login must still serve the POST on the second
            // one instead of waiting on it.
            using var parada = new TcpClient();      // pré-conexão do navegador: não manda nada
            await parada.ConnectAsync(IPAddress.Loopback, porta);
            using var post = new TcpClient();
            await post.ConnectAsync(IPAddress.Loopback, porta);
            var corpo = $"estado={q["estado"]}&token=tk1&nome=Joao";
            await post.GetStream().WriteAsync(Encoding.ASCII.GetBytes(
                $"POST /sessao HTTP/1.1\r\nHost: x\r\nContent-Length: {corpo.Length}\r\n\r\n{corpo}"));

            // Fails if the login has not finished within 30 s.
            Assert.Same(login, await Task.WhenAny(login, Task.Delay(TimeSpan.FromSeconds(30))));
            var r = await login;
            Assert.True(r.Ok, r.Erro);
            Assert.Equal(("tk1", "Joao"), (r.Sessao.Token, r.Sessao.Nome));
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }
}
