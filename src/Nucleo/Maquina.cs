/*
 * collects a one-time snapshot of the machine into a Perfil (Windows name and build, CPU, RAM,
 * video adapters and their drivers, monitors, and the ffmpeg found) and caches it. Ler runs every
 * probe in its own try, so a failing probe just leaves that field at its default. Pronto returns
 * the cached profile, and Resumo and Json turn a profile into text. The public helpers
 * NomeWindows, VersaoNvidia and PrimeiraLinhaVersao are pure string logic that can be called on
 * their own.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace DalnoRo.Nucleo;

// traz o cenário da máquina: nome, WINDOWS, processador, placas de vídeo
// (incluindo a VERSÃO do driver NVIDIA), quantidade de RAM, monitores
// (com resolução e se o monitor é HDR) e de onde veio o ffmpeg.
//
// o perfil é lido UMA vez e fica em Maquina.Pronto. leitura do cenário nunca pode
// derrubar nada: cada pedaço tem o seu try.
public static class Maquina
{
    /// <summary>
    /// guards _perfil, which stays null until the first Ler finishes.
    /// </summary>
    private static readonly object _trava = new();
    private static Perfil? _perfil;

    public static Perfil? Pronto { get { lock (_trava) return _perfil; } }

    // lê o cenário e registra o perfil
    public static Perfil Ler()
    {
        // probing happens outside the lock, so two concurrent first calls can both build a
        // profile.
        lock (_trava) if (_perfil != null) return _perfil;
        var p = new Perfil();
        try { p.MaquinaNome = Environment.MachineName; } catch { }
        try { p.App = Atualizacao.AtualTexto; } catch { }
        try { p.X64 = Environment.Is64BitOperatingSystem; } catch { }
        try { p.Nucleos = Environment.ProcessorCount; } catch { }
        try { p.DotNet = Environment.Version.ToString(); } catch { }
        try { LerWindows(p); } catch { }
        try { p.Cpu = LerCpu(); } catch { }
        try { p.RamGb = LerRamGb(); } catch { }
        try { p.Gpus = LerGpus(); } catch { }
        try { p.DriverNvidia = Ambiente.TemDriverNvidia; } catch { }
        try { foreach (var t in Sistema.Telas()) p.Monitores.Add(new MonitorInfo { W = t.W, H = t.H, Hdr = t.Hdr, Adaptador = t.Adaptador }); } catch { }
        // Instalado is true only when the ffmpeg path found starts with Ambiente.Raiz, compared
        // ignoring case.
        try { p.Instalado = Ambiente.AcharFfmpeg() is { } f && f.StartsWith(Ambiente.Raiz, StringComparison.OrdinalIgnoreCase); } catch { }
        try { p.FfmpegCompat = Ambiente.AcharFfmpegCompat() != null; } catch { }
        // when no ffmpeg is found, VersaoFfmpeg gets null and Ffmpeg stays "".
        try { p.Ffmpeg = VersaoFfmpeg(Ambiente.AcharFfmpeg()); } catch { }
        // ??= keeps whichever profile was stored first and returns it, so every caller ends up
        // with the same instance.
        lock (_trava) return _perfil ??= p;
    }

    // uma linha de resumo
    public static string Resumo(Perfil p)
    {
        if (p == null) return "";
        // each GPU shows the NVIDIA-style version if there is one, else the Windows driver
        // version, else no driver text. For example, a card with driver 551.61 shows "(driver
        // 551.61)".
        var gpus = p.Gpus.Count > 0
            ? string.Join(" + ", p.Gpus.ConvertAll(g => g.Nome + (g.Driver.Length > 0 ? " (driver " + g.Driver + ")" : g.DriverWin.Length > 0 ? " (driver " + g.DriverWin + ")" : "")))
            : "GPU ?";
        // " HDR" is added when at least one monitor reports HDR.
        var telas = $"{p.Monitores.Count} monitor(es)" + (p.Monitores.Exists(m => m.Hdr) ? " HDR" : "");
        // {RamGb:0} rounds to whole GB, so 15.9 is printed as 16.
        return $"{p.Windows} | {p.Cpu} ({p.Nucleos} threads, {p.RamGb:0} GB) | {gpus} | {telas} | ffmpeg {p.Ffmpeg}";
    }

    /// <summary>
    /// a null profile serializes as an empty Perfil instead of the JSON null.
    /// </summary>
    public static string Json(Perfil p) => System.Text.Json.JsonSerializer.Serialize(p ?? new Perfil());

    // =============================================================
    // cenário de cada parte

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct MEMORYSTATUSEX
    {
        /// <summary>
        /// dwLength must hold the struct size before the call, which LerRamGb sets.
        /// </summary>
        public uint dwLength;
        public uint dwMemoryLoad;
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX b);

    // Windows 10/11: registro + Build. o build vem das chaves do registro;
    // o nome do produto no registro ainda diz Windows 10 num Windows 11, daí o corte em 22000
    private static void LerWindows(Perfil p)
    {
        // the build from Environment is only a fallback. A registry CurrentBuildNumber that parses
        // to a positive number replaces it.
        int build = Environment.OSVersion.Version.Build;
        string display = "", ubr = "", produto = "";
        try
        {
            using var nt = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            if (nt != null)
            {
                // DisplayVersion is preferred; ReleaseId is used when it is missing.
                display = (nt.GetValue("DisplayVersion") as string ?? nt.GetValue("ReleaseId") as string ?? "").Trim();
                if (nt.GetValue("UBR") is { } ubrObj) ubr = ubrObj.ToString()!;
                produto = (nt.GetValue("ProductName") as string ?? "").Trim();
                if (int.TryParse(nt.GetValue("CurrentBuildNumber") as string, out var cb) && cb > 0) build = cb;
            }
        }
        catch { }
        p.Build = build;
        // with build 22631 and UBR 3007, the suffix is " (22631.3007)"; without a UBR it is just "
        // (22631)".
        p.Windows = NomeWindows(build, display, produto) + $" ({build}{(ubr.Length > 0 ? "." + ubr : "")})";
    }

    /// <summary>
    /// the edition is the word group after the version word in the product name. With produto
    /// "Windows 10 Pro", build 22631 and display "23H2", the remainder "10 Pro" gives edition
    /// "Pro", and the result is "Windows 11 Pro 23H2". The number in the product name is always
    /// discarded in favour of the build.
    /// </summary>
    public static string NomeWindows(int build, string display, string produto)
    {
        produto = (produto ?? "").Trim();
        string edicao = "";
        int at = produto.IndexOf("Windows", StringComparison.OrdinalIgnoreCase);
        if (at >= 0)
        {
            // +7 skips the letters of "Windows"; a product name with no word after the version
            // gives no edition.
            var partes = produto[(at + 7)..].Trim().Split(' ', 2);
            if (partes.Length > 1) edicao = partes[1].Trim();
        }
        var nome = build >= 22000 ? "Windows 11" : build >= 10240 ? "Windows 10" : "Windows " + build;
        if (edicao.Length > 0) nome += " " + edicao;
        if (!string.IsNullOrWhiteSpace(display)) nome += " " + display.Trim();
        return nome;
    }

    private static string LerCpu()
    {
        // only the first processor's key is read, and runs of spaces in the name are collapsed to
        // one.
        using var k = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
        var nome = (k?.GetValue("ProcessorNameString") as string ?? "").Trim();
        while (nome.Contains("  ")) nome = nome.Replace("  ", " ");
        return nome;
    }

    private static double LerRamGb()
    {
        var b = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
        // 17179869184 bytes / 1073741824 = 16.0; if the call fails, the result is 0.
        return GlobalMemoryStatusEx(ref b) ? Math.Round(b.ullTotalPhys / 1073741824.0, 1) : 0;   // GB binário
    }

    // placas de vídeo: a classe de adaptador de vídeo do registro traz o nome e a versão do driver de cada um
    private static List<Gpu> LerGpus()
    {
        var r = new List<Gpu>();
        using var classe = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
        if (classe == null) return r;
        foreach (var sub in classe.GetSubKeyNames())
        {
            // only four-digit numeric subkeys such as "0000" or "0001" are adapter entries.
            if (sub.Length != 4 || !int.TryParse(sub, out _)) continue;       // ignora as chaves tipo "Configuration", "Properties"…
            try
            {
                using var k = classe.OpenSubKey(sub);
                var nome = (k?.GetValue("DriverDesc") as string ?? "").Trim();
                // entries without a DriverDesc are skipped.
                if (nome.Length == 0) continue;
                var drv = (k!.GetValue("DriverVersion") as string ?? "").Trim();
                var g = new Gpu
                {
                    Nome = nome,
                    DriverWin = drv,
                    Data = (k.GetValue("DriverDate") as string ?? "").Trim(),
                    Fabricante = (k.GetValue("ProviderName") as string ?? "").Trim(),
                };
                g.Driver = nome.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) ? VersaoNvidia(drv) : "";
                // entries with the same name and Windows driver version are kept only once.
                if (!r.Exists(x => x.Nome == g.Nome && x.DriverWin == g.DriverWin)) r.Add(g);
            }
            catch { }
        }
        return r;
    }

    // a versão que a NVIDIA conhece: "32.0.15.5161" → "551.61" (a parte 3 e a 4 juntas,
    // e os 5 últimos dígitos são o que se escreve "551.61")
    public static string VersaoNvidia(string driverWin)
    {
        if (string.IsNullOrWhiteSpace(driverWin)) return "";
        var ps = driverWin.Trim().Split('.');
        if (ps.Length != 4) return "";
        var k = ps[2] + ps[3];
        k = k.Length > 5 ? k[^5..] : k.PadLeft(5, '0');
        foreach (var c in k) if (!char.IsDigit(c)) return "";
        return k[..3] + "." + k[3..];
    }

    // "ffmpeg version 8.1-essentials_build-w64 Copyright (c) …" → "8.1-essentials_build-w64"
    public static string VersaoFfmpeg(string? exe)
    {
        // a null or missing executable gives "" without starting a process.
        if (string.IsNullOrEmpty(exe) || !File.Exists(exe)) return "";
        try
        {
            var psi = new ProcessStartInfo(exe, "-version") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            using var p = Process.Start(psi);
            if (p == null) return "";
            // only the first stdout line is read. A process still running after 4 seconds is
            // killed along with its child processes, and any exception gives "".
            var linha = p.StandardOutput.ReadLine() ?? "";
            if (!p.WaitForExit(4000)) { try { p.Kill(true); } catch { } }
            return PrimeiraLinhaVersao(linha);
        }
        catch { return ""; }
    }

    public static string PrimeiraLinhaVersao(string? linha)
    {
        linha = (linha ?? "").Trim();
        if (linha.StartsWith("ffmpeg version ", StringComparison.OrdinalIgnoreCase)) linha = linha["ffmpeg version ".Length..];
        var at = linha.IndexOf(" Copyright", StringComparison.OrdinalIgnoreCase);
        if (at > 0) linha = linha[..at];
        return linha.Trim();
    }
}
