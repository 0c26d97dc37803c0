using System;
using System.Threading.Tasks;
using System.Windows;
using DalnoRo.Nucleo;
using DalnoRo.Video;

namespace DalnoRo;

public partial class App : System.Windows.Application
{
    /// Endereço do site. O padrão vem de `Ambiente.Link`. Só muda se rodar com `--site=URL`.
    public static string SiteUrl { get; private set; } = Ambiente.Link;

    /// Modo desenvolvimento: com ele ligado, uma segunda cópia do programa abre junto. Sem ele, a segunda cópia só acorda a que já está aberta e fecha. Ativa-se com `--dev`.
    public static bool Dev { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        /// Desliga a economia de energia do processo. Vem antes de tudo, num try próprio.
        try { EsperaPrecisa.RecusarEconomia(System.Diagnostics.Process.GetCurrentProcess().Handle); }
        catch { /// Se falhar, o programa segue sem isso.
        }

        /// `--sondar`, `--teste-wgc` e `--teste-piloto` rodam uma ferramenta e fecham o programa.
        foreach (var a in e.Args)
        {
            // Each tool branch returns, so only the first tool argument in argument order runs.
            if (a.StartsWith("--sondar", StringComparison.OrdinalIgnoreCase))
            {
                /// Lado filho da sonda: roda a sonda nativa e grava o resultado no arquivo indicado depois de `=`.
                string? arquivo = a.Length > 9 && a[8] == '=' ? a.Substring(9).Trim('"') : null;
                // "--sondar" has 8 characters, so "--sondar=out.txt" gives a[8] == '=' and the
                // file "out.txt". A bare "--sondar", or one with nothing after '=', passes null.
                try { SondaEncoderNativa.RodarEscrever(arquivo); }
                catch (Exception x) { Transmissao.GravarLog("sonda: " + x); }
                // Shutdown does not end this method, so the return is what keeps the handlers,
                // probes and windows below from starting.
                Shutdown();
                return;
            }
            if (a.StartsWith("--teste-wgc=", StringComparison.OrdinalIgnoreCase))
            {
                // Defaults to 8 seconds. The last "--seg=" that parses wins, and an unparsable
                // value is skipped.
                int seg = 8; foreach (var b in e.Args)
                    if (b.StartsWith("--seg=", StringComparison.OrdinalIgnoreCase) && int.TryParse(b.Substring(6), out var v)) seg = v;
                TesteWgc.Rodar(a.Substring(12).Trim('"'), seg);
                Shutdown();
                return;
            }
            /// `--teste-piloto`: roda o teste do piloto automático, grava o relato no log e o mostra numa mensagem.
            if (string.Equals(a, "--teste-piloto", StringComparison.OrdinalIgnoreCase))
            {
                var relato = PilotoTeste.Rodar();
                Transmissao.GravarLog(relato);
                System.Windows.MessageBox.Show(relato, "Teste do piloto automático", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                Shutdown();
                return;
            }
        }

        /// Rede de proteção: registra no log os erros não tratados de threads de fundo, de tarefas e da interface. Os da interface são mostrados ao usuário e marcados como tratados.
        AppDomain.CurrentDomain.UnhandledException += (_, ev) =>
            Transmissao.GravarLog($"CRASH (thread de fundo, o programa vai fechar): {ev.ExceptionObject}");
        TaskScheduler.UnobservedTaskException += (_, ev) =>
        {
            Transmissao.GravarLog($"ERRO em tarefa assincrona (ignorado): {ev.Exception}");
            // Marking the exception observed means a faulted task is only logged.
            ev.SetObserved();
        };
        DispatcherUnhandledException += (_, ev) =>
        {
            Transmissao.GravarLog($"ERRO nao tratado: {ev.Exception}");
            System.Windows.MessageBox.Show($"Aconteceu um erro inesperado:\n\n{ev.Exception.Message}\n\nA transmissão pode continuar. Se algo parou de funcionar, feche e abra o programa de novo.", "Transmitir", MessageBoxButton.OK, MessageBoxImage.Warning);
            // Handled keeps the app running after the dialog closes.
            ev.Handled = true;
        };

        /// Lê o perfil da máquina numa thread de fundo, sem segurar a abertura da janela.
        _ = Task.Run(Maquina.Ler);

        /// Sonda de encoder num processo filho, com prazo de 25 s; o resultado entra no log.
        SondaEncoder.ExecutarFilho(TimeSpan.FromSeconds(25), Transmissao.GravarLog);
        // Not awaited. If this task fails and no one reads the result, the failure reaches the
        // task handler above and is only logged.
        _ = MotorNativo.GarantirAsync(Transmissao.GravarLog);

        var semJanela = false;
        foreach (var a in e.Args)
        {
            /// `--painel` abre a MainWindow em vez da janela normal.
            if (string.Equals(a, "--painel", StringComparison.OrdinalIgnoreCase)) { semJanela = true; continue; }
            /// `--dev` liga o modo desenvolvimento.
            if (string.Equals(a, "--dev", StringComparison.OrdinalIgnoreCase)) { Dev = true; continue; }
            /// Endereço do site: troca o padrão quando a URL dada é válida.
            if (a.StartsWith("--site=", StringComparison.OrdinalIgnoreCase))
            {
                var urlSite = a.Substring(7).Trim().TrimEnd('/');
                if (Uri.TryCreate(urlSite, UriKind.Absolute, out _)) SiteUrl = urlSite;
            }
        }

        // This path returns before the single-instance check, so "--painel" opens even while
        // another copy runs.
        if (semJanela)
        {
            new MainWindow().Show();
            return;
        }

        /// Padrão: só uma instância por vez. Se já tem outra rodando, acorda essa e fecha esta. Com `--dev` permite várias.
        if (!Dev && !InstanciaUnica.Tomar())
        {
            InstanciaUnica.AcordarOutra();
            Shutdown();
            return;
        }
        new JanelaApp().Show();
    }
}
