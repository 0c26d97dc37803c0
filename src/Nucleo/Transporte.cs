using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using DalnoRo.Rede;

namespace DalnoRo.Nucleo;

/// <summary>
/// Lógica PURA de transporte do caminho de baixa-latência (servidor WHEP):
/// montagem de URL/token/SDP, detecção de quadro-chave (RTP H.264), argumentos
/// do ffmpeg e diagnóstico. Sem rede, sem processo, sem WebRTC.
/// </summary>
public static class Transporte
{
    /// <summary>URL do endpoint WHIP do servidor para o canal.</summary>
    public static string UrlWhip(string canal) => $"{Ambiente.Link}/whep/live/{canal}/whip";

    /// <summary>
    /// Token Bearer do WHIP: <c>canal:chave</c>. Sem chave: null.
    /// </summary>
    public static string? TokenWhip(string canal, string chave) =>
        string.IsNullOrEmpty(chave) ? null : $"{canal}:{chave}";

    /// <summary>
    /// Injeta a sinalização de perda (NACK + PLI) no SDP: acrescenta
    /// a=rtcp-fb nack / nack pli a cada rtpmap H.264. PURO (string→string).
    ///
    /// A junção mantém o separador ORIGINAL (CRLF ou LF). Inserção logo após o
    /// respectivo rtpmap. Não duplica linhas que já existam.
    /// </summary>
    public static string ComNack(string sdp)
    {
        if (string.IsNullOrEmpty(sdp))
            return sdp;
        // If any CRLF appears, the SDP is split and rejoined on CRLF, so lines keep their original
        // ending.
        string crlf = sdp.Contains("\r\n") ? "\r\n" : "\n";
        var linhas = new List<string>(sdp.Split(crlf, StringSplitOptions.None));
        var saida = new List<string>(linhas.Count + 4);
        foreach (var l in linhas)
        {
            saida.Add(l);
            var m = Regex.Match(l, @"^a=rtpmap:(\d+)\s+H264/90000", RegexOptions.IgnoreCase);
            if (!m.Success) continue;
            string pt = m.Groups[1].Value;
            foreach (var fb in new[] { "nack", "nack pli" })
            {
                // Duplicates are checked against the input lines, so feedback lines already
                // present anywhere in the SDP are not added again.
                if (!linhas.Contains($"a=rtcp-fb:{pt} {fb}"))
                    saida.Add($"a=rtcp-fb:{pt} {fb}");
            }
        }
        return string.Join(crlf, saida);
    }

    /// <summary>
    /// As linhas a=rtcp-fb / a=fmtp do SDP, unidas por " | ". Só pra
    /// diagnóstico: mostra os feedbacks negociados.
    /// </summary>
    public static string LinhasFeedback(string? sdp)
    {
        if (string.IsNullOrEmpty(sdp))
            return "";
        var l = new List<string>();
        foreach (var ln in sdp!.Split('\n'))
        {
            // Trim also strips the '\r' left by CRLF, so both line endings match.
            var t = ln.Trim();
            if (t.StartsWith("a=rtcp-fb:") || t.StartsWith("a=fmtp:"))
                l.Add(t);
        }
        return string.Join(" | ", l);
    }

    /// <summary>
    /// Reconhece pelo stderr a falha do ffmpeg que rejeita a opção
    /// -thread_queue_size aplicada a uma entrada
    /// ("cannot be applied to input ...").
    /// </summary>
    public static bool RecusouFilaEntrada(string stderr) =>
        !string.IsNullOrEmpty(stderr)
        && stderr.Contains("thread_queue_size", StringComparison.Ordinal)
        && stderr.Contains("cannot be applied to input", StringComparison.Ordinal);

    /// <summary>
    /// Os argumentos de SAÍDA da captura (ffmpeg → RTP local na porta dada).
    /// </summary>
    public static IEnumerable<string> ArgsRtp(int porta)
    {
        yield return "-pkt_size"; yield return "1200";
        yield return "-f"; yield return "rtp";
        yield return $"rtp://127.0.0.1:{porta}";
    }

    /// <summary>Indica se o payload RTP H.264 começa um quadro-chave
    /// (IDR ou SPS, também dentro de FU-A inicial ou STAP-A).</summary>
    public static bool ComecaQuadroChave(byte[]? p)
    {
        if (p == null || p.Length < 2) return false;
        int tipo = p[0] & 0x1F;                  // NAL unit type (RFC 6184)
        if (tipo == 5 || tipo == 7)              // IDR slice ou SPS

            return true;
        if (tipo == 28)                          // FU-A: chave = FRAGMENTO INICIAL (S=1) de IDR(5)
            return (p[1] & 0x80) != 0 && (p[1] & 0x1F) == 5;
        if (tipo == 24)                          // STAP-A: agregado de NALs num pacote RTP
        {
            int i = 1;
            // The condition keeps the two size bytes and the inner NAL header inside the buffer. A
            // size that runs past the end pushes i out of range and ends the loop.
            while (i + 2 < p.Length)
            {
                // The size is 16-bit big-endian and does not include its own 2 bytes. Example: i=1
                // with size 0x0010 moves the next entry to i=19.
                int tam = (p[i] << 8) | p[i + 1];
                int sub = p[i + 2] & 0x1F;
                if (sub == 5 || sub == 7) return true;
                i += 2 + tam;
            }
        }
        return false;
    }
}
