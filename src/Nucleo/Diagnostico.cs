namespace DalnoRo.Nucleo;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;

/// <summary>
/// Telemetria do app para o servidor (/diag-app): so metadados (versao, canal, maquina) e eventos
/// do programa. O envio roda em segundo plano, no maximo um a cada 3,2 s, com fila de ate 6 itens.
/// </summary>
public static class Diagnostico
{
    // Timeout curto: um servidor que nao responde nao pode prender o envio.
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private static readonly object _trava = new();
    private static DateTime _ultimo = DateTime.MinValue;
    private static readonly Queue<(string canal, string cargaUtil)> _fila = new();
    /// Ja ha um Drenar rodando.
    private static bool _drenando;

    /// true desliga o envio.
    public static bool Desligado;

    public static string Montar(string tipo, string canal, IDictionary<string, object>? dados, Perfil? maquina)
    {
        var carga = new Dictionary<string, object>
        {
            ["tipo"] = tipo ?? "app",
            ["canal"] = canal ?? "",
            ["app"] = Atualizacao.AtualTexto,
            ["quando"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
            ["origem"] = "app",
        };
        if (dados != null)
            foreach (var kv in dados)
                if (kv.Value != null) carga[kv.Key] = kv.Value;
        if (maquina != null) carga["maquina"] = maquina;
        return JsonSerializer.Serialize(carga);
    }

    /// Dispara e nao espera: telemetria NUNCA pode atrasar o programa. A carga entra na fila e,
    /// se ninguem estiver drenando, comeca um novo Drenar.
    public static void Enviar(string? canal, string tipo, Dictionary<string, object?>? dados, bool forcar)
    {
        if (Desligado) return;
        if (string.IsNullOrWhiteSpace(canal)) canal = "sem-canal";
        Task.Run(() =>
        {
            try
            {
                var carga = Montar(tipo, canal!, dados, forcar ? Maquina.Ler() : null);
                lock (_trava)
                {
                    _fila.Enqueue((canal!, carga));
                    while (_fila.Count > 6) _fila.Dequeue();
                    if (_drenando) return;
                    _drenando = true;
                }
                _ = Drenar();
            }
            catch { }
        });
    }

    private static async Task Drenar()
    {
        while (true)
        {
            (string canal, string carga) item;
            lock (_trava)
            {
                if (_fila.Count == 0) { _drenando = false; return; }
                item = _fila.Dequeue();
            }
            var desdeUltimo = DateTime.UtcNow - _ultimo;
            if (desdeUltimo.TotalSeconds < 3.2)
                await Task.Delay(TimeSpan.FromSeconds(3.2) - desdeUltimo).ConfigureAwait(false);
            _ultimo = DateTime.UtcNow;
            try
            {
                using var conteudo = new StringContent(item.carga, Encoding.UTF8, "application/json");
                using var r = await Http.PostAsync(Ambiente.Link + "/diag-app?canal=" + Uri.EscapeDataString(item.canal), conteudo).ConfigureAwait(false);
                if (!r.IsSuccessStatusCode)
                    Transmissao.GravarLog($"diagnostico: servidor respondeu {(int)r.StatusCode}");
            }
            catch (Exception e) { Transmissao.GravarLog("diagnostico: nao foi (" + e.GetType().Name + ")"); }
        }
    }
}
