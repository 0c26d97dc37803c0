namespace DalnoRo.Nucleo;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;

/// Um codec de video como dado: o codec do ffmpeg, os argumentos de baixa latencia e os
/// argumentos que limitam a fila de quadros (Retencao).
public sealed class Encoder
{
    public string Id { get; init; } = null!;
    public string Codec { get; init; } = null!;
    public string Nome { get; init; } = null!;
    public bool GpuDireto { get; init; }
    public string[] Args { get; init; } = null!;
    /// <summary>
    /// By default no queue-limiting arguments are added.
    /// </summary>
    public Func<int, string[]> Retencao { get; init; } = n => [];
}

/// Sonda e escolha do codec de vídeo.
public static class Encoders
{
    /// <summary>Codecs em ordem de preferencia; o ultimo (processador) e a saida de sempre.</summary>
    public static readonly List<Encoder> Todos = new()
    {
        new Encoder
        {
            // Only NVENC is marked GpuDireto.
            Id = "nvenc", Codec = "h264_nvenc", Nome = "NVIDIA (NVENC)", GpuDireto = true,
            // baixa latencia: sem B-quadros, CBR.
            Retencao = n => ["-rc-lookahead", n.ToString()],
            Args = ["-preset", "p4", "-tune", "ll", "-profile:v", "high", "-rc", "cbr", "-bf", "0", "-spatial-aq", "1", "-aq-strength", "8", "-multipass", "qres"],
        },
        new Encoder
        {
            Id = "qsv", Codec = "h264_qsv", Nome = "Intel (Quick Sync)", GpuDireto = false,
            Retencao = n => ["-async_depth", n.ToString()],
            Args = ["-preset", "veryfast", "-profile:v", "high", "-low_power", "0", "-bf", "0"],
        },
        new Encoder
        {
            Id = "amf", Codec = "h264_amf", Nome = "AMD (AMF)", GpuDireto = false,
			Retencao = n => ["-async_depth", n.ToString()],
            Args = ["-usage", "lowlatency", "-profile:v", "high", "-rc", "cbr", "-bf", "0", "-force_key_frames", "expr:gte(t,n_forced*1)"],
        },
        new Encoder
        {
            Id = "x264", Codec = "libx264", Nome = "Processador (sem placa)", GpuDireto = false,
			Retencao = n => ["-rc-lookahead", n.ToString()],
            Args = ["-preset", "ultrafast", "-tune", "zerolatency", "-profile:v", "high", "-bf", "0"],
        },
    };

    /// <summary>Codifica 10 quadros pretos com o codec e ve se o ffmpeg termina sem erro a tempo.</summary>
    public static bool Testar(string ffmpeg, Encoder enc, int timeoutMs = 25000)
    {
        try
        {
            var psi = new ProcessStartInfo(ffmpeg) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardOutput = true };
            // The test runs Args but not Retencao.
            foreach (var a in new[] {
                "-hide_banner", "-loglevel", "error", "-f", "lavfi",
                "-i", "color=c=black:s=1280x720:r=30", "-frames:v", "10",
                "-c:v", enc.Codec, "-b:v", "2M" }) psi.ArgumentList.Add(a);
            foreach (var arg in enc.Args) psi.ArgumentList.Add(arg);
            // "-f null NUL" encodes and discards the output on the Windows null device.
            psi.ArgumentList.Add("-f"); psi.ArgumentList.Add("null"); psi.ArgumentList.Add("NUL");
            using var p = Process.Start(psi);
            if (p == null) return false;
            // On timeout the whole process tree is killed and the codec counts as failed.
            if (!p.WaitForExit(timeoutMs)) { try { p.Kill(true); } catch { } ; return false; }
            return p.ExitCode == 0;
        }
        catch { return false; }
    }

    public sealed class Escolha
    {
        public Encoder Enc { get; init; } = null!;

        /// <summary>Executável do ffmpeg a usar: o normal ou o do motor de compatibilidade.</summary>
        public string Ffmpeg { get; init; } = null!;

        /// <summary>
        /// True only when the compatibility ffmpeg is the one chosen.
        /// </summary>
        public bool Compat { get; init; }
    }

    /// <summary>Testa os codecs na ordem de Todos e fica com o primeiro que abre; se nenhum abrir,
    /// fica com o ultimo (processador).</summary>
    public static Escolha Detectar(string ffmpeg, string? ffmpegCompat, Action<string>? log = null)
    {
        foreach (var e in Todos)
        {
            var ok = Testar(ffmpeg, e);
            log?.Invoke("  " + (ok ? "OK  " : "nao ") + " " + e.Nome);
            if (ok) return new Escolha { Enc = e, Ffmpeg = ffmpeg };
            // NVENC que nao abre no ffmpeg normal (driver antigo): tenta o motor de compatibilidade.
            if (e.Id == "nvenc" && ffmpegCompat != null && Testar(ffmpegCompat, e))
            { log?.Invoke("  OK   NVIDIA (NVENC) via motor de compatibilidade (driver antigo)"); return new Escolha { Enc = e, Ffmpeg = ffmpegCompat, Compat = true }; }
        }
        return new Escolha { Enc = Todos[^1], Ffmpeg = ffmpeg };
    }
}
