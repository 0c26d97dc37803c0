/*
 * Moves a process, by default the current one, into the realtime GPU scheduling class through
 * D3DKMTSetProcessSchedulingPriorityClass, first enabling SeIncreaseBasePriorityPrivilege on the
 * current process token. The privilege attempt runs once and its outcome is cached for all later
 * calls, even after a failure. The DALNORO_GPU_PRIO variable disables the request, and the result
 * is the call's NTSTATUS or -1.
 */
using System.Runtime.InteropServices;

namespace DalnoRo.Nucleo;

/// <summary>Prioridade de agendamento de GPU (D3DKMT) pro processo. Precisa do privilegio
/// SeIncreaseBasePriority, que NAO vem habilitado por padrao; habilitamos na primeira chamada.</summary>
public static class PrioridadeGpu
{
    // D3DKMT_SCHEDULINGPRIORITY_CLASS: IDLE=0, BELOW_NORMAL=1, NORMAL=2, ABOVE_NORMAL=3, HIGH=4,
    // REALTIME=5.
    private const int REALTIME = 5;
    public const int ThreadDoDiscord = 0x40000010;

    /// <summary>DALNORO_GPU_PRIO=0 desliga.</summary>
    public static bool Desligada =>
        Environment.GetEnvironmentVariable("DALNORO_GPU_PRIO") == "0";

    /// <summary>
    /// Null means the privilege has not been tried yet; after the first attempt the stored result
    /// is returned without retrying.
    /// </summary>
    private static bool? _privilegio;

    private static bool TemPrivilegio()
    {
        if (_privilegio is { } ja) return ja;
        bool ok = false;
        const uint TOKEN_ADJUST_PRIVILEGES = 0x0020, TOKEN_QUERY = 0x0008;
        if (OpenProcessToken(GetCurrentProcess(), TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, out var token))
        {
            if (LookupPrivilegeValueW(null, "SeIncreaseBasePriorityPrivilege", out long luid))
            {
                // SE_PRIVILEGE_ENABLED = 0x00000002
                var tp = new TokenPrivilegio { Quantos = 1, Luid = luid, Atributos = 0x00000002 };
                // AdjustTokenPrivileges can succeed without granting the privilege, reporting
                // ERROR_NOT_ALL_ASSIGNED, so only a last error of 0 counts as enabled.
                ok = AdjustTokenPrivileges(token, false, ref tp, 0, IntPtr.Zero, IntPtr.Zero)
                     && Marshal.GetLastWin32Error() == 0;
            }
            // The token handle is closed whether or not the lookup succeeded.
            CloseHandle(token);
        }
        _privilegio = ok;
        return ok;
    }

    /// <summary>0 = STATUS_SUCCESS; -1 = desligada ou sem privilegio.</summary>
    public static int PedirRealtime(IntPtr? processo = null)
    {
        // The privilege is enabled on this process's token even when another process handle is
        // passed.
        if (Desligada || !TemPrivilegio()) return -1;
        return D3DKMTSetProcessSchedulingPriorityClass(processo ?? GetCurrentProcess(), REALTIME);
    }

    /// <summary>
    /// Mirrors TOKEN_PRIVILEGES with one LUID_AND_ATTRIBUTES entry; Pack = 4 puts the 8-byte LUID
    /// at offset 4 instead of 8, giving 16 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct TokenPrivilegio
    {
        public int Quantos;
        public long Luid;
        public int Atributos;
    }

    [DllImport("gdi32.dll")]
    private static extern int D3DKMTSetProcessSchedulingPriorityClass(IntPtr processo, int classe);
    [DllImport("kernel32.dll")] private static extern IntPtr GetCurrentProcess();
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool CloseHandle(IntPtr h);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(IntPtr processo, uint acesso, out IntPtr token);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool LookupPrivilegeValueW(
        string? sistema, string nome, out long luid);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool AdjustTokenPrivileges(
        IntPtr token, bool desligarTodos, ref TokenPrivilegio novo, int tam,
        IntPtr anterior, IntPtr tamAnterior);
}
