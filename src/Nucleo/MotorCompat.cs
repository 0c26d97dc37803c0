using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace DalnoRo.Nucleo;

// o download do ffmpeg-compat: o motor de vídeo para drivers NVIDIA antigos demais para o motor atual.
// são ~77 MB, baixados em segundo plano.
//
// É o ÚLTIMO recurso e só é baixado uma vez: assim que ele existe em Ambiente.ArqFfmpegCompat,
// Ambiente.AcharFfmpegCompat() passa a achá-lo e não tem mais download nenhum.
public static class MotorCompat
{
    private const long MinimoBytes = 40000000L;
    private static int _baixando;        // 0 parado, 1 baixando — só uma tarefa de download por vez
    private static string Url => Ambiente.Link + "/baixar/ffmpeg-compat.exe";

    public static async Task<bool> BaixarSePrecisar(Action<string>? log)
    {
        // sem placa NVIDIA esse arquivo não serve para nada — não se baixa.
        if (!Ambiente.TemDriverNvidia) return false;
        if (File.Exists(Ambiente.ArqFfmpegCompat)) return false;
        // if another call already holds the flag, this one returns false at once instead of
        // waiting; finally clears the flag only for the call that set it.
        if (Interlocked.CompareExchange(ref _baixando, 1, 0) == 1) return false;

        // the download goes to a side file, so Ambiente.ArqFfmpegCompat only appears after it has
        // passed both checks below.
        var tmp = Ambiente.ArqFfmpegCompat + ".baixando";
        try
        {
            log?.Invoke("sua placa NVIDIA existe, mas o driver e antigo demais para o motor de video atual.");
            log?.Invoke("baixando o motor de compatibilidade (~77 MB) em segundo plano — a live segue normal…");
            // clears a partial file left by an earlier failed attempt.
            File.Delete(tmp);
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
            // headers-only so the ~77 MB body is streamed to disk rather than buffered in memory.
            using var resp = await http.GetAsync(Url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
            resp.EnsureSuccessStatusCode();
            long total = resp.Content.Headers.ContentLength ?? 0;
            using (var origem = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
            using (var arquivo = File.Create(tmp))
            {
                byte[] buf = new byte[131072];
                long lidos = 0; int ultimoAviso = 0;
                int n;
                while ((n = await origem.ReadAsync(buf).ConfigureAwait(false)) > 0)
                {
                    await arquivo.WriteAsync(buf.AsMemory(0, n)).ConfigureAwait(false);
                    lidos += n;
                    if (total > 0)
                    {
                        int por = (int)(lidos * 100 / total);
                        // rounds down to a multiple of 25, so a jump from 0% to 60% logs "50%"
                        // once and the next message waits for 75%.
                        if (por >= ultimoAviso + 25) { ultimoAviso = por - por % 25; log?.Invoke($"motor de compatibilidade: {ultimoAviso}% baixado"); }
                    }
                }
            }
            // catches truncated downloads even when the server sent no Content-Length.
            if (new FileInfo(tmp).Length < MinimoBytes)
                throw new Exception("o download veio pequeno demais (rede caiu no meio?)");
            if (!RodaVersion(tmp))
                throw new Exception("o arquivo baixado nao executa nesta maquina");
            File.Move(tmp, Ambiente.ArqFfmpegCompat, overwrite: true);      // a partir daqui o Ambiente.AcharFfmpegCompat() já acha
            log?.Invoke("motor de compatibilidade pronto — a proxima transmissao (ou reconexao) ja tenta a placa NVIDIA.");
            return true;
        }
        catch (Exception e)
        {
            // cleanup errors are swallowed so the original failure is what gets logged.
            try { File.Delete(tmp); } catch { }
            log?.Invoke("nao consegui baixar o motor de compatibilidade: " + e.Message);
            log?.Invoke("(a live continua com o encoder atual; atualizar o driver da NVIDIA tambem resolve)");
            return false;
        }
        finally { Interlocked.Exchange(ref _baixando, 0); }
    }

    // o binário baixado tem que rodar `-version` e sair 0
    private static bool RodaVersion(string exe)
    {
        try
        {
            var psi = new ProcessStartInfo(exe) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            psi.ArgumentList.Add("-version");
            using var p = Process.Start(psi);
            if (p == null) return false;
            // a binary that hangs past 15 s is killed along with its child processes and rejected.
            if (!p.WaitForExit(15000)) { try { p.Kill(true); } catch { } return false; }
            return p.ExitCode == 0;
        }
        catch { return false; }
    }
}
