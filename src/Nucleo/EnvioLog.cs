/*
 * Reads at most the last 512 KiB of the app log, optionally prefixed by one "MAQUINA" summary
 * line, and posts it as UTF-8 plain text to the site's log endpoint, with channel, reason and
 * version in the query string. One shared HttpClient with a 30-second timeout serves every call,
 * and any failure while reading or sending returns false.
 */
using System.Net.Http;
using System.Text;

namespace DalnoRo.Nucleo;

/// <summary>Manda o fim do arquivo de log pro servidor (/diag-app/log), pro Welbetra ver.</summary>
public static class EnvioLog
{
    private const int MaxBytes = 512 * 1024;
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>true = o servidor aceitou; qualquer falha vira false, nunca exceção.</summary>
    public static async Task<bool> EnviarAsync(string? canal, string motivo, string versao, bool comMaquina)
    {
        try
        {
            string texto = "";
            if (File.Exists(Ambiente.ArqLog))
            {
                // FileShare.ReadWrite lets the log be read while another handle still has it open
                // for writing.
                using var f = new FileStream(Ambiente.ArqLog, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                // A 2 MiB log is read from 512 KiB before its end, so the text can start partway
                // through a line.
                if (f.Length > MaxBytes) f.Seek(-MaxBytes, SeekOrigin.End);
                using var r = new StreamReader(f);
                texto = await r.ReadToEndAsync().ConfigureAwait(false);
            }
            if (comMaquina) texto = "MAQUINA " + Maquina.Resumo(Maquina.Ler()) + "\n" + texto;
            // A null or blank channel is sent as "sem-canal"; each value is escaped for the query
            // string.
            var url = Ambiente.Link + "/diag-app/log?canal=" + Uri.EscapeDataString(string.IsNullOrWhiteSpace(canal) ? "sem-canal" : canal)
                      + "&motivo=" + Uri.EscapeDataString(motivo ?? "") + "&versao=" + Uri.EscapeDataString(versao ?? "");
            using var conteudo = new StringContent(texto, Encoding.UTF8, "text/plain");
            using var resp = await Http.PostAsync(url, conteudo).ConfigureAwait(false);
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }
}
