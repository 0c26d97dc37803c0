using System.Globalization;
using System.Text;
using System.Text.Json;

namespace DalnoRo.Nucleo;

/// <summary>Os lugares e as configurações do app: o site, o servidor SRT, as pastas, o ffmpeg,
/// o nome do canal e as escolhas do painel.</summary>
public static class Ambiente
{
    /// <summary>Endereço do site, sem barra no fim: DALNORO_SITE quando definido, senão o do produto.
    /// Lido a cada acesso.</summary>
    public static string Link =>
        (Environment.GetEnvironmentVariable("DALNORO_SITE") is { Length: > 0 } s ? s : "https://stream.dalnoro.com").TrimEnd('/');

    /// <summary>O servidor SRT (host:porta): o host do site, porta 8890.</summary>
    public static string Servidor => new Uri(Link).Host + ":8890";

    /// <summary>Senha de publicação de canal sem chave guardada: DALNORO_SENHA, senão vazia (canal aberto).</summary>
    public static string Senha() => Environment.GetEnvironmentVariable("DALNORO_SENHA") ?? "";

    /// <summary>A pasta do exe que está rodando.</summary>
    public static string Raiz => AppContext.BaseDirectory;

    /// <summary>A pasta dos dados do usuário (%LOCALAPPDATA%\Stream): credencial, motor baixado, log.</summary>
    public static string PastaDados
    {
        get
        {
            var p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Stream");
            try { Directory.CreateDirectory(p); } catch { }
            return p;
        }
    }

    public static string ArqLog => Path.Combine(PastaDados, "stream-log.txt");
    public static string ArqFfmpegCompat => Path.Combine(PastaDados, "ffmpeg-compat.exe");

    /// <summary>O bin\ffmpeg.exe ao lado do exe; senão o primeiro ffmpeg.exe do PATH; senão null.</summary>
    public static string? AcharFfmpeg()
    {
        var junto = Path.Combine(Raiz, "bin", "ffmpeg.exe");
        if (File.Exists(junto)) return junto;
        foreach (var pasta in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            try
            {
                var f = Path.Combine(pasta.Trim().Trim('"'), "ffmpeg.exe");
                if (File.Exists(f)) return f;
            }
            catch { }
        }
        return null;
    }

    /// <summary>O ffmpeg de compatibilidade, quando já foi baixado.</summary>
    public static string? AcharFfmpegCompat() => File.Exists(ArqFfmpegCompat) ? ArqFfmpegCompat : null;

    /// <summary>Driver NVIDIA instalado: a biblioteca do encoder dele está na pasta de sistema do Windows.</summary>
    public static bool TemDriverNvidia => File.Exists(Path.Combine(Environment.SystemDirectory, "nvEncodeAPI64.dll"));

    private static readonly HashSet<string> ChatsDeVoz = new(StringComparer.OrdinalIgnoreCase)
    {
        "Discord", "DiscordPTB", "DiscordCanary", "TeamSpeak", "ts3client_win64", "ts3client_win32", "mumble",
        "Zoom", "Teams", "ms-teams", "Skype", "WhatsApp", "Telegram",
    };

    /// <summary>O processo é de chat de voz (começa desmarcado na lista de som).</summary>
    public static bool EhChatDeVoz(string nome) => ChatsDeVoz.Contains((nome ?? "").Trim());

    /// <summary>O canal feito do nome da pessoa: minúsculas, sem acento, o resto vira '-', até 64 caracteres.
    /// Vazio quando não sobra letra nem número.</summary>
    public static string Slug(string? nome)
    {
        var sb = new StringBuilder();
        foreach (var c in (nome ?? "").Normalize(NormalizationForm.FormD).ToLowerInvariant())
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
            if (c is >= 'a' and <= 'z' or >= '0' and <= '9') sb.Append(c);
            else if (sb.Length > 0 && sb[^1] != '-') sb.Append('-');
        }
        var s = sb.ToString().Trim('-');
        return s.Length > 64 ? s[..64].TrimEnd('-') : s;
    }

    /// <summary>As escolhas do painel: tela, qualidade e o som de cada programa.</summary>
    public sealed class Config
    {
        public int Tela { get; set; }
        public string Qualidade { get; set; } = NiveisQualidade.Padrao;
        public Dictionary<string, bool> Audio { get; set; } = new();
    }

    /// <summary>Quem transmite: o nome e o canal; DaSala = foi a sala que escolheu.</summary>
    public sealed class Identidade
    {
        public string Nome { get; set; } = "";
        public string Canal { get; set; } = "";
        public bool DaSala { get; set; }
    }

    private static string ArqConfig => Path.Combine(PastaDados, "config.json");
    private static string ArqIdentidade => Path.Combine(PastaDados, "identidade.json");

    public static Config LerConfig()
    {
        var c = Ler<Config>(ArqConfig) ?? new Config();
        c.Audio ??= new();
        return c;
    }

    public static void SalvarConfig(Config c) => Gravar(ArqConfig, c);

    /// <summary>null enquanto ninguém escolheu um nome.</summary>
    public static Identidade? LerIdentidade() => Ler<Identidade>(ArqIdentidade) is { Canal.Length: > 0 } id ? id : null;

    public static Identidade SalvarIdentidade(string nome, string canal, bool daSala)
    {
        var id = new Identidade { Nome = nome, Canal = canal, DaSala = daSala };
        Gravar(ArqIdentidade, id);
        return id;
    }

    private static T? Ler<T>(string arq) where T : class
    {
        try { return File.Exists(arq) ? JsonSerializer.Deserialize<T>(File.ReadAllText(arq)) : null; }
        catch { return null; }
    }

    private static void Gravar(string arq, object o)
    {
        try { File.WriteAllText(arq, JsonSerializer.Serialize(o)); }
        catch { }
    }
}
