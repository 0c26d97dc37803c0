/*
 * Lists the current monitors and windowed apps so a control screen can offer choices. Telas walks
 * DXGI adapters and their outputs to tag each desktop-attached monitor with its GPU index. It
 * falls back to TelasPorPosicao (EnumDisplayMonitors plus GetMonitorInfo) when DXGI throws or
 * finds nothing. Both paths look up HdrPorDispositivo, which maps GDI device names to the active
 * HDR state through the DisplayConfig API. Miniatura turns a monitor's rectangle into a JPEG data
 * URI, and Apps, PaisDosProcessos and SoRaizes group running processes by name and reduce each
 * name's PIDs to root processes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json.Serialization;

namespace DalnoRo.Nucleo
{
    /// <summary>Telas (monitores) e apps disponíveis no Windows — para a tela de controle mostrar escolhas.</summary>
    public static partial class Sistema
    {
        /// <summary>
        /// Monitores atuais com o índice do adaptador GPU (via DXGI).
        /// A gravação tem que estar na MESMA GPU que os monitores, senão a janela capturada fica preta.
        /// Cai para GetMonitorInfo, sem GPU, se a enumeração DXGI falhar.
        /// </summary>
        public static List<Tela> Telas()
        {
            // Covers the whole DXGI path, so any COM or marshaling exception lands on
            // TelasPorPosicao instead of escaping.
            try
            {
                // Built once before the loops, so each output costs only a dictionary lookup; the
                // keys are GDI device names.
                var hdrPorDisp = HdrPorDispositivo();   // Gdi device name → HDR ativo?
                var telas = new List<Tela>();
                // The IID comes from the Guid attribute on the interface declared below, so the
                // factory is created for exactly that interface.
                Guid iidFactory = typeof(IDXGIFactory1).GUID;
                // An HRESULT of zero or more means success; a failure skips straight to the
                // fallback at the end.
                if (CreateDXGIFactory1(ref iidFactory, out IDXGIFactory1 factory) >= 0 && factory != null)
                {
                    // At most 8 adapters are probed, and the first nonzero EnumAdapters result
                    // ends the search, so adapters are assumed to be numbered without gaps.
                    for (uint a = 0; a < 8; a++)    // todos os adaptadores (o Optimus pode ter 2+)
                    {
                        if (factory.EnumAdapters(a, out IDXGIAdapter adapter) != 0 || adapter == null) break;
                        // At most 16 outputs per adapter; as with adapters, the first failing
                        // index stops this adapter's enumeration.
                        for (uint o = 0; o < 16; o++)    // todos os "outputs" de cada um
                        {
                            if (adapter.EnumOutputs(o, out IDXGIOutput output) != 0 || output == null) break;
                            // A failing GetDesc only skips this output, unlike EnumOutputs above,
                            // which stops the adapter.
                            if (output.GetDesc(out DXGI_OUTPUT_DESC d) != 0) continue;   // monitor "fantasma" pode falhar
                            if (d.AttachedToDesktop == 0) continue;   // precisa estar acoplado ao desktop
                            // Size is right minus left in virtual-desktop pixels, e.g. Left 1920
                            // and Right 3840 give W = 1920.
                            int w = d.DesktopCoordinates.Right - d.DesktopCoordinates.Left;
                            int h = d.DesktopCoordinates.Bottom - d.DesktopCoordinates.Top;
                            // "Principal" is inferred from a top-left corner at (0,0), which is
                            // where the primary monitor sits in virtual-desktop coordinates.
                            bool principal = d.DesktopCoordinates.Left == 0 && d.DesktopCoordinates.Top == 0;
                            // A device missing from the HDR map leaves hdr at its default of
                            // false.
                            hdrPorDisp.TryGetValue(d.DeviceName ?? "", out bool hdr);
                            // Indice is the output index within its own adapter, so monitors on
                            // two GPUs can both have Indice 0 and only Adaptador tells them apart.
                            // The label number is a running count across all adapters, and the GPU
                            // tag is 1-based and shown only from the second adapter, e.g. a = 1
                            // gives "[GPU 2]".
                            telas.Add(new Tela
                            {
                                Indice = (int)o,
                                Adaptador = (int)a,
                                Hdr = hdr,
                                HMon = d.Monitor,
                                X = d.DesktopCoordinates.Left,
                                Y = d.DesktopCoordinates.Top,
                                W = w,
                                H = h,
                                Rotulo = $"Monitor {telas.Count + 1}" + (principal ? " (principal)" : "") + $" — {w}x{h}"
                                       + (a > 0 ? $"  [GPU {a + 1}]" : "")
                                       + (hdr ? "  ⚠ HDR ligado" : ""),
                            });
                        }
                    }
                    // A working factory that yields no attached outputs still falls back.
                    return telas.Count > 0 ? telas : TelasPorPosicao();
                }
            }
            catch { /* cai pro caminho antigo */ }
            return TelasPorPosicao();
        }

        /// <summary>
        /// Fallback without GPU data: Adaptador keeps its default, and Indice is reassigned by
        /// left-edge order.
        /// </summary>
        private static List<Tela> TelasPorPosicao()
        {
            var hdrPorDisp = HdrPorDispositivo();
            // índice = ordem por X crescente.
            var achados = new List<(int x, int y, int w, int h, bool principal, bool hdr, nint hMon)>();
            try
            {
                // The callback runs once per monitor before EnumDisplayMonitors returns; returning
                // true keeps the enumeration going.
                EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, delegate (IntPtr h, IntPtr a, ref RECT r, IntPtr b)
                {
                    // cbSize must equal the extended struct size for GetMonitorInfoW to also fill
                    // szDevice, which the HDR lookup needs.
                    var mi = new MONITORINFOEX { cbSize = Marshal.SizeOf<MONITORINFOEX>() };
                    // Bit 1 of dwFlags is MONITORINFOF_PRIMARY; HDR counts only when the device is
                    // in the map and marked true.
                    if (GetMonitorInfoW(h, ref mi))
                        achados.Add((mi.rcMonitor.Left, mi.rcMonitor.Top, mi.rcMonitor.Right - mi.rcMonitor.Left, mi.rcMonitor.Bottom - mi.rcMonitor.Top, (mi.dwFlags & 1) != 0, hdrPorDisp.TryGetValue(mi.szDevice ?? "", out bool hdr) && hdr, h));
                    return true;
                }, IntPtr.Zero);
            }
            catch { }
            // If nothing was found, a single placeholder is returned with zero size, for which
            // Miniatura returns null.
            if (achados.Count == 0) return new List<Tela> { new Tela { Indice = 0, Rotulo = "Monitor principal" } };
            // Sorted by X ascending, e.g. monitors at X = -1920 and X = 0 become Indice 0 and 1;
            // OrderBy is stable, so equal X keeps enumeration order.
            return achados.OrderBy(a => a.x).Select((a, i) => new Tela
            {
                Indice = i,
                Hdr = a.hdr,
                HMon = a.hMon,
                X = a.x,
                Y = a.y,
                W = a.w,
                H = a.h,
                Rotulo = $"Monitor {i + 1}" + (a.principal ? " (principal)" : "") + $" — {a.w}x{a.h}" + (a.hdr ? "  ⚠ HDR ligado" : ""),
            }).ToList();
        }

        /// <summary>
        /// Miniaturinha (JPEG, 360 px de largura por padrão) da tela inteira, pra não errar o monitor no
        /// multi-monitor.
        /// </summary>
        public static string? Miniatura(Tela t, int largura = 360)
        {
            // Any failure in capture, scaling or encoding yields null rather than an exception.
            try
            {
                // Rejects the zero-sized placeholder and any degenerate rectangle before a Bitmap
                // is allocated.
                if (t == null || t.W <= 0 || t.H <= 0) return null;
                using var pleno = new Bitmap(t.W, t.H);   // 32bppARGB
                // The source point is in virtual-desktop coordinates and may be negative for
                // monitors left of or above the primary.
                using (var g = Graphics.FromImage(pleno))
                    g.CopyFromScreen(t.X, t.Y, 0, 0, new Size(t.W, t.H));
                // Height keeps the aspect ratio: 1920x1080 at width 360 gives 202.5, which
                // Math.Round's default to-even rule turns into 202; Max keeps at least one row.
                int altura = Math.Max(1, (int)Math.Round(largura * (double)t.H / t.W));
                using var miniatura = new Bitmap(largura, altura);
                using (var g = Graphics.FromImage(miniatura))
                {
                    // Bicubic filtering for the large downscale from full resolution.
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.DrawImage(pleno, 0, 0, largura, altura);
                }
                // The JPEG encoder is found by MIME type; without one there is no thumbnail.
                var codec = ImageCodecInfo.GetImageEncoders().FirstOrDefault(c => c.MimeType == "image/jpeg");
                if (codec == null) return null;
                using var pars = new EncoderParameters(1);
                // JPEG quality on GDI+'s 0–100 scale, passed as a long as the Quality parameter
                // requires.
                pars.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 62L);
                using var ms = new MemoryStream();
                miniatura.Save(ms, codec, pars);
                // A complete data URI, usable directly as an image source.
                return "data:image/jpeg;base64," + Convert.ToBase64String(ms.ToArray());
            }
            catch { return null; }
        }

        /// <summary>
        /// HDR ligado neste monitor específico? Via DisplayConfig (HDR é por saída/target, não por adaptador) — dá pra
        /// ter o painel interno em HDR e o externo em SDR (ou vice-versa). null se não deu pra consultar.
        /// </summary>
        public static bool? HdrDoMonitor(nint hMon)
        {
            // Null means unknown, which callers can tell apart from a definite false.
            if (hMon == IntPtr.Zero) return null;
            try
            {
                var mi = new MONITORINFOEX { cbSize = Marshal.SizeOf<MONITORINFOEX>() };
                // The GDI device name is the key into the HDR map, so a monitor without one cannot
                // be resolved.
                if (!GetMonitorInfoW(hMon, ref mi) || string.IsNullOrEmpty(mi.szDevice)) return null;
                // The whole DisplayConfig map is rebuilt on every call; a device absent from it
                // gives null.
                return HdrPorDispositivo().TryGetValue(mi.szDevice, out bool h) ? h : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Dispositivos GDI ("\\.\DISPLAY1" etc.) → HDR ativado agora, via DisplayConfig. Só melhor esforço —
        /// se QueryDisplayConfig/Get falhar, o monitor fica "desconhecido".
        /// </summary>
        private static Dictionary<string, bool> HdrPorDispositivo()
        {
            // Case-insensitive keys, so names from DXGI and from GetMonitorInfo match regardless
            // of casing.
            var map = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // Sizes are queried first and the arrays allocated from them; any nonzero status
                // returns the empty map and every monitor reads as not HDR or unknown.
                if (GetDisplayConfigBufferSizes(2 /* QDC_ONLY_ACTIVE_PATHS */, out uint nPaths, out uint nModes) != 0) return map;
                var paths = new DISPLAYCONFIG_PATH_INFO[nPaths];
                var modes = new DISPLAYCONFIG_MODE_INFO[nModes];
                // nPaths is updated by reference to the count actually filled, and the loop below
                // uses that value.
                if (QueryDisplayConfig(2, ref nPaths, paths, ref nModes, modes, IntPtr.Zero) != 0) return map;
                for (int i = 0; i < nPaths; i++)
                {
                    // The name is asked of the path's source, while the color state below is asked
                    // of its target, because HDR belongs to the target.
                    var src = new DISPLAYCONFIG_SOURCE_NAME();
                    src.header.type = 1;   // DISPLAYCONFIG_DEVICE_INFO_GET_SOURCE_NAME → GDI device name da fonte
                    src.header.size = (uint)Marshal.SizeOf<DISPLAYCONFIG_SOURCE_NAME>();
                    src.header.adapterId = paths[i].source.adapterId;
                    src.header.id = paths[i].source.id;
                    // A path whose source name can't be read is left out of the map, so its
                    // monitor stays unknown.
                    if (DisplayConfigGetDeviceInfo(ref src) != 0) continue;
                    // GET_ADVANCED_COLOR_INFO_2 traz o modo de cor ativo (SDR/WCG/HDR)
                    var adv2 = new DISPLAYCONFIG_ADVANCED_COLOR_INFO_2();
                    // Type 15 is the newer query; header.size must match the full struct or the
                    // call fails.
                    adv2.header.type = 15;
                    adv2.header.size = (uint)Marshal.SizeOf<DISPLAYCONFIG_ADVANCED_COLOR_INFO_2>();
                    adv2.header.adapterId = paths[i].target.adapterId;
                    adv2.header.id = paths[i].target.id;
                    bool hdr;
                    // Only activeColorMode 2 counts as HDR, so wide color gamut (1) reads as
                    // false.
                    if (DisplayConfigGetDeviceInfo(ref adv2) == 0)
                        hdr = adv2.activeColorMode == 2;   // 0=SDR, 1=WCG, 2=HDR
                    else
                    {
                        // If the newer query fails, the older one is tried, and HDR is read from
                        // the 0x2 bit of its value field.
                        var adv = new DISPLAYCONFIG_ADVANCED_COLOR_INFO();
                        adv.header.type = 9;   // GET_ADVANCED_COLOR_INFO
                        adv.header.size = (uint)Marshal.SizeOf<DISPLAYCONFIG_ADVANCED_COLOR_INFO>();
                        adv.header.adapterId = paths[i].target.adapterId;
                        adv.header.id = paths[i].target.id;
                        hdr = DisplayConfigGetDeviceInfo(ref adv) == 0 && (adv.value & 0x2 /* advancedColorEnabled */) != 0;   // fallback SDR/HDR
                    }
                    // Several paths with the same source name overwrite each other, and the last
                    // one wins.
                    map[src.viewGdiDeviceName ?? ""] = hdr;
                }
            }
            catch { }
            return map;
        }

        /// <summary>Apps com janela visível no seu PC (candidatos a rastrear pelo nome — só melhor esforço).</summary>
        public static List<App> Apps()
        {
            // One snapshot serves both passes and is disposed at the end, so PIDs and names stay
            // consistent between them.
            var todos = Process.GetProcesses();
            // todos os PIDs de cada nome de processo (Chrome/Edge/etc. têm vários processos por app).
            var porNome = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in todos)
            {
                // Reading a process can throw, e.g. if it has exited, so each process is guarded
                // on its own.
                try
                {
                    // Every PID of each name is recorded, including ignored and windowless
                    // processes, so Pids lists the whole app.
                    if (!porNome.TryGetValue(p.ProcessName, out var l)) porNome[p.ProcessName] = l = new List<int>();
                    l.Add(p.Id);
                }
                catch { }
            }

            var lista = new List<App>();
            // Holds one entry per name: the first process in enumeration order that has a
            // non-empty main window title supplies Pid and Titulo.
            var vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in todos)
            {
                string nome, titulo;
                int pid;
                try
                {
                    nome = p.ProcessName;
                    if (Ignorar.Contains(nome) || vistos.Contains(nome)) continue;
                    titulo = p.MainWindowTitle;
                    // Windowless processes are skipped before being marked as seen, so a later
                    // process with the same name and a window can still represent it.
                    if (string.IsNullOrEmpty(titulo)) continue;
                    pid = p.Id;
                }
                catch { continue; }
                vistos.Add(nome);
                // Pids falls back to just this PID if the first pass never recorded the name;
                // titles are cut to 45 characters.
                lista.Add(new App { Nome = nome, Pid = pid, Pids = porNome.TryGetValue(nome, out var ps) ? ps : new List<int> { pid }, Titulo = titulo.Length > 45 ? titulo.Substring(0, 45) : titulo });
            }
            // Process objects hold OS handles and are released even though only copied values are
            // returned.
            foreach (var p in todos) { try { p.Dispose(); } catch { } }
            // Sorted by name, ignoring case, for display.
            return lista.OrderBy(a => a.Nome, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>PID → PID-pai, dos processos rodando agora (via toolhelp). Vazio se não conseguir.</summary>
        public static Dictionary<int, int> PaisDosProcessos()
        {
            var pai = new Dictionary<int, int>();
            // 0x2 asks for a process snapshot; the PID argument is not used for that kind.
            IntPtr snap = CreateToolhelp32Snapshot(0x2 /* TH32CS_SNAPPROCESS */, 0);
            // Failure can come back as zero or as INVALID_HANDLE_VALUE (-1), so both are checked.
            if (snap == IntPtr.Zero || snap == new IntPtr(-1)) return pai;
            // An exception during the walk returns an empty map, not a partial one; the handle is
            // closed in finally either way.
            try
            {
                // dwSize must be set before Process32First, or the walk does not start.
                var pe = new PROCESSENTRY32 { dwSize = (uint)Marshal.SizeOf<PROCESSENTRY32>() };
                if (Process32First(snap, ref pe))
                {
                    do { pai[(int)pe.th32ProcessID] = (int)pe.th32ParentProcessID; }
                    while (Process32Next(snap, ref pe));
                }
            }
            catch { return new Dictionary<int, int>(); } finally { CloseHandle(snap); }
            return pai;
        }

        /// <summary>
        /// Dos PIDs de um app, mantém só os que NÃO são filhos de outro do mesmo app.
        /// Sem o mapa de pais, ou se nenhum sobrar, devolve tudo.
        /// </summary>
        public static List<int> SoRaizes(IEnumerable<int> pids, Dictionary<int, int> pai)
        {
            // Materialized so the input is enumerated only once, both for the set and for the
            // filter.
            var todos = pids.ToList();
            // Without parent data no PID can be ruled out, so all are kept.
            if (pai == null || pai.Count == 0) return todos;
            var conjunto = new HashSet<int>(todos);
            // A PID is a root if its parent is unknown or outside the set, e.g. PIDs 100 (parent
            // 50), 101 and 102 (parent 100) give [100].
            var raizes = todos.Where(p => !pai.TryGetValue(p, out int pp) || !conjunto.Contains(pp)).ToList();
            // If every PID has a parent in the set, e.g. two PIDs listed as each other's parent,
            // the full list is returned instead of an empty one.
            return raizes.Count > 0 ? raizes : todos;
        }

        /// <summary>
        /// Process names (without extension) that Apps never offers, matched ignoring case.
        /// </summary>
        private static readonly HashSet<string> Ignorar = new(StringComparer.OrdinalIgnoreCase)
        {
            "svchost", "csrss", "wininit", "services", "lsass", "smss", "registry", "dwm", "fontdrvhost", "spoolsv",
            "sihost", "taskhostw", "ctfmon", "explorer", "conhost", "cmd", "powershell", "pwsh", "python", "pythonw",
            "audiodg", "System", "Idle", "RuntimeBroker", "SearchHost", "StartMenu", "ShellExperienceHost",
            "TextInputHost", "dllhost", "WmiPrvSE", "SecurityHealthService", "MsMpEng", "NisSrv", "AudioCapture",
            "ffmpeg", "DalnoRo",
        };

        // ── Win32 via interop puro (sem pacote externo) ────────────────────────────

        [DllImport("user32.dll")]
        private static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr rect, MonitorEnum cb, IntPtr dados);

        /// <summary>
        /// Unicode marshaling, so szDevice is read as a UTF-16 string.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool GetMonitorInfoW(IntPtr hMon, ref MONITORINFOEX info);

        /// <summary>
        /// Returns an HRESULT; the out parameter comes back as a runtime-callable wrapper for the
        /// COM interface.
        /// </summary>
        [DllImport("dxgi.dll")]
        private static extern int CreateDXGIFactory1(ref Guid riid, out IDXGIFactory1 factory);

        // Mapa de HDR ativo por dispositivo (DisplayConfig).
        [DllImport("user32.dll")]
        private static extern int GetDisplayConfigBufferSizes(uint flags, out uint nPaths, out uint nModes);

        /// <summary>
        /// The [Out] arrays let the native side's writes be copied back into the managed arrays.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern int QueryDisplayConfig(uint flags, ref uint nPaths, [Out] DISPLAYCONFIG_PATH_INFO[] paths, ref uint nModes, [Out] DISPLAYCONFIG_MODE_INFO[] modes, IntPtr topologia);

        /// <summary>
        /// Three overloads bind the same export with different structs; the header's type and size
        /// tell the native side which one was passed.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern int DisplayConfigGetDeviceInfo(ref DISPLAYCONFIG_SOURCE_NAME info);

        [DllImport("user32.dll")]
        private static extern int DisplayConfigGetDeviceInfo(ref DISPLAYCONFIG_ADVANCED_COLOR_INFO info);

        [DllImport("user32.dll")]
        private static extern int DisplayConfigGetDeviceInfo(ref DISPLAYCONFIG_ADVANCED_COLOR_INFO_2 info);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr CreateToolhelp32Snapshot(uint flags, uint pid);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool Process32First(IntPtr snap, ref PROCESSENTRY32 e);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool Process32Next(IntPtr snap, ref PROCESSENTRY32 e);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr h);

        private const int DXGI_ERROR_NOT_FOUND = unchecked((int)0x887A0002);

        /// <summary>
        /// Matches the native monitor-enumeration callback; returning false would stop the
        /// enumeration.
        /// </summary>
        private delegate bool MonitorEnum(IntPtr hMon, IntPtr hdc, ref RECT r, IntPtr dados);

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT { public int Left, Top, Right, Bottom; }

        /// <summary>
        /// Field order and the 32-character inline name must match the native MONITORINFOEX, since
        /// cbSize is computed from this layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct MONITORINFOEX
        {
            public int cbSize;
            public RECT rcMonitor, rcWork;
            public uint dwFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szDevice;
        }

        /// <summary>
        /// Marshaled by value from GetDesc, so field order must match the native struct exactly.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DXGI_OUTPUT_DESC
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
            public RECT DesktopCoordinates;
            public int AttachedToDesktop;
            public int Rotation;
            public IntPtr Monitor;
        }

        /// <summary>
        /// COM calls go through vtable slots in declaration order; the underscore placeholders hold
        /// the earlier slots so EnumAdapters lands on its real slot, and reordering them would call
        /// the wrong method.
        /// </summary>
        [ComImport, Guid("770aae78-f26f-4dba-a829-253c83d1b387"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IDXGIFactory1
        {
            void _SetPrivateData(); void _SetPrivateDataInterface(); void _GetPrivateData(); void _GetParent();
            /// <summary>
            /// PreserveSig returns the HRESULT instead of throwing, which the enumeration loops use
            /// to detect the end.
            /// </summary>
            [PreserveSig] int EnumAdapters(uint idx, out IDXGIAdapter adapter);
            void _MakeWindowAssociation(); void _GetWindowAssociation(); void _CreateSwapChain(); void _CreateSoftwareAdapter();
        }

        /// <summary>
        /// Same slot rule: four placeholders, then EnumOutputs; later methods are not declared
        /// because nothing calls them.
        /// </summary>
        [ComImport, Guid("2411e7e1-12ac-4ccf-bd14-9798e8534dc0"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IDXGIAdapter
        {
            void _SetPrivateData(); void _SetPrivateDataInterface(); void _GetPrivateData(); void _GetParent();
            [PreserveSig] int EnumOutputs(uint idx, out IDXGIOutput output);
        }

        [ComImport, Guid("ae02eedb-c735-4690-8d52-5a8dc20213aa"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IDXGIOutput
        {
            void _SetPrivateData(); void _SetPrivateDataInterface(); void _GetPrivateData(); void _GetParent();
            /// <summary>
            /// The description is filled by value into the struct above.
            /// </summary>
            [PreserveSig] int GetDesc(out DXGI_OUTPUT_DESC desc);
        }

        // DisplayConfig (CCD) — pra saber, por monitor, se o Windows está em HDR. Structs batendo com a WinGDI.h do SDK.
        private struct LUID { public uint Baixo; public int Alto; }
        private struct DISPLAYCONFIG_PATH_SOURCE_INFO { public LUID adapterId; public uint id, modeInfoIdx, statusFlags; }
        private struct DISPLAYCONFIG_PATH_TARGET_INFO { public LUID adapterId; public uint id, modeInfoIdx, outputTechnology, rotation, scaling, refreshNum, refreshDen, scanLineOrdering; public int targetAvailable; public uint statusFlags; }
        /// <summary>
        /// The size is forced to 64 bytes so the array stride matches the native mode entries even
        /// though only the header fields are declared.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Size = 64)]
        private struct DISPLAYCONFIG_MODE_INFO { public uint infoType, id; public LUID adapterId; /* + união de 48 bytes que ninguém lê */ }
        private struct DISPLAYCONFIG_PATH_INFO { public DISPLAYCONFIG_PATH_SOURCE_INFO source; public DISPLAYCONFIG_PATH_TARGET_INFO target; public uint flags; }
        /// <summary>
        /// type selects the query and size must be the byte size of the whole enclosing struct.
        /// </summary>
        private struct DISPLAYCONFIG_DEVICE_INFO_HEADER { public uint type, size; public LUID adapterId; public uint id; }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DISPLAYCONFIG_SOURCE_NAME { public DISPLAYCONFIG_DEVICE_INFO_HEADER header; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string viewGdiDeviceName; }
        /// <summary>
        /// value is a bitfield, and only bit 0x2 is read here.
        /// </summary>
        private struct DISPLAYCONFIG_ADVANCED_COLOR_INFO { public DISPLAYCONFIG_DEVICE_INFO_HEADER header; public uint value, colorEncoding, bitsPerColorChannel; }
        // Versão 2: traz o modo de cor ativo além dos bits antigos.
        private struct DISPLAYCONFIG_ADVANCED_COLOR_INFO_2 { public DISPLAYCONFIG_DEVICE_INFO_HEADER header; public uint value, colorEncoding, bitsPerColorChannel, activeColorMode; /* 0 SDR, 1 WCG, 2 HDR */ }

        /// <summary>
        /// dwSize is computed from this layout, so the fields and the 260-character name must stay
        /// in native order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESSENTRY32
        {
            public uint dwSize, cntUsage, th32ProcessID;
            public IntPtr th32DefaultHeapID;
            public uint th32ModuleID, cntThreads, th32ParentProcessID;
            public int pcPriClassBase;
            public uint dwFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szExeFile;
        }
    }

    /// <summary>Resultado da sonda de codificadores (JSON), por GPU da máquina.</summary>
    public sealed class SondaResultado
    {
        /// <summary>
        /// JSON names are fixed by the attributes, so renaming the C# properties leaves the format
        /// unchanged; initializers keep missing fields non-null.
        /// </summary>
        [JsonPropertyName("app")] public string App { get; set; } = "";
        [JsonPropertyName("quando")] public string Quando { get; set; } = "";
        /// <summary>False = saída incompleta; podem faltar placas.</summary>
        [JsonPropertyName("completa")] public bool Completa { get; set; }
        [JsonPropertyName("erro")] public string? Erro { get; set; }
        /// <summary>
        /// One entry per GPU in the machine.
        /// </summary>
        [JsonPropertyName("placas")] public List<SondaPlaca> Placas { get; set; } = new();
    }

    /// <summary>
    /// One GPU's entry in the probe result, with the same JSON naming rule as its parent.
    /// </summary>
    public sealed class SondaPlaca
    {
        [JsonPropertyName("nome")] public string Nome { get; set; } = "";
        [JsonPropertyName("vendor")] public string Vendor { get; set; } = "";
        [JsonPropertyName("luid")] public string Luid { get; set; } = "";
        /// <summary>
        /// Starts as an empty list, so a missing "encoders" field reads as none found.
        /// </summary>
        [JsonPropertyName("encoders")] public List<string> Encoders { get; set; } = new();
        [JsonPropertyName("escolhido")] public string Escolhido { get; set; } = "";
        [JsonPropertyName("etapa")] public string Etapa { get; set; } = "";
        [JsonPropertyName("ms")] public long Ms { get; set; }
        [JsonPropertyName("erro")] public string? Erro { get; set; }
        [JsonPropertyName("ok")] public bool Ok { get; set; }
    }
}
