using System.Text.Json;
using System.Text.Json.Serialization;

namespace DalnoRo.Nucleo;

/// <summary>Contrato de dados entre o WPF e o HTML (WebView2), emitido PELA CORE.</summary>
public static class Ponte
{
    /// <summary>
    /// Reads are case-insensitive. On write, null fields are left out of the JSON, so MsgTela with
    /// a null canal has no "canal" key.
    /// </summary>
    private static readonly JsonSerializerOptions Opcoes = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>Comando vindo do HTML. Tudo opcional, conforme o tipo.</summary>
    public sealed class Mensagem
    {
        [JsonPropertyName("tipo")] public string? Tipo { get; set; }
        [JsonPropertyName("acao")] public string? Acao { get; set; }
        [JsonPropertyName("canal")] public string? Canal { get; set; }
        [JsonPropertyName("chave")] public string? Chave { get; set; }
        [JsonPropertyName("sala")] public string? Sala { get; set; }
        [JsonPropertyName("titulo")] public string? Titulo { get; set; }
        [JsonPropertyName("nome")] public string? Nome { get; set; }
        [JsonPropertyName("url")] public string? Url { get; set; }
        [JsonPropertyName("tela")] public int? Tela { get; set; }
        [JsonPropertyName("qualidade")] public string? Qualidade { get; set; }
        [JsonPropertyName("audio")] public Dictionary<string, bool>? Audio { get; set; }
        [JsonPropertyName("kbps")] public int? Kbps { get; set; }
    }

    /// <returns>A mensagem normalizada, ou null se ela não entender o que veio.</returns>
    public static Mensagem? Ler(string json)
    {
        // Mensagem legitima e PEQUENA (comando/ajuste); corpo enorme tenta espetar o parse/log.
        if (string.IsNullOrWhiteSpace(json) || json.Length > 8192) return null;
        // Any JSON that fails to parse, and any message without tipo, is rejected with null.
        Mensagem? msg;
        try
        {
            msg = JsonSerializer.Deserialize<Mensagem>(json, Opcoes);
        }
        catch { return null; }
        if (msg == null || string.IsNullOrWhiteSpace(msg.Tipo)) return null;
        // Lowercased so the tipo/acao comparisons below accept any casing.
        msg.Tipo = msg.Tipo.Trim().ToLowerInvariant();
        msg.Acao = msg.Acao?.Trim().ToLowerInvariant();
        if (msg.Tipo == "tela" && msg.Acao == "iniciar")
        {
            // Quem quer compartilhar precisa trazer canal e chave DE FORMATO valido.
            msg.Canal = (msg.Canal ?? "").Trim().ToLowerInvariant();
            msg.Chave = (msg.Chave ?? "").Trim();
            if (!Salas.SlugParece(msg.Canal) || !Salas.ChaveParece(msg.Chave)) return null;
            msg.Sala = (msg.Sala ?? "").Trim().ToLowerInvariant();
            // An invalid room is blanked instead of rejecting the whole share.
            if (msg.Sala.Length > 0 && !Salas.SlugParece(msg.Sala)) msg.Sala = "";
            msg.Titulo = Curto(msg.Titulo, 60);
            msg.Nome = Curto(msg.Nome, 40);
            // Accepts screen indexes 0 to 31 inclusive; anything else falls back to null.
            if (msg.Tela is < 0 or > 31) msg.Tela = null;
            msg.Qualidade = Curto(msg.Qualidade, 12);
            // An empty quality becomes null so it is omitted when serialized.
            if (msg.Qualidade.Length == 0) msg.Qualidade = null;
            if (msg.Audio is { Count: > 200 }) msg.Audio = null; // dict absurdo tenta espetar o log
        }
        // Dict absurdo de audio tambem e descartado.
        if (msg.Tipo == "audio" && msg.Audio is { Count: > 200 }) msg.Audio = null;
        if (msg.Tipo == "video")
        {
            // Clamp dos valores pro motor nao receber lixo.
            if (msg.Tela is < 0 or > 31) msg.Tela = null;
            // Unlike the tela path, a missing quality here ends up as "" rather than null.
            msg.Qualidade = Curto(msg.Qualidade, 12);
            // Accepts 100 to 50000 kbps inclusive; out-of-range values become null.
            if (msg.Kbps is < 100 or > 50000) msg.Kbps = null;
        }
        // abrir requires an absolute http or https URL. A null or relative URL, or any other
        // scheme, rejects the whole message.
        if (msg.Tipo == "abrir" && (!Uri.TryCreate(msg.Url, UriKind.Absolute, out var u) ||
            (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps))) return null;
        return msg;
    }

