using System.Globalization;
using System.Text.RegularExpressions;

namespace DalnoRo.Nucleo
{
    /// <summary>
    /// As estatísticas de um processo <b>de gravação</b>: a linha
    /// <i>"frame=…, time=…"</i> da saída do ffmpeg.
    /// </summary>
    public static class StatsFfmpeg
    {
        /// <summary>
        /// O tempo avançou sem frame novo: 1 s depois do primeiro frame,
        /// 3 s antes dele.
        /// </summary>
        public static bool ImagemParada(long frame, double tempo, double tempoDoUltimoFrame)
            => tempo - tempoDoUltimoFrame >= (frame > 0 ? 1.0 : 3.0);

        /// <summary>A linha do ffmpeg em número de frame e tempo decorrido (em segundos).</summary>
        public static bool Ler(string txt, out long frame, out double tempo)
        {
            // Both outs are zeroed first, so on a false return the caller sees frame 0 and time 0.
            frame = 0; tempo = 0;
            var a = Regex.Match(txt, @"frame=\s*(\d+)");
            // Hours and minutes must be whole numbers, while the seconds may have a fraction.
            var b = Regex.Match(txt, @"time=\s*(\d+):(\d+):(\d+(?:\.\d+)?)");
            if (!a.Success || !b.Success) return false;
            frame = long.Parse(a.Groups[1].Value);
            // For example, 00:01:02.50 gives 0*3600 + 1*60 + 2.5 = 62.5 seconds. The invariant
            // culture keeps the dot as the decimal separator.
            tempo = int.Parse(b.Groups[1].Value) * 3600 + int.Parse(b.Groups[2].Value) * 60
                  + double.Parse(b.Groups[3].Value, CultureInfo.InvariantCulture);
            return true;
        }
    }
}
