using System.Runtime.InteropServices;

namespace DalnoRo.Nucleo;

/// <summary>Tira o processo da economia de energia do Windows (power throttling): velocidade de
/// execução e resolução do timer.</summary>
public static class EsperaPrecisa
{
    private const int ProcessPowerThrottling = 4;
    private const uint ExecutionSpeed = 0x1, IgnoreTimerResolution = 0x4;

    /// <returns>O que foi desligado; "" quando o Windows recusou.</returns>
    public static string RecusarEconomia(IntPtr processo)
    {
        var feito = new List<string>();
        foreach (var (bit, nome) in new[] { (ExecutionSpeed, "velocidade"), (IgnoreTimerResolution, "resolucao do timer") })
        {
            var s = new PROCESS_POWER_THROTTLING_STATE { Version = 1, ControlMask = bit, StateMask = 0 };
            try { if (SetProcessInformation(processo, ProcessPowerThrottling, ref s, (uint)Marshal.SizeOf(s))) feito.Add(nome); }
            catch { }
        }
        return string.Join(" + ", feito);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PROCESS_POWER_THROTTLING_STATE { public uint Version, ControlMask, StateMask; }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetProcessInformation(IntPtr processo, int classe, ref PROCESS_POWER_THROTTLING_STATE info, uint tam);
}
