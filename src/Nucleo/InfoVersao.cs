using System.Text.Json.Serialization;

namespace DalnoRo.Nucleo;

/// <summary>O versao.json do servidor: a versão publicada, os links de download e a mínima aceita.</summary>
public sealed class InfoVersao
{
    [JsonPropertyName("versao")] public string? Versao { get; set; }
    [JsonPropertyName("novidades")] public string? Novidades { get; set; }
    /// <summary>Página de download.</summary>
    [JsonPropertyName("baixar")] public string? Baixar { get; set; }
    /// <summary>Link direto do .exe e o tamanho dele, conferido depois do download.</summary>
    [JsonPropertyName("exe")] public string? Exe { get; set; }
    [JsonPropertyName("exeBytes")] public long ExeBytes { get; set; }
    [JsonPropertyName("instalador")] public string? Instalador { get; set; }
    /// <summary>A versão mais antiga que o servidor ainda aceita.</summary>
    [JsonPropertyName("minima")] public string? Minima { get; set; }
    /// <summary>O stream-motor.exe da versão e o SHA-256 dele.</summary>
    [JsonPropertyName("motor")] public string? Motor { get; set; }
    [JsonPropertyName("motorSha256")] public string? MotorSha256 { get; set; }
}
