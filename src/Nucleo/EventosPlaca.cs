using System.Diagnostics;
using System.Globalization;

namespace DalnoRo.Nucleo;

/// <summary>Os avisos do driver de vídeo no log de eventos "Sistema" do Windows (ex.: 4101, "o driver
/// de vídeo parou de responder"), pro campo "windows" do diagnóstico e pro aviso durante a live.</summary>
public static class EventosPlaca
{
    private static readonly string[] Fontes = { "nvlddmkm", "amdkmdag", "amdkmdap", "igfx", "Display" };

    private static bool DaPlaca(EventLogEntry e) =>
        Fontes.Any(f => e.Source.StartsWith(f, StringComparison.OrdinalIgnoreCase));

    private static Dictionary<string, object?> Item(EventLogEntry e)
    {
        string texto;
        try { texto = e.Message.Replace("\r", " ").Replace("\n", " ").Trim(); } catch { texto = ""; }
        return new()
        {
            ["quando"] = e.TimeGenerated.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
            ["fonte"] = e.Source,
            ["id"] = (int)(e.InstanceId & 0xFFFF),
            ["texto"] = texto.Length > 200 ? texto[..200] : texto,
        };
    }

    /// <summary>Até <paramref name="max"/> avisos da placa desde <paramref name="desde"/>; vazio se o log não abre.</summary>
    public static List<Dictionary<string, object?>> Desde(DateTime desde, int max)
    {
        var r = new List<Dictionary<string, object?>>();
        try
        {
            using var log = new EventLog("System");
            var entradas = log.Entries;
            var limite = desde.ToUniversalTime();
            for (int i = entradas.Count - 1; i >= 0 && r.Count < max; i--)
            {
                var e = entradas[i];
                if (e.TimeGenerated.ToUniversalTime() < limite) break;
                if (DaPlaca(e)) r.Insert(0, Item(e));
            }
        }
        catch { }
        return r;
    }

    /// <summary>Chama <paramref name="aviso"/> a cada aviso novo da placa; null se o log não abre.</summary>
    public static IDisposable? Vigiar(Action<Dictionary<string, object?>> aviso)
    {
        try
        {
            var log = new EventLog("System");
            log.EntryWritten += (_, a) =>
            {
                try { if (DaPlaca(a.Entry)) aviso(Item(a.Entry)); } catch { }
            };
            log.EnableRaisingEvents = true;
            return log;
        }
        catch { return null; }
    }
}
