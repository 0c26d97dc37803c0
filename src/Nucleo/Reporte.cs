using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace DalnoRo.Nucleo
{
    /// <summary>Mantém o canal no painel: manda um ping a cada 45 s com a versão instalada.</summary>
    public static class Reporte
    {
        /// <summary>
        /// The wait runs after the requests finish, so pings are 45 s apart plus request time. Each
        /// request can take up to 6 s, so three requests give up to 63 s, plus any log upload.
        /// </summary>
        private const int IntervaloS = 45;

        private static CancellationTokenSource _cts;
        public static event Action<int> Viewers;

        /// <summary>Começa a mandar ping do canal. Para o anterior, se houver (troca de conexão / reconexão).</summary>
        public static void Iniciar(string canal)
        {
            // Stop first so only one loop runs. A blank channel still stops the previous loop.
            Parar();
            if (string.IsNullOrWhiteSpace(canal)) return;
            // The loop gets this local token, so later changes to _cts never cancel it by mistake.
            var cts = new CancellationTokenSource();
            _cts = cts;
            _ = Rodar(canal, cts.Token);
        }

        public static void Parar()
        {
            // Exchange clears the field, so concurrent calls cancel and dispose the same source
            // only once.
            var old = Interlocked.Exchange(ref _cts, null);
            try { old?.Cancel(); } catch { }
            try { old?.Dispose(); } catch { }
        }

        /// <summary>Pergunta, agora e de uma vez, se o Welbetra pediu o log desta máquina — pra não esperar o
        /// próximo ping de 45 s.</summary>
        public static void ChecarPedidoUmaVez(string canal)
        {
            if (string.IsNullOrWhiteSpace(canal)) return;
            // Uses its own client and no token, so Parar does not cut this check short.
            _ = Task.Run(async () => { using var h = new HttpClient { Timeout = TimeSpan.FromSeconds(6) }; await ChecarPedido(h, canal, CancellationToken.None).ConfigureAwait(false); });
        }

        private static async Task Rodar(string canal, CancellationToken ct)
        {
            // The version is read once per loop, so a new version is reported only after Iniciar
            // runs again.
            var corpo = JsonSerializer.Serialize(new { canal, versao = Atualizacao.AtualTexto });
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(6) };
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // The content is disposed every pass, so it is rebuilt from the same string.
                    using var conteudo = new StringContent(corpo, Encoding.UTF8, "application/json");
                    await http.PostAsync(Ambiente.Link + "/versao-app", conteudo, ct).ConfigureAwait(false);
                }
                catch { }
                // Runs even when the post fails, because the empty catch above swallows the error.
                await ChecarPedido(http, canal, ct).ConfigureAwait(false);
                await LerViewers(http, canal, ct).ConfigureAwait(false);
                // Cancellation makes Delay throw; returning here is the normal way out of the
                // loop.
                try { await Task.Delay(TimeSpan.FromSeconds(IntervaloS), ct).ConfigureAwait(false); }
                catch { return; }
            }
        }

        /// <summary>O ping de 45 s também traz o pedido de log do Welbetra: se ele marcou "pedir log" neste canal,
        /// manda o log na hora.</summary>
        private static async Task ChecarPedido(HttpClient http, string canal, CancellationToken ct)
        {
            try
            {
                var json = await http.GetStringAsync(Ambiente.Link + "/diag-app/pedido?canal=" + Uri.EscapeDataString(canal), ct).ConfigureAwait(false);
                if (!PediuLog(json)) return;
                Transmissao.GravarLog("o Welbetra pediu o log desta maquina — enviando");
                await EnvioLog.EnviarAsync(canal, "pedido", Atualizacao.AtualTexto, true).ConfigureAwait(false);
            }
            catch { }
        }

        /// <summary>Se o JSON do /diag-app/pedido de um canal traz <c>pedirLog: true</c>.</summary>
        public static bool PediuLog(string json)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                // Only a JSON true counts; "true" as a string, 1, or unparseable text gives false.
                return doc.RootElement.TryGetProperty("pedirLog", out var p) && p.ValueKind == JsonValueKind.True;
            }
            catch { return false; }
        }

        /// <summary>Le o /canais.json e, se este canal estiver no ar, passa o viewers no Live (Viewers).</summary>
        private static async Task LerViewers(HttpClient http, string canal, CancellationToken ct)
        {
            try
            {
                var json = await http.GetStringAsync(Ambiente.Link + "/canais.json", ct).ConfigureAwait(false);
                var v = ViewersDe(json, canal);
                if (v >= 0) Viewers?.Invoke(v);
                var n = NiveisDe(json, canal);
                if (n.HasValue) Assistindo?.Invoke(n.Value);
            }
            catch { }
        }

        /// <summary>Assistindo por faixa (HD / Leve / Médio) de um canal no ar.</summary>
        public readonly record struct Niveis(int Hd, int Medio, int Leve);
        public static event Action<Niveis> Assistindo;

        /// <summary>Divisão por faixa do viewer de um canal numa lista {"canais":[...]} do painel. null se
        /// o canal não está na lista ou a resposta veio quebrada. Parser puro — testável offline.</summary>
        public static Niveis? NiveisDe(string json, string canal)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                if (!doc.RootElement.TryGetProperty("canais", out var arr)) return null;
                // A missing or non-numeric Medio/Leve reads as 0, but a missing viewersHd makes
                // the result null.
                int Le(JsonElement c, string k) => c.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : 0;
                foreach (var c in arr.EnumerateArray())
                    if (c.TryGetProperty("nome", out var nm) && nm.GetString() == canal)
                        return c.TryGetProperty("viewersHd", out var hd) && hd.ValueKind == JsonValueKind.Number
                            ? new Niveis(hd.GetInt32(), Le(c, "viewersMedio"), Le(c, "viewersLeve"))
                            : null;
                return null;
            }
            catch { return null; }
        }

        /// <summary>O viewers do canal dentro da lista de canais do painel.
        /// -1 se o canal não está na lista (não está no ar, no canal, ou o JSON veio quebrado).
        /// Parser puro — testável sem rede.</summary>
        public static int ViewersDe(string json, string canal)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                if (!doc.RootElement.TryGetProperty("canais", out var arr)) return -1;
                // A listed channel without a numeric "viewers" gives 0, not -1, so Viewers still
                // fires.
                foreach (var c in arr.EnumerateArray())
                    if (c.TryGetProperty("nome", out var nm) && nm.GetString() == canal)
                        return c.TryGetProperty("viewers", out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : 0;
                return -1;
            }
            catch { return -1; }
        }
    }
}
