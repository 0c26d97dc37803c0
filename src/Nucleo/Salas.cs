/*
 * Manages a single room credential and the Google sign-in that lists a user's rooms. It keeps one
 * channel key on disk, encrypted for the current Windows user. It parses the code a user pastes,
 * whether that is a URL, a "slug:key" pair or a bare key. It asks the server which public rooms
 * exist. For sign-in, EntrarComGoogleAsync runs an OAuth loopback flow with PKCE against Google,
 * then TrocarPorSalasAsync hands the resulting id_token to the server. All network calls share one
 * HttpClient with a 10-second timeout.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DalnoRo.Nucleo;

/// <summary>Salas: chave guardada neste PC, leitura do código colado, consulta ao servidor e login com Google.</summary>
public static class Salas
{
    /// <summary>
    /// One file holds a single channel and key pair, so saving a key for another channel replaces
    /// the previous one.
    /// </summary>
    static string ArqCredencial => Path.Combine(Ambiente.PastaDados, "credencial.dat");

    /// <summary>Guarda a chave de transmissão do canal neste PC, cifrada por DPAPI do usuário
    /// (só a conta Windows que salvou consegue abrir). Chave vazia apaga o que estava guardado.</summary>
    public static void SalvarChave(string canal, string chave)
    {
        try
        {
            // A blank key deletes the stored credential whatever channel is passed, and any I/O or
            // DPAPI failure is silently ignored by the empty catch.
            if (string.IsNullOrWhiteSpace(chave))
            {
                if (File.Exists(ArqCredencial)) File.Delete(ArqCredencial);
                return;
            }
            var json = JsonSerializer.Serialize(new Dictionary<string, string> { ["canal"] = canal ?? "", ["chave"] = chave.Trim() });
            // No extra entropy is used, so any process running as the same Windows user can
            // decrypt the file.
            var cifrado = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), null, DataProtectionScope.CurrentUser);
            Directory.CreateDirectory(Ambiente.PastaDados);
            File.WriteAllBytes(ArqCredencial, cifrado);
        }
        catch { }
    }

    /// <summary>Lê a chave guardada, mas só se for deste canal. null = sem chave guardada.</summary>
    public static string? LerChave(string canal)
    {
        try
        {
            if (!File.Exists(ArqCredencial)) return null;
            var claro = ProtectedData.Unprotect(File.ReadAllBytes(ArqCredencial), null, DataProtectionScope.CurrentUser);
            var d = JsonSerializer.Deserialize<Dictionary<string, string>>(claro);
            if (d == null) return null;
            d.TryGetValue("canal", out var c); d.TryGetValue("chave", out var k);
            if (string.IsNullOrWhiteSpace(k)) return null;
            // An empty channel argument skips the match and returns whatever key is stored;
            // otherwise the channel must match ignoring case.
            if (!string.IsNullOrEmpty(canal) && !string.Equals(c, canal, StringComparison.OrdinalIgnoreCase)) return null;
            return k;
        }
        catch { return null; }
    }

    /// <summary>Interpreta o que o usuário colou: a URL inteira do OBS (com streamid=publish:live/...),
    /// o texto "canal:chave", ou só a chave. Devolve o que reconheceu.</summary>
    public static bool LerCodigo(string? texto, out string? slug, out string? chave)
    {
        slug = null; chave = null;
        var t = (texto ?? "").Trim();
        if (t.Length == 0) return false;
        const string tag = "publish:live/";
        // The URL form is detected first, so a pasted OBS URL is never mistaken for the "slug:key"
        // form even though it contains colons.
        var i = t.IndexOf(tag, StringComparison.OrdinalIgnoreCase);
        if (i >= 0)
        {
            // The text after the tag is cut at the first '&', quote or space, which ends the value
            // inside a query string or quoted argument.
            var resto = t[(i + tag.Length)..];
            var fim = resto.IndexOfAny(new[] { '&', '"', ' ' });
            if (fim >= 0) resto = resto[..fim];
            var partes = resto.Split(':');
            // Only the first and third colon-separated fields are used. Unlike the "slug:key"
            // branch, the slug is not lowercased here, so an uppercase slug fails SlugParece.
            if (partes.Length >= 3 && ChaveParece(partes[2])) { slug = partes[0].Trim(); chave = partes[2].Trim(); return SlugParece(slug); }
            return false;
        }
        var x = t.Split(':');
        // Example: "Minha-Sala:" followed by 64 hex digits gives slug "minha-sala" and returns
        // true. Exactly one colon is required, and three parts fall through to the bare-key test,
        // which then fails.
        if (x.Length == 2) { slug = x[0].Trim().ToLowerInvariant(); chave = x[1].Trim(); return SlugParece(slug) && ChaveParece(chave); }
        if (ChaveParece(t)) { chave = t; return true; }
        return false;
    }

    // nome de sala: sempre a-z0-9 - _ (1 a 64)
    public static bool SlugParece(string? s) { s = (s ?? "").Trim(); if (s.Length == 0 || s.Length > 64) return false; foreach (var c in s) if (!((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-' || c == '_')) return false; return true; }
    /// <summary>
    /// A key must be exactly 64 hexadecimal characters in either case, which is the length of 32
    /// bytes written as hex.
    /// </summary>
    public static bool ChaveParece(string? s) { s = (s ?? "").Trim(); if (s.Length != 64) return false; foreach (var c in s) if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F'))) return false; return true; }

    /// <summary>Pergunta ao servidor se a sala (canal) existe. true/false = já sabe; null = falhou a rede.</summary>
    public static async Task<bool?> TemSalaAsync(string canal)
    {
        // Null means the answer is unknown, the same as a network failure, so callers can tell
        // "no" apart from "couldn't ask".
        if (string.IsNullOrWhiteSpace(canal)) return null;
        try
        {
            // Only rooms listed by the public endpoint are searched, so a room absent from that
            // list yields false.
            using var j = JsonDocument.Parse(await Http.GetStringAsync(Ambiente.Link + "/salas/publicas"));
            if (!j.RootElement.TryGetProperty("salas", out var e)) return null;
            foreach (var s in e.EnumerateArray())
                if (s.TryGetProperty("slug", out var sl) && string.Equals(sl.GetString(), canal, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
        catch { return null; }
    }

    /// <summary>
    /// Shared by every request in this class, so the 10-second timeout also bounds the Google token
    /// exchange.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    public sealed class Sala
    {
        public string Slug { get; set; }
        public string Titulo { get; set; }
        public string Chave { get; set; }
        /// <summary>
        /// Example: Titulo "Aula" with Slug "aula-1" prints "Aula (aula-1)"; a blank title prints
        /// just "aula-1".
        /// </summary>
        public override string ToString() => string.IsNullOrWhiteSpace(Titulo) ? Slug : Titulo + " (" + Slug + ")";
    }

    public sealed class ResultadoLogin
    {
        public bool Ok { get; set; }
        public string Erro { get; set; }
        public string Nome { get; set; }
        public string Email { get; set; }
        public List<Sala> Salas { get; set; } = new();
    }

    /// <summary>ClientId do OAuth que o servidor entrega (pode vir vazio).</summary>
    public static async Task<string> ClientIdAppAsync()
    {
        try
        {
            using var j = JsonDocument.Parse(await Http.GetStringAsync(Ambiente.Link + "/salas/config"));
            // Any failure or a missing property yields an empty string, which EntrarComGoogleAsync
            // treats as sign-in not being configured.
            return j.RootElement.TryGetProperty("clientIdApp", out var e) ? (e.GetString() ?? "") : "";
        }
        catch { return ""; }
    }

    /// <summary>
    /// Base64url without padding: 32 bytes become 43 characters and 16 bytes become 22, within the
    /// 43 to 128 characters PKCE requires for a verifier.
    /// </summary>
    static string Aleatorio(int bytes) => Convert.ToBase64String(RandomNumberGenerator.GetBytes(bytes)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    /// <summary>
    /// The S256 PKCE challenge: SHA-256 of the verifier's ASCII bytes, base64url-encoded without
    /// padding, always 43 characters.
    /// </summary>
    static string Sha256Url(string s) => Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(s))).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>Loopback + PKCE: abre o navegador, recebe o código do Google no 127.0.0.1, troca
    /// pelo id_token e passa ao servidor, que devolve as salas da conta.</summary>
    public static async Task<ResultadoLogin> EntrarComGoogleAsync(string clientId, Action<string>? log, CancellationToken ct = default)
    {
        var r = new ResultadoLogin();
        if (string.IsNullOrWhiteSpace(clientId)) { r.Erro = "O login do Google ainda nao foi ligado no servidor."; return r; }

        HttpListener? escuta = null;
        try
        {
            // The redirect URI embeds this port and must be sent unchanged to the token endpoint,
            // because Google requires the exchange's redirect_uri to match the one used in
            // authorization.
            var porta = PortaLivre();
            var redirect = $"http://127.0.0.1:{porta}/";
            escuta = new HttpListener();
            escuta.Prefixes.Add(redirect);
            escuta.Start();

            var verifier = Aleatorio(32);
            var challenge = Sha256Url(verifier);
            // The random state is echoed back by Google and compared at the check below, tying the
            // callback to this attempt.
            var state = Aleatorio(16);
            var auth = "https://accounts.google.com/o/oauth2/v2/auth?response_type=code"
                + "&client_id=" + Uri.EscapeDataString(clientId)
                + "&redirect_uri=" + Uri.EscapeDataString(redirect)
                + "&scope=" + Uri.EscapeDataString("openid email profile")
                + "&code_challenge=" + challenge + "&code_challenge_method=S256"
                + "&state=" + state;
            log?.Invoke("abrindo o navegador para o login do Google...");
            // UseShellExecute makes Windows open the URL in the default browser instead of
            // treating it as an executable.
            Process.Start(new ProcessStartInfo(auth) { UseShellExecute = true });

            using var espera = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Waits at most 3 minutes for the browser callback; cancellation of the caller's token
            // also ends the wait through the linked source.
            espera.CancelAfter(TimeSpan.FromMinutes(3));
            var ctx = await ComPrazo(escuta.GetContextAsync(), espera.Token);
            if (ctx == null) { r.Erro = "Login cancelado (nada voltou do navegador)."; return r; }

            var code = ctx.Request.QueryString["code"];
            var st = ctx.Request.QueryString["state"];
            var err = ctx.Request.QueryString["error"];
            // The browser gets its page before any validation, so the tab shows a result even when
            // the checks below reject the response.
            Responder(ctx, err == null && code != null);

            if (err != null) { r.Erro = "O Google recusou: " + err; return r; }
            if (st != state) { r.Erro = "Resposta do Google nao confere."; return r; }
            if (string.IsNullOrEmpty(code)) { r.Erro = "O Google nao devolveu o codigo."; return r; }

            var form = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["code"] = code,
                ["client_id"] = clientId,
                ["code_verifier"] = verifier,
                ["grant_type"] = "authorization_code",
                ["redirect_uri"] = redirect,
            });
            var resp = await Http.PostAsync("https://oauth2.googleapis.com/token", form, ct);
            var raw = await resp.Content.ReadAsStringAsync(ct);
            // Only the first 160 characters of Google's error body reach the log; the user sees a
            // generic message.
            if (!resp.IsSuccessStatusCode) { r.Erro = "O Google recusou a troca do codigo."; log?.Invoke($"token: HTTP {(int)resp.StatusCode} " + Curto(raw)); return r; }

            string idToken;
            using (var t = JsonDocument.Parse(raw))
                idToken = t.RootElement.TryGetProperty("id_token", out var w) ? w.GetString() : null;
            if (string.IsNullOrEmpty(idToken)) { r.Erro = "O Google nao mandou o id_token."; return r; }

            // The id_token is not inspected here; the server receives it and decides which rooms
            // belong to the account.
            return await TrocarPorSalasAsync(idToken, log, ct);
        }
        catch (Exception e) { r.Erro = "Falha no login: " + e.Message; return r; }
        finally { try { escuta?.Stop(); } catch { } }
    }

    static async Task<ResultadoLogin> TrocarPorSalasAsync(string idToken, Action<string>? log, CancellationToken ct)
    {
        var r = new ResultadoLogin();
        var body = new StringContent(JsonSerializer.Serialize(new Dictionary<string, string> { ["idToken"] = idToken }), Encoding.UTF8, "application/json");
        var resp = await Http.PostAsync(Ambiente.Link + "/salas/app-login", body, ct);
        var raw = await resp.Content.ReadAsStringAsync(ct);
        // A 503 is reported as a temporary failure between the server and Google; any other error
        // status includes a shortened server body.
        if (!resp.IsSuccessStatusCode) { r.Erro = resp.StatusCode == HttpStatusCode.ServiceUnavailable ? "O servidor nao conseguiu falar com o Google agora. Tente de novo." : "O servidor recusou o login. " + Curto(raw); return r; }

        using var j = JsonDocument.Parse(raw);
        var e = j.RootElement;
        r.Nome = e.TryGetProperty("nome", out var n) ? n.GetString() : "";
        r.Email = e.TryGetProperty("email", out var em) ? em.GetString() : "";
        if (e.TryGetProperty("salas", out var ss) && ss.ValueKind == JsonValueKind.Array)
            foreach (var s in ss.EnumerateArray())
            {
                var sala = new Sala
                {
                    Slug = s.TryGetProperty("slug", out var sl) ? sl.GetString() : null,
                    Titulo = s.TryGetProperty("titulo", out var ti) ? ti.GetString() : null,
                    Chave = s.TryGetProperty("streamKey", out var sk) ? sk.GetString() : null,
                };
                // Entries without a slug are dropped, while a missing title or key is kept as
                // null.
                if (!string.IsNullOrWhiteSpace(sala.Slug)) r.Salas.Add(sala);
            }
        r.Ok = true;
        // Ok stays true here while Erro is also set, so callers must check the room count rather
        // than treating a non-null Erro as failure.
        if (r.Salas.Count == 0) r.Erro = $"Voce entrou, mas ainda nao tem nenhuma sala. Crie uma em {Ambiente.Link} (sua conta -> Minhas salas).";
        log?.Invoke($"login ok: {r.Email} — {r.Salas.Count} sala(s)");
        return r;
    }

    static int PortaLivre()
    {
        // Binding port 0 lets the OS pick a free loopback port, which is read back and released
        // for HttpListener to take.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int p = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return p;
    }

    static async Task<HttpListenerContext?> ComPrazo(Task<HttpListenerContext> t, CancellationToken ct)
    {
        // This delay never finishes by itself; it completes only when the token is cancelled, so
        // it acts as the timeout side of WhenAny.
        var estoura = Task.Delay(Timeout.Infinite, ct);
        var vencedor = await Task.WhenAny(t, estoura);
        // A null result covers both the timeout and the caller's cancellation.
        return vencedor == t ? await t : null;
    }

    static void Responder(HttpListenerContext ctx, bool ok)
    {
        var html = "<!doctype html><meta charset=\"utf-8\"><title>Stream</title>"
            + "<style>body{background:#0a0a0c;color:#f2f2f5;font:16px/1.6 system-ui;display:grid;place-items:center;height:100vh;margin:0;text-align:center}b{color:#e8a35a}</style>"
            + "<div><h2>" + (ok ? "Pronto! <b>Pode fechar esta aba.</b>" : "Login cancelado.") + "</h2><p>" + (ok ? "Volte para o Stream." : "Tente de novo pelo app.") + "</p></div>";
        byte[] buf = Encoding.UTF8.GetBytes(html);
        // Failures while writing, such as the browser closing the connection, are ignored because
        // the query values were already read.
        try
        {
            ctx.Response.ContentType = "text/html; charset=utf-8";
            ctx.Response.ContentLength64 = buf.Length;
            ctx.Response.OutputStream.Write(buf, 0, buf.Length);
            ctx.Response.Close();
        }
        catch { }
    }

    static string Curto(string s)
    {
        s = (s ?? "").Replace("\n", " ").Trim();
        // Newlines become spaces, and anything over 160 characters is cut to 160 plus "...", so a
        // 500-character body logs as 163 characters.
        return s.Length <= 160 ? s : s[..160] + "...";
    }
}
