using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace DalnoRo.Nucleo;

/// <summary>
/// Atualizacao do app. O app consulta o versao.json do servidor. Se houver versao maior, baixa o
/// exe novo e troca o arquivo por um script, ou baixa e roda o instalador.
/// </summary>
public static class Atualizacao
{
    /// Endereco do registro da versao, no mesmo servidor do app (Ambiente.Link).
    private static string Endereco => Ambiente.Link + "/versao.json";

    /// <summary>
    /// An assembly without a version counts as 0.0.0, so any published version compares as newer.
    /// </summary>
    public static Version Atual => System.Reflection.Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0);
    public static string AtualTexto => $"{Atual.Major}.{Atual.Minor}.{Atual.Build}";

    /// Le o versao.json como esta, sem comparar com a versao instalada.
    public static async Task<InfoVersao?> LerVersaoJson()
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            // The ticks query string makes every URL unique, so a cache cannot hand back an older
            // versao.json.
            var corpo = await http.GetStringAsync($"{Endereco}?t={DateTime.UtcNow.Ticks}").ConfigureAwait(false);
            return JsonSerializer.Deserialize<InfoVersao>(corpo.TrimStart('\uFEFF', '\u200B').Trim());
        }
        catch { return null; /* sem rede ou json ruim: segue o uso normal */ }
    }

    /// Consulta o registro da ultima versao. Devolve o que saiu so se for MAIOR que a instalada.
    public static async Task<InfoVersao?> ProcurarNova()
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            var corpo = await http.GetStringAsync($"{Endereco}?t={DateTime.UtcNow.Ticks}").ConfigureAwait(false);
            // Limpa BOM/zero-width do corpo antes de ler o JSON.
            var info = JsonSerializer.Deserialize<InfoVersao>(corpo.TrimStart('\uFEFF', '\u200B').Trim());
            if (info?.Versao == null || !Version.TryParse(info.Versao, out var nova)) return null;
            var atual = new Version(Atual.Major, Atual.Minor, Atual.Build);
            return new Version(nova.Major, nova.Minor, nova.Build) > atual ? info : null;
        }
        catch { return null; /* sem rede ou json ruim: segue o uso normal */ }
    }

    /// Consulta o registro e devolve a versao mais antiga que o servidor ainda aceita -- ou null se
    /// o servidor aceita o app (ou se nao da pra saber).
    public static async Task<string?> ServidorExige()
    {
        try
        {
            // The timeout here is shorter than the 8 s above. Any failure gives null, which means
            // the app is not blocked.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
            var corpo = await http.GetStringAsync($"{Endereco}?t={DateTime.UtcNow.Ticks}").ConfigureAwait(false);
            var info = JsonSerializer.Deserialize<InfoVersao>(corpo.TrimStart('\uFEFF', '\u200B').Trim());
            if (info?.Minima == null || !Version.TryParse(info.Minima, out var exige)) return null;
            var atual = new Version(Atual.Major, Atual.Minor, Atual.Build);
            // Returns Minima exactly as the server wrote it, not the three-part form used for the
            // comparison.
            return new Version(exige.Major, exige.Minor, exige.Build) > atual ? info.Minima : null;
        }
        catch { return null; /* sem rede: o transmissor nao tranca por falta de conexao */ }
    }

    /// Caminho do programa RODANDO (nao Environment.CommandLine, que nao e o caminho do exe).
    private static string ExeAtual => Environment.ProcessPath!;

    /// A pasta do programa aceita escrita SEM elevar? Testa gravando e apagando um arquivo nela.
    public static bool PodeTrocarSozinho()
    {
        try
        {
            var pasta = Path.GetDirectoryName(ExeAtual);
            if (string.IsNullOrEmpty(pasta)) return false;
            // A random 8-character name keeps the probe from colliding with an existing file.
            var teste = Path.Combine(pasta, ".escrita-" + Guid.NewGuid().ToString("N")[..8]);
            File.WriteAllText(teste, "x");
            File.Delete(teste);
            return true;
        }
        catch { return false; }
    }

    /// Baixa o exe novo AO LADO do atual (.novo), com progresso e conferencia do tamanho no fim.
    public static Task<string> BaixarExe(string url, long bytesEsperados, IProgress<double> progresso, Action<long, long>? porBytes = null)
        => BaixarArquivo(url, ExeAtual + ".novo", bytesEsperados, progresso, porBytes);

    /// Baixa um INSTALADOR para a pasta TEMP do Windows — usado quando a pasta atual nao aceita
    /// gravacao sem elevar (Program Files, p.ex.). O nome inclui a versao; instaladores de outras
    /// versoes sao apagados antes.
    public static Task<string> BaixarInstalador(string url, string versao, IProgress<double> progresso, Action<long, long>? porBytes = null)
    {
        // A null version gives the name "Instalar-Stream-nova.exe".
        var destino = Path.Combine(Path.GetTempPath(), "Instalar-Stream-" + (versao ?? "nova") + ".exe");
        LimparInstaladoresVelhos(destino);
        return BaixarArquivo(url, destino, 0, progresso, porBytes);
    }

    /// Apaga os instaladores Stream das versões antigas em %TEMP%, para nao acumularem.
    private static void LimparInstaladoresVelhos(string manter)
    {
        try
        {
            foreach (var antigo in Directory.GetFiles(Path.GetTempPath(), "Instalar-Stream-*.exe"))
            {
                // Paths are compared ignoring case, as Windows paths are.
                if (string.Equals(antigo, manter, StringComparison.OrdinalIgnoreCase)) continue;
                try { File.Delete(antigo); } catch { }
            }
        }
        catch { }
    }

    /// Roda um instalador Inno Setup em modo totalmente silencioso.
    public static void RodarInstaladorSilencioso(string caminho)
    {
        // UseShellExecute lets the shell handle the installer's own elevation request.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(caminho)
        {
            UseShellExecute = true,
            Arguments = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS",
        });
    }

    /// Núcleo do download: se o servidor aceita Range, parte arquivos grandes em faixas simultâneas,
    /// cada uma escrita na sua posição no mesmo arquivo. No fim confere o tamanho gravado.
    private static async Task<string> BaixarArquivo(string url, string destino, long bytesEsperados, IProgress<double> progresso, Action<long, long>? porBytes = null)
    {
        // Leftovers from an earlier attempt are removed; File.Delete does not throw when the file
        // is absent.
        File.Delete(destino);
        // There is no overall timeout. A stalled transfer is caught per read by the 30 s token in
        // BaixarParte.
        using var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        // Tamanho real e se o servidor aceita faixa parcial: range bytes=0-0.
        var total = bytesEsperados;
        bool range = false;
        using (var req = new HttpRequestMessage(HttpMethod.Get, url))
        {
            // Asking for byte 0-0 costs one byte. A 206 with a Content-Range length gives the real
            // size and proves that ranges work. Any other success means a plain body, of which
            // only the headers are read.
            req.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(0, 0);
            using var resp0 = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
            if (resp0.StatusCode == System.Net.HttpStatusCode.PartialContent && resp0.Content.Headers.ContentRange?.Length is { } tam)
            { range = true; total = tam; }
            else
            {
                resp0.EnsureSuccessStatusCode();
                // Without Content-Length, the caller's expected size is kept, which may be 0.
                total = resp0.Content.Headers.ContentLength ?? total;
            }
        }

        long lidos = 0;
        void Contar(int n)
        {
            var l = Interlocked.Add(ref lidos, n);
            // With an unknown total (0), bytes are still counted but no progress is reported.
            if (total <= 0) return;
            progresso?.Report(l * 100.0 / total);
            porBytes?.Invoke(l, total);
        }

        using (var f = new FileStream(destino, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
            if (total > 0) f.SetLength(total);      // reserva o tamanho: as faixas escrevem por posição, sem corrida

        // Example: 20,000,003 bytes gives pedaco 5,000,000, with parts 0-4,999,999 and so on. The
        // last part, 15,000,000-20,000,002, takes the remainder.
        var n = range && total > 8_000_000 ? 4 : 1; // 4 faixas só compensam em arquivo grande
        var tarefas = new List<Task>();
        var pedaco = total > 0 ? total / n : 0;
        for (int i = 0; i < n; i++)
        {
            var de = i * pedaco;
            var ate = i == n - 1 ? total - 1 : de + pedaco - 1;
            // Without range support, de is -1, so one plain GET writes the whole file from offset
            // 0.
            tarefas.Add(BaixarParte(http, url, destino, range ? de : -1, ate, Contar));
        }
        await Task.WhenAll(tarefas).ConfigureAwait(false);

        // REVALIDA o tamanho no disco: se a conexao caiu no meio, o arquivo fica mais curto que o esperado.
        var final = new FileInfo(destino).Length;
        // This check runs only when the caller gave a size. BaixarInstalador passes 0, so only the
        // 1 MB floor below applies to it.
        if (bytesEsperados > 0 && final != bytesEsperados)
        {
            File.Delete(destino);
            throw new Exception($"o download veio incompleto ({final:N0} de {bytesEsperados:N0} bytes)");
        }
        // Anything under 1,000,000 bytes is rejected as not being the program, whatever the server
        // reported.
        if (final < 1_000_000)
        {
            File.Delete(destino);
            throw new Exception("o arquivo baixado e pequeno demais para ser o programa");
        }
        return destino;
    }

    /// Baixa uma faixa [de..ate] e escreve na posição certa; retoma do ponto se a conexão cair.
    /// de == -1 → requisição inteira (servidor sem Range manda o arquivo todo).
    private static async Task BaixarParte(HttpClient http, string url, string destino, long de, long ate, Action<int> contar)
    {
        long pos = Math.Max(de, 0);
        for (int tentativa = 0; ; tentativa++)
        {
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                // Each retry asks only from pos onward, so bytes already written are not fetched
                // again.
                if (de >= 0) req.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(pos, ate);
                using var resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
                resp.EnsureSuccessStatusCode();
                using var origem = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false);
                using var f = new FileStream(destino, FileMode.Open, FileAccess.Write, FileShare.ReadWrite);
                f.Position = pos;
                var buf = new byte[128 * 1024];
                while (true)
                {
                    // A new token for each read: a read silent for 30 s is cancelled, throws, and
                    // falls into the retry below.
                    using var silencio = new CancellationTokenSource(TimeSpan.FromSeconds(30)); // conexao morreu no meio: solta e retoma
                    var n = await origem.ReadAsync(buf, silencio.Token).ConfigureAwait(false);
                    if (n == 0) break;
                    await f.WriteAsync(buf.AsMemory(0, n)).ConfigureAwait(false);
                    pos += n;
                    contar(n);
                }
                // pos > ate means byte ate was written. A whole-file request accepts any clean end
                // of stream.
                if (de < 0 || pos > ate) return;                // fim da parte
                throw new IOException("a conexao fechou antes do fim da parte"); // cauda incompleta: retoma
            }
            catch (Exception) when (de >= 0 && tentativa < 6)
            {
                // Waits 1 s, 2 s, ... 6 s. The seventh failure propagates. Whole-file requests (de
                // < 0) never retry, because the filter excludes them.
                await Task.Delay(1000 * (tentativa + 1)).ConfigureAwait(false);
            }
        }
    }

    /// Caminho curto no estilo 8.3: o script da troca e lido pelo cmd numa codepage propria, e nomes
    /// de pasta com acento viravam lixo. O caminho curto evita o acento sem mexer na codepage.
    [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern uint GetShortPathName(string longo, System.Text.StringBuilder curto, uint tam);

    /// <summary>
    /// The OEM code page is the one cmd uses to read the script.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    private static extern uint GetOEMCP();

    private static string CaminhoCurto(string caminho)
    {
        try
        {
            // If the call fails (0) or the result does not fit the 600-character buffer, the
            // original path is used.
            var curto = new System.Text.StringBuilder(600);
            var n = GetShortPathName(caminho, curto, (uint)curto.Capacity);
            var r = n > 0 && n < curto.Capacity ? curto.ToString() : null;
            // Crivo ASCII: so devolve o caminho curto se ele NAO tiver acento. Com 8.3 desligado
            // GetShortPathName devolve o caminho igual, com o acento intacto.
            if (!string.IsNullOrEmpty(r))
                foreach (var ch in r) if (ch > '~') return caminho;
            return r ?? caminho;
        }
        catch { return caminho; }
    }

    /// Script .cmd que aguarda o app fechar, troca o exe pelo novo e reabre. O app fecha a si mesmo logo depois
    /// de chamar isso (processo morto solta o lock do .exe no Windows).
    public static void AgendarTroca(string exeNovo)
    {
        var atual = CaminhoCurto(ExeAtual);                             // nomes 8.3: sem acento no script
        var novo = CaminhoCurto(exeNovo);
        var velho = atual + ".velho";                                   // ao lado do exe: mesmo volume, pasta ja existe
        // A random name keeps two update runs from sharing one script file.
        var bat = Path.Combine(Path.GetTempPath(), "atualizar-stream-" + Guid.NewGuid().ToString("N")[..8] + ".cmd");

        // O exe antigo vira .velho (ate 30 tentativas, uma por segundo, enquanto o app termina de fechar)
        // e so entao o novo toma o lugar. Se o novo nao entrar, o velho volta; se o antigo nunca soltar,
        // o novo e descartado. Em todo caso o programa e reaberto, e no fim o script apaga a si mesmo.
        string[] linhas = new string[]
        {
            "@echo off",
            "setlocal",
            "set \"ATUAL=" + atual + "\"",
            "set \"NOVO=" + novo + "\"",
            "set \"VELHO=" + velho + "\"",
            "",
            "del \"%VELHO%\" >nul 2>&1",
            "",
            "set N=0",
            ":renomear",
            "move /Y \"%ATUAL%\" \"%VELHO%\" >nul 2>&1",
            "if not errorlevel 1 goto colocar",
            "set /a N+=1",
            "if %N% GEQ 30 goto desistir",
            "ping -n 2 127.0.0.1 >nul",
            "goto renomear",
            "",
            ":colocar",
            "move /Y \"%NOVO%\" \"%ATUAL%\" >nul 2>&1",
            "if errorlevel 1 goto reverter",
            "start \"\" \"%ATUAL%\"",
            "",
            "set M=0",
            ":limpar",
            "ping -n 3 127.0.0.1 >nul",
            "del \"%VELHO%\" >nul 2>&1",
            "if not exist \"%VELHO%\" goto fim",
            "set /a M+=1",
            "if %M% LSS 10 goto limpar",
            "goto fim",
            "",
            ":reverter",
            "move /Y \"%VELHO%\" \"%ATUAL%\" >nul 2>&1",
            "del \"%NOVO%\" >nul 2>&1",
            "start \"\" \"%ATUAL%\"",
            "goto fim",
            "",
            ":desistir",
            "del \"%NOVO%\" >nul 2>&1",
            "start \"\" \"%ATUAL%\"",
            "",
            ":fim",
            "del \"%~f0\" >nul 2>&1",
        };
        // In the script, "ping -n 2" pauses about one second between rename tries and "ping -n 3"
        // about two. Removing .velho is given up after 10 tries.
        var script = String.Join("\n", linhas) + "\n";

        // Se sobrar algum caractere nao-ASCII, grava na codepage OEM, que e a que o cmd usa para ler o script.
        bool ascii = true;
        foreach (var ch in script)
            if (ch > '~') { ascii = false; break; }
        Encoding cod = Encoding.ASCII;
        if (!ascii)
        {
            try
            {
                // Code pages beyond the built-in ones need this provider on .NET. If that fails,
                // Encoding.Default (UTF-8 on .NET) is used.
                Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
                cod = Encoding.GetEncoding((int)GetOEMCP());
            }
            catch { cod = Encoding.Default; }
        }

        System.IO.File.WriteAllText(bat, script, cod);

        // No shell and no window: the script runs hidden. The path is quoted because TEMP can
        // contain spaces.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("cmd.exe", "/c \"" + bat + "\"")
        {
            CreateNoWindow = true,
            UseShellExecute = false,
            WorkingDirectory = Path.GetTempPath()   // cmd /c com aspas abre numa subpasta do System32
        });
    }
}
