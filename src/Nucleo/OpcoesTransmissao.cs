using DalnoRo.Audio;

namespace DalnoRo.Nucleo
{
    /// <summary>
    /// "O QUE transmitir": as opções de uma transmissão.
    /// </summary>
    public sealed class OpcoesTransmissao
    {
        /// <summary>Índice do monitor a capturar.</summary>
        public int Monitor { get; init; }

        /// <summary>Tamanho de captura automático.</summary>
        public bool Automatico { get; init; }

        /// <summary>O canal da transmissão, quando houver.</summary>
        public string? Canal { get; init; }

        /// <summary>A montagem do áudio da transmissão, sob demanda.</summary>
        public System.Func<MotorAudio>? MontarAudio { get; init; }

        /// <summary>Saída em HDR.</summary>
        public bool Hdr { get; set; }
        /// <summary>O adaptador D3D11 do monitor a capturar.</summary>
        public int Adaptador { get; init; }
        /// <summary>O HMONITOR do alvo.</summary>
        public nint HMon { get; init; }
        public int AlturaAlvo { get; init; }
        /// <summary>
        /// Defaults to 60 when the caller leaves it unset. Like the other init-only options, it is
        /// fixed once the object is built.
        /// </summary>
        public int Fps { get; init; } = 60;
        /// <summary>
        /// Kept as text with its unit suffix, so "8000k" means 8000 kbps. ChaoKbps, by contrast, is
        /// a bare number in kbps.
        /// </summary>
        public string Bitrate { get; init; } = "8000k";
        public bool CapturaNova { get; init; } = true;

        /// <summary>O chão da taxa, em kbps.</summary>
        public int ChaoKbps { get; init; } = 2500;
    }
}
