using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace DalnoRo.Nucleo
{
    /// <summary>
    /// Sonda dos encoders de hardware num PROCESSO FILHO. O filho escreve o
    /// resultado num arquivo temporário; o resultado fica guardado na memória
    /// e na entrada da máquina.
    /// </summary>
    public static class SondaEncoder
    {
        /// <summary>O último resultado conhecido.</summary>
        public static SondaResultado? Ultimo { get; private set; }

        /// <summary>
        /// Null properties are left out of the JSON; Ler rebuilds missing lists, so the result
        /// reads back the same.
        /// </summary>
        private static readonly JsonSerializerOptions Opcoes = new()
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        };

        public static string Serializar(SondaResultado r) =>
            JsonSerializer.Serialize(r ?? new SondaResultado(), Opcoes);

        /// <summary>
        /// Returns null for blank or unparseable text. Null lists are replaced with empty ones, so
        /// callers can iterate Placas and Encoders without checks.
        /// </summary>
        public static SondaResultado? Ler(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            try
            {
                var r = JsonSerializer.Deserialize<SondaResultado>(json);
                if (r == null) return null;
                r.Placas ??= new List<SondaPlaca>();
                foreach (var p in r.Placas) p.Encoders ??= new List<string>();
                return r;
            }
            catch { return null; }
        }

        /// <summary>Alguma placa da sonda funcionou?</summary>
        public static bool AlgumaFunciona(SondaResultado r)
        {
            // An empty or missing list counts as no working board.
            if (r == null || r.Placas == null) return false;
            foreach (var p in r.Placas) if (p.Ok) return true;
            return false;
        }

        /// <summary>
        /// Sonda completa, com ao menos uma placa, e nenhuma funcionou.
        /// </summary>
        public static bool NenhumaFunciona(SondaResultado r) =>
            r != null && r.Completa && r.Placas != null && r.Placas.Count > 0
            && !AlgumaFunciona(r);

        /// <summary>
        /// A frase curta para o mostrador: o veredito por placa e, na falha,
        /// a etapa e o erro abreviado.
        /// </summary>
        public static string Resumo(SondaResultado r)
        {
            if (r == null) return "sem sondagem";
            if (!r.Completa)
                return "sondagem incompleta" + (string.IsNullOrEmpty(r.Erro) ? "" : " (" + r.Erro + ")");
            // Both early branches append the error in parentheses only when there is one.
            if (r.Placas == null || r.Placas.Count == 0)
                return "nenhuma placa" + (string.IsNullOrEmpty(r.Erro) ? "" : " (" + r.Erro + ")");

            var itens = new List<string>();
            foreach (var p in r.Placas)
            {
                var nome = string.IsNullOrWhiteSpace(p.Nome) ? "placa" : p.Nome.Trim();
                itens.Add(p.Ok
                    ? $"{nome}: ok ({p.Escolhido}, {p.Ms} ms)"
                    : nome + ": falhou em '" + p.Etapa + "'" +
                      (string.IsNullOrEmpty(p.Erro) ? "" : " (" + Curto(p.Erro) + ")"));
            }
            return string.Join("; ", itens);
        }

        /// <summary>
        /// Cuts at 120 characters and adds an ellipsis, so one long driver error cannot swamp the
        /// status line.
        /// </summary>
        private static string Curto(string s) => s.Length <= 120 ? s : s.Substring(0, 120) + "…";

        /// <summary>
        /// Roda a sonda num PROCESSO FILHO (<c>--sondar</c>): o filho escreve o
        /// resultado num arquivo TEMPORÁRIO, e o app o derruba se passar do prazo.
        /// </summary>
        /// <param name="limite">O prazo do <b>filho inteiro</b>; passado ele, o filho é derrubado.</param>
        public static async Task<SondaResultado> ExecutarFilho(TimeSpan limite, Action<string> log)
        {
            log ??= _ => { };
            // Timestamp in UTC, ISO form, invariant culture; a result read from the child gets
            // this same value.
            var r = new SondaResultado { Quando = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture) };
            string? arquivo = null;
            try
            {
                // The child is this same executable, started with --sondar.
                var exe = Environment.ProcessPath;
                if (string.IsNullOrEmpty(exe) || !File.Exists(exe))
                {
                    r.Erro = "sem caminho do executavel";
                    return Guardar(r, log);
                }

                // PID plus TickCount64 in the name keeps parallel instances and repeated probes
                // from sharing a result file.
                arquivo = Path.Combine(Path.GetTempPath(),
                    "stream-sonda-" + Environment.ProcessId + "-" + Environment.TickCount64 + ".json");
                var info = new ProcessStartInfo(exe, "--sondar=\"" + arquivo + "\"")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                };
                var sw = Stopwatch.StartNew();
                using (var p = Process.Start(info))
                {
                    if (p == null) { r.Erro = "nao iniciou"; return Guardar(r, log); }
                    var saiu = p.WaitForExitAsync();
                    // The limit covers the whole child. On timeout the tree is killed and any
                    // partial file is ignored; finally still deletes it.
                    if (await Task.WhenAny(saiu, Task.Delay(limite)).ConfigureAwait(false) != saiu)
                    {
                        try { p.Kill(entireProcessTree: true); } catch { }
                        r.Erro = $"travou ({(int)limite.TotalSeconds} s) — derrubado";
                        return Guardar(r, log);
                    }
                    // A missing or unreadable file counts as no result. Exit code 0 then means it
                    // ran but wrote nothing, and any other code is shown in hex with the elapsed
                    // time.
                    var lido = File.Exists(arquivo) ? Ler(File.ReadAllText(arquivo)) : null;
                    if (lido == null)
                    {
                        r.Erro = p.ExitCode == 0
                            ? "nao escreveu o resultado"
                            : $"caiu (codigo 0x{p.ExitCode:X8}) em {sw.ElapsedMilliseconds} ms";
                        return Guardar(r, log);
                    }
                    // The parent's start time replaces the child's, so Quando always marks when
                    // the parent asked.
                    lido.Quando = r.Quando;
                    return Guardar(lido, log);
                }
            }
            catch (Exception e)
            {
                r.Erro = e.GetType().Name + ": " + e.Message;
                return Guardar(r, log);
            }
            finally
            {
                // Runs on every path, timeout and exceptions included; a delete failure is
                // ignored.
                try { if (arquivo != null && File.Exists(arquivo)) File.Delete(arquivo); } catch { }
            }
        }

        private static SondaResultado Guardar(SondaResultado r, Action<string> log)
        {
            Ultimo = r;
            // Maquina.Ler returns the cached profile, so this attaches the probe to the profile
            // that is already loaded.
            try { Maquina.Ler().Encoders = r; } catch { } // para a próxima sessão e para as telas
            try
            {
                // A throwing log callback must not replace a result that is already stored.
                log("sonda de encoders: " + Resumo(r));
            }
            catch { }
            return r;
        }
    }
}
