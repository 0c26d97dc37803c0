/*
 * Runs a timed capture test on the first screen. CapturaTela is started on it, a background thread
 * pumps frames into its named pipe, and this method reads that pipe as a client for the given
 * seconds, counting frames and checking whether all of them are black. The report joins the
 * capture's own counters with the frames read here. Any exception ends the report with "ERRO" and
 * its message, and the report is logged and then written to the file, with write failures ignored.
 */
using System.IO.Pipes;
using System.Text;
using DalnoRo.Nucleo;

namespace DalnoRo.Video;

/// <summary>`--teste-wgc=ARQUIVO --seg=N`, ferramenta de suporte: captura o primeiro monitor com a
/// CapturaTela por N segundos, lendo o pipe de vídeo como o ffmpeg leria, e grava um relato curto no
/// arquivo e no log.</summary>
public static class TesteWgc
{
    public static void Rodar(string arquivo, int segundos)
    {
        var relato = new StringBuilder("teste wgc: ");
        try
        {
            // With no screens, index 0 throws and the error ends up in the report.
            var tela = Sistema.Telas()[0];
            using var cap = new CapturaTela();
            cap.Iniciar(tela.HMon, Transmissao.GravarLog);
            relato.Append($"{tela.Rotulo} ({cap.Largura}x{cap.Altura}), {segundos} s; ");
            using var cts = new CancellationTokenSource();
            var bomba = new Thread(() => cap.Bombear(cts.Token)) { IsBackground = true, Name = "teste-wgc" };
            bomba.Start();
            long lidos = 0;
            bool pretos = true;
            // The client takes the bare pipe name, so the \\.\pipe\ prefix is stripped from
            // CaminhoPipe.
            using (var pipe = new NamedPipeClientStream(".", cap.CaminhoPipe.Substring(@"\\.\pipe\".Length), PipeDirection.In))
            {
                pipe.Connect(5000);
                // One BGRA frame is width × height × 4 bytes, e.g. 1920×1080 gives 8,294,400;
                // ReadExactly fills it, so each pass counts one whole frame.
                var quadro = new byte[cap.Largura * cap.Altura * 4];
                // The deadline is checked only between frames, so a read waiting on a stalled pump
                // can run past it.
                var fim = DateTime.UtcNow.AddSeconds(segundos);
                while (DateTime.UtcNow < fim)
                {
                    pipe.ReadExactly(quadro);
                    lidos++;
                    if (pretos && !CapturaTela.QuadroPreto(quadro)) pretos = false;
                }
            }
            // The pump is cancelled after the pipe is closed, and Join waits at most 3 s for it.
            cts.Cancel();
            bomba.Join(3000);
            relato.Append($"quadros recebidos {cap.QuadrosRecebidos}, escritos {cap.QuadrosEscritos}, duplicados {cap.Duplicados}, lidos {lidos}; "
                          + (lidos > 0 && pretos ? "TODOS PRETOS" : "imagem com conteudo"));
        }
        catch (Exception e) { relato.Append("ERRO: " + e.Message); }
        Transmissao.GravarLog(relato.ToString());
        try { File.WriteAllText(arquivo, relato + Environment.NewLine); } catch { }
    }
}
