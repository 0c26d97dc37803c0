/*
 * Plain data types describing a machine, its video adapters and its monitors, shaped for
 * System.Text.Json. Each property's JSON key comes from its JsonPropertyName attribute, so
 * renaming a C# property keeps the serialized form, while changing an attribute string changes it.
 * Perfil is the root, holding Gpu and MonitorInfo lists plus the encoder probe result.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DalnoRo.Nucleo;

/// Um adaptador de vídeo.
public sealed class Gpu
{
    /// <summary>
    /// Strings start as empty rather than null, so a Gpu filled only in part still serializes every
    /// key with a string value.
    /// </summary>
    [JsonPropertyName("nome")] public string Nome { get; set; } = "";
    [JsonPropertyName("driverWin")] public string DriverWin { get; set; } = "";
    [JsonPropertyName("driver")] public string Driver { get; set; } = "";
    [JsonPropertyName("data")] public string Data { get; set; } = "";
    [JsonPropertyName("fabricante")] public string Fabricante { get; set; } = "";
}

/// Um monitor.
public sealed class MonitorInfo
{
    [JsonPropertyName("w")] public int W { get; set; }
    [JsonPropertyName("h")] public int H { get; set; }
    [JsonPropertyName("hdr")] public bool Hdr { get; set; }
    /// <summary>Índice da GPU deste monitor.</summary>
    [JsonPropertyName("gpu")] public int Adaptador { get; set; }
}

/// <summary>
/// Identidade da máquina.
/// </summary>
public sealed class Perfil
{
    [JsonPropertyName("build")] public int Build { get; set; }
    [JsonPropertyName("nucleos")] public int Nucleos { get; set; }
    [JsonPropertyName("ramGb")] public double RamGb { get; set; }
    [JsonPropertyName("nvidia")] public bool DriverNvidia { get; set; }
    [JsonPropertyName("ffmpegCompat")] public bool FfmpegCompat { get; set; }
    [JsonPropertyName("instalado")] public bool Instalado { get; set; }
    [JsonPropertyName("x64")] public bool X64 { get; set; }
    /// <summary>
    /// Unlike the strings and lists here, Encoders has no initializer and stays null until
    /// assigned.
    /// </summary>
    [JsonPropertyName("encoders")] public SondaResultado Encoders { get; set; }

    [JsonPropertyName("maquinaNome")] public string MaquinaNome { get; set; } = "";
    [JsonPropertyName("windows")] public string Windows { get; set; } = "";
    [JsonPropertyName("cpu")] public string Cpu { get; set; } = "";

    /// <summary>
    /// Both lists start empty, so callers can add to them without a null check.
    /// </summary>
    [JsonPropertyName("gpus")] public List<Gpu> Gpus { get; set; } = new();
    /// <summary>Uma linha por monitor.</summary>
    [JsonPropertyName("monitores")] public List<MonitorInfo> Monitores { get; set; } = new();

    [JsonPropertyName("dotnet")] public string DotNet { get; set; } = "";
    [JsonPropertyName("ffmpeg")] public string Ffmpeg { get; set; } = "";
    [JsonPropertyName("app")] public string App { get; set; } = "";
}