    public static string MsgVersao(string versao) =>
        JsonSerializer.Serialize(new { tipo = "versao", versao }, Opcoes);

    public static string MsgTela(bool noAr, string? canal) =>
        JsonSerializer.Serialize(new { tipo = "tela", noAr, canal }, Opcoes);

    /// <summary>
    /// Token is not defaulted, so a null token is dropped from the JSON.
    /// </summary>
    public static string MsgSessao(LoginSite.Sessao s) =>
        JsonSerializer.Serialize(new
        {
            tipo = "sessao",
            token = s.Token,
            nome = s.Nome ?? "",
            foto = s.Foto ?? "",
            email = s.Email ?? "",
        }, Opcoes);

    /// <summary>
    /// Null titles, keys and names become "", but a null processo is omitted from that screen's
    /// object.
    /// </summary>
    public static string MsgFontes(IEnumerable<(int hwnd, string titulo, bool fullscreen, string processo)> telas,
        int telaAtual,
        IEnumerable<(string chave, string nome, bool emUso)> apps, IEnumerable<(string id, string nome)> qualidades,
        string qualidadeAtual, bool hibrido = false)
    {
        var ts = new List<object>();
        foreach (var (h, t, f, p) in telas) ts.Add(new { hwnd = h, titulo = t ?? "", fullscreen = f, processo = p });
        var aps = new List<object>();
        foreach (var (c, n, u) in apps) aps.Add(new { chave = c ?? "", nome = n ?? "", emUso = u });
        var qs = new List<object>();
        foreach (var (id, nome) in qualidades) qs.Add(new { id = id ?? "", nome = nome ?? "" });
        return JsonSerializer.Serialize(new
        {
            tipo = "fontes", telas = ts, telaAtual, apps = aps, qualidades = qs,
            qualidadeAtual = qualidadeAtual ?? "", hibrido
        }, Opcoes);
    }

    public static string MsgAtualizacao(string versao, string novidades, bool automatico) =>
        JsonSerializer.Serialize(new { tipo = "atualizacao", versao = versao ?? "", novidades = novidades ?? "", automatico }, Opcoes);
    /// <summary>
    /// fase, texto and link are not defaulted and are omitted when null.
    /// </summary>
    public static string MsgAtualizando(string fase, long baixados, long total, string versao, string texto, string link) =>
        JsonSerializer.Serialize(new { tipo = "atualizando", fase, baixados, total, versao = versao ?? "", texto, link }, Opcoes);

    /// <summary>Banner pequeno no rodapé do app (aviso não fatal).</summary>
    public static string MsgAviso(string texto) =>
        JsonSerializer.Serialize(new { tipo = "aviso", texto = texto ?? "" }, Opcoes);

    /// <summary>Falha da sessão (ex.: login não concluído).</summary>
    public static string MsgSessaoErro(string erro) =>
        JsonSerializer.Serialize(new { tipo = "sessao", erro = erro ?? "login não concluído" }, Opcoes);

    /// <summary>Script injetado a cada carregamento do app: avisa o JS de dentro da página.
    /// Serializa o número da versão a sério (não cola string entre aspas na interpolação).</summary>
    public static string ScriptInicial(string versao) =>
        "window.StreamApp={versao:" + JsonSerializer.Serialize(versao ?? "", (JsonSerializerOptions?)null) + "};";

    /// <summary>
    /// Trims before cutting and counts UTF-16 chars, so "  abcdef " with max 3 gives "abc".
    /// </summary>
    private static string Curto(string? s, int max)
    {
        s = (s ?? "").Trim();
        return s.Length <= max ? s : s[..max];
    }
}
