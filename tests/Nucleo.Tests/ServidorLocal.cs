/*
 * Gives the site-facing tests a real HTTP endpoint: the constructor binds a free loopback port,
 * starts a background loop that serves requests one at a time, and points DALNORO_SITE at it so
 * the code under test calls it; Dispose clears the variable and closes the listener.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Nucleo.Tests;

/// <summary>Servidor HTTP de teste em 127.0.0.1 (porta livre): responde pelo caminho e guarda os pedidos.
/// Aponta DALNORO_SITE pra ele enquanto existe.</summary>
sealed class ServidorLocal : IDisposable
{
    readonly HttpListener _escuta = new();
    public string Url { get; }
    /// <summary>
    /// Filled by the serving loop under a lock on the list itself; each entry keeps the path, the
    /// unescaped query with its leading "?" and the body.
    /// </summary>
    public List<(string Caminho, string Consulta, string Corpo)> Pedidos { get; } = new();

    public ServidorLocal(Func<string, (int Status, string Texto)> responder)
    {
        Url = "http://127.0.0.1:" + PortaLivre();
        _escuta.Prefixes.Add(Url + "/");
        _escuta.Start();
        // Fire-and-forget loop; closing the listener makes GetContextAsync throw, which ends it.
        _ = Task.Run(async () =>
        {
            while (_escuta.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _escuta.GetContextAsync(); } catch { return; }
                using var leitor = new StreamReader(ctx.Request.InputStream);
                var corpo = await leitor.ReadToEndAsync();
                var caminho = ctx.Request.Url!.AbsolutePath;
                lock (Pedidos) Pedidos.Add((caminho, Uri.UnescapeDataString(ctx.Request.Url.Query), corpo));
                // The responder sees only the path; Content-Length is set from the UTF-8 byte
                // count before the body is written.
                var (status, texto) = responder(caminho);
                var bytes = Encoding.UTF8.GetBytes(texto);
                ctx.Response.StatusCode = status;
                ctx.Response.ContentLength64 = bytes.Length;
                await ctx.Response.OutputStream.WriteAsync(bytes);
                ctx.Response.Close();
            }
        });
        // Set only after Start, so a client that reads the variable finds the server already
        // listening.
        Environment.SetEnvironmentVariable("DALNORO_SITE", Url);
    }

    public static int PortaLivre()
    {
        // Port 0 lets the system pick a free port, which is read back and released; SiteTests also
        // uses this to get a port with nothing listening.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int p = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return p;
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("DALNORO_SITE", null);
        _escuta.Close();
    }
}

/// <summary>Os testes que mexem em variáveis de ambiente (DALNORO_SITE, XDG_DATA_HOME) não rodam ao mesmo tempo.</summary>
[CollectionDefinition("Ambiente", DisableParallelization = true)]
public sealed class ColecaoAmbiente { }
