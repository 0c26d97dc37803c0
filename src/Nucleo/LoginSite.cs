using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DalnoRo.Nucleo;

/// <summary>
/// Login com Google sem abrir webview: o app sobe um ouvidinho HTTP em
/// 127.0.0.1 (porta livre) e abre a página entrar-app.html do site no
/// navegador padrão. Depois do Google, o navegador devolve a sessão por POST
/// em /sessao no endereço local.
///
/// O app confere o próprio estado aleatório antes de aceitar a sessão.
/// </summary>
public static class LoginSite
{
    public static readonly TimeSpan Prazo = TimeSpan.FromMinutes(3);
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    public sealed class Sessao
    {
        public string Token { get; set; }
        public string Nome { get; set; }
        public string Foto { get; set; }
        public string Email { get; set; }
    }

    public sealed class Resultado
    {
        public bool Ok { get; set; }
        public string Erro { get; set; }
        public Sessao Sessao { get; set; }
    }

    public static string MontarUrl(int porta, string estado) =>
        $"{Ambiente.Link}/entrar-app.html?porta={porta}&estado={Uri.EscapeDataString(estado)}";

    public static string NovoEstado() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(24))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static bool EstadoParece(string s) =>
        !string.IsNullOrEmpty(s) && s.Length >= 16 && s.Length <= 64
        && s.All(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_');

    /// <summary>Bate no backend confirmando que o token é real.
    /// null = não deu pra saber.</summary>
    private static async Task<bool?> TokenValidoAsync(string token, CancellationToken ct)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, Ambiente.Link + "/salas/eu");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var resp = await Http.SendAsync(req, ct);
            if (resp.IsSuccessStatusCode) return true;
            if (resp.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden) return false;
            return null;
        }
        catch { return null; }
    }

    public static async Task<Resultado> EntrarAsync(Action<string> log, CancellationToken ct = default)
    {
        var r = new Resultado();
        TcpListener listener = null;
        try
        {
            listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var porta = ((IPEndPoint)listener.LocalEndpoint).Port;
            var estado = NovoEstado();
            var url = MontarUrl(porta, estado);

            log?.Invoke("abrindo o navegador para o login do Google...");
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

            using var unido = CancellationTokenSource.CreateLinkedTokenSource(ct);
            unido.CancelAfter(Prazo);

            // aceita várias conexões até vir UMA que seja do login de verdade
            // (favicon, preflight, curiosidade) - qualquer uma dessas não
            // pode enterrar a tentativa que valia
            while (true)
            {
                TcpClient cli;
                try { cli = await listener.AcceptTcpClientAsync(unido.Token); }
                catch (OperationCanceledException)
                {
                    r.Erro = ct.IsCancellationRequested ? "Login cancelado." : "O login não voltou do navegador em 3 minutos. Tente de novo.";
                    break;
                }
                using (cli)
                {
                    cli.ReceiveTimeout = 10000;
                    cli.SendTimeout = 10000;
                    // o ReceiveTimeout não vale pra leitura assíncrona: uma conexão
                    // parada (pré-conexão do navegador) travaria o laço até o prazo
                    using var leitura = CancellationTokenSource.CreateLinkedTokenSource(unido.Token);
                    leitura.CancelAfter(cli.ReceiveTimeout);
                    Pedido pedido;
                    try { pedido = await LerPedidoAsync(cli.GetStream(), leitura.Token); }
                    catch { continue; }
                    if (pedido == null) continue;

                    if (pedido.Metodo != "POST" || pedido.Caminho != "/sessao")
                    {
                        await ResponderAsync(cli.GetStream(), 404,
                            Pagina(false, "Nada aqui.", "Esta porta só recebe o login do Stream."));
                        continue;
                    }

                    var form = LerForm(pedido.Corpo);
                    form.TryGetValue("estado", out var recebido);
                    form.TryGetValue("token", out var token);

                    if (recebido != estado)
                    {
                        await ResponderAsync(cli.GetStream(), 403,
                            Pagina(false, "Esse login não é deste app.", "Feche esta aba e clique em Entrar de novo no Stream."));
                        continue;
                    }
                    if (string.IsNullOrWhiteSpace(token) || token.Length > 4000)
                    {
                        await ResponderAsync(cli.GetStream(), 400, Pagina(false, "Faltou a sessão.", "Tente de novo pelo app."));
                        r.Erro = "O navegador não devolveu a sessão.";
                        break;
                    }
                    var s = new Sessao
                    {
                        Token = token.Trim(),
                        Nome = Curto(form.GetValueOrDefault("nome"), 40),
                        Foto = FotoSegura(form.GetValueOrDefault("foto")),
                        Email = Curto(form.GetValueOrDefault("email"), 120),
                    };
                    // Confirma com o servidor antes de dar por logado.
                    var valido = await TokenValidoAsync(s.Token, unido.Token);
                    if (valido != true)
                    {
                        await ResponderAsync(cli.GetStream(), 401,
                            Pagina(false, "O servidor não reconheceu esse login.",
                                valido == null ? "Sem conexão com o servidor agora. Tente de novo em instantes."
                                               : "Tente de novo pelo app."));
                        r.Erro = valido == null
                            ? "Não consegui confirmar o login com o servidor (sem conexão?)."
                            : "O servidor não reconheceu a sessão.";
                        break;
                    }
                    await ResponderAsync(cli.GetStream(), 200,
                        Pagina(true, "Pronto! Pode fechar esta aba.", "Volte para o Stream."));
                    r.Ok = true;
                    r.Sessao = s;
                    log?.Invoke("login ok: " + (string.IsNullOrEmpty(s.Email) ? s.Nome : s.Email));
                    break;
                }
            }
        }
        catch (Exception e)
        {
            r.Erro = "Falha no login: " + e.Message;
        }
        finally
        {
            try { listener?.Stop(); } catch { }
        }
        return r;
    }

    private sealed class Pedido
    {
        public string Metodo;
        public string Caminho;
        public string Corpo;
    }

    /// <summary>Lê request line + headers + corpo (Content-Length) de uma conexão TCP.</summary>
    private static async Task<Pedido> LerPedidoAsync(NetworkStream s, CancellationToken ct)
    {
        var buf = new byte[8192];
        var acumulado = new MemoryStream();
        int fimHeaders = -1;
        while (fimHeaders < 0)
        {
            var n = await s.ReadAsync(buf, ct);
            if (n <= 0) return null;
            acumulado.Write(buf, 0, n);
            if (acumulado.Length > 64 * 1024) return null;
            fimHeaders = AcharFim(acumulado.GetBuffer(), (int)acumulado.Length);
        }
        var texto = Encoding.ASCII.GetString(acumulado.GetBuffer(), 0, fimHeaders);
        var linhas = texto.Split("\r\n");
        var req = linhas[0].Split(' ');
        if (req.Length < 2) return null;
        var p = new Pedido { Metodo = req[0].ToUpperInvariant(), Caminho = req[1].Split('?')[0] };
        int tamanho = 0;
        foreach (var h in linhas)
            if (h.StartsWith("content-length:", StringComparison.OrdinalIgnoreCase))
                int.TryParse(h[15..].Trim(), out tamanho);
        if (tamanho < 0 || tamanho > 64 * 1024) return null;
        int inicioCorpo = fimHeaders + 4;
        while (acumulado.Length - inicioCorpo < tamanho)
        {
            var n = await s.ReadAsync(buf, ct);
            if (n <= 0) break;
            acumulado.Write(buf, 0, n);
        }
        int tem = (int)Math.Min(tamanho, acumulado.Length - inicioCorpo);
        p.Corpo = tem > 0 ? Encoding.UTF8.GetString(acumulado.GetBuffer(), inicioCorpo, tem) : "";
        return p;
    }

    private static int AcharFim(byte[] b, int tam)
    {
        for (int i = 0; i + 3 < tam; i++)
            if (b[i] == '\r' && b[i + 1] == '\n' && b[i + 2] == '\r' && b[i + 3] == '\n') return i;
        return -1;
    }

    public static Dictionary<string, string> LerForm(string corpo)
    {
        var d = new Dictionary<string, string>(StringComparer.Ordinal);
        if (string.IsNullOrEmpty(corpo)) return d;
        foreach (var par in corpo.Split('&'))
        {
            if (par.Length == 0) continue;
            int i = par.IndexOf('=');
            string k = i < 0 ? par : par[..i];
            string v = i < 0 ? "" : par[(i + 1)..];
            try { d[Uri.UnescapeDataString(k.Replace('+', ' '))] = Uri.UnescapeDataString(v.Replace('+', ' ')); }
            catch { }
        }
        return d;
    }

    private static async Task ResponderAsync(NetworkStream s, int codigo, string html)
    {
        var corpo = Encoding.UTF8.GetBytes(html);
        var head =
            $"HTTP/1.1 {codigo} {(codigo == 200 ? "OK" : codigo == 400 ? "Bad Request" : codigo == 401 ? "Unauthorized" : codigo == 403 ? "Forbidden" : codigo == 404 ? "Not Found" : "Error")}\r\n" +
            "Content-Type: text/html; charset=utf-8\r\n" +
            $"Content-Length: {corpo.Length}\r\n" +
            "Cache-Control: no-store\r\nConnection: close\r\n\r\n";
        try
        {
            await s.WriteAsync(Encoding.ASCII.GetBytes(head));
            await s.WriteAsync(corpo);
            await s.FlushAsync();
        }
        catch { }
    }

    private static string Pagina(bool ok, string titulo, string texto) =>
        "<!doctype html><html lang=\"pt-BR\"><meta charset=\"utf-8\">" +
        "<meta name=\"viewport\" content=\"width=device-width,initial-scale=1\"><title>Stream</title>" +
        "<style>body{background:#050608;color:#F3F4F1;font:16px/1.6 Inter,system-ui,sans-serif;" +
        "display:grid;place-items:center;min-height:100vh;margin:0;text-align:center;padding:24px}" +
        "h2{font-size:22px;letter-spacing:-.02em;margin:0 0 8px}p{color:#A9ABA3;margin:0}" +
        $"b{{color:{(ok ? "#C8FF3D" : "#F87171")}}}</style>" +
        $"<div><h2>{(ok ? "<b>✓</b> " : "<b>✕</b> ")}{Html(titulo)}</h2><p>{Html(texto)}</p></div></html>";

    private static string Html(string s) => WebUtility.HtmlEncode(s ?? "");

    private static string Curto(string s, int max) { s = (s ?? "").Trim(); return s.Length <= max ? s : s[..max]; }

    private static string FotoSegura(string s)
    {
        s = (s ?? "").Trim();
        return s.StartsWith("https://", StringComparison.OrdinalIgnoreCase) && s.Length < 600 ? s : "";
    }
}
