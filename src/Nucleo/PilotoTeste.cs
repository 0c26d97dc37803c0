/*
 * Runs an offline simulation of the automatic quality pilot over five scripted network scenarios
 * in 0.5 s ticks and returns the log as text. Each tick reads a synthetic speed from the current
 * scenario. Enough consecutive slow ticks drop one step in Degraus and record the learned ceiling.
 * Sustained clean windows climb one step, but only if that step fits under a ceiling derived from
 * the learned value, and that ceiling relaxes with the time since the last drop. All state carries
 * over from one scenario to the next in list order, so each scenario starts from wherever the
 * previous one ended.
 */
namespace DalnoRo.Nucleo;

/// <summary>Simulação pura do piloto automático de qualidade: cenários sintéticos de rede
///  (aperto, recuperação, serrote) pra conferir descida, teto aprendido e subida.</summary>
public static class PilotoTeste
{
    private const int QuedasAteAgir = 10;
    private const double LimiarLento = 0.95;
    private const double MargemDoTeto = 0.92;
    private const double AlivioDoTeto = 0.1;
    private const double SegParaAliviar = 45;
    private const int SessoesLimpasParaSubir = 2;
    private const double SegParaSessaoLimpa = 40;

    public static string Rodar()
    {
        var cenarios = new List<Cenario>
        {
            new() { Nome = "rede boa (aquecendo)", Segundos = 60, Speed = _ => 1.00 },
            new() { Nome = "banda saturada", Segundos = 40, Speed = _ => 0.80 },
            new() { Nome = "recuperou", Segundos = 180, Speed = _ => 1.00 },
            new() { Nome = "oscilando (serrote)", Segundos = 240, Speed = p => (p / 30) % 2 == 0 ? 1.00 : 0.85 },
            new() { Nome = "curou de vez", Segundos = 300, Speed = _ => 1.00 },
        };
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("=== teste do piloto automatico (cenarios sinteticos) ===");
        sb.AppendLine($"constantes: descer={QuedasAteAgir} amostras <= {LimiarLento:0.00}x | " +
                      $"subir={SessoesLimpasParaSubir} janelas limpas de {SegParaSessaoLimpa:0}s");
        sb.AppendLine($"teto: margem {MargemDoTeto:0.00} | alivio {AlivioDoTeto:0.00} a cada {SegParaAliviar:0}s");
        sb.AppendLine();
        // The pilot starts at the top rate of 6000; aprendido = 0 means no ceiling has been
        // learned yet.
        int atual = 6000, aprendido = 0, trocas = 0, descidas = 0, subidas = 0;
        double agora = 0, segViu = 0;
        int lentas = 0, sessoesLimpas = 0;
        bool cd = false;
        double ultQueda = 0;

        foreach (var c in cenarios)
        {
            sb.AppendLine($"--- {c.Nome} ({c.Segundos}s) ---");
            for (int p = 0; p < c.Segundos * 2; p++) // ticks de 0.5s como o app
            {
                agora += 0.5;
                double sp = c.Speed(p);
                // A fast tick resets the streak, so 10 slow ticks must be consecutive, which is 5
                // s; in "banda saturada" the first drop comes at 65 s.
                if (sp <= LimiarLento) lentas++; else lentas = 0;
                if (!cd && lentas >= QuedasAteAgir)
                {
                    int novo = 0;
                    // Degraus is ordered highest first, so the first value below atual is the next
                    // step down; from 2500 nothing qualifies and novo stays 0.
                    foreach (int d in Degraus) if (d < atual) { novo = d; break; }
                    if (novo > 0)
                    {
                        // The learned value only moves down once set, keeping the lowest rate that
                        // had to drop: 6000→4000 stores 6000, then 4000→2500 stores 4000.
                        if (aprendido <= 0 || atual < aprendido) aprendido = atual;
                        ultQueda = agora; sessoesLimpas = 0;
                        sb.AppendLine($"  [{agora,6:0}s] speed {sp:0.00}x -> DESCE {atual}k -> {novo}k " +
                                      $"(teto aprendido {aprendido}k)");
                        atual = novo; trocas++; descidas++; cd = true;
                    }
                    else
                    {
                        ultQueda = agora; sessoesLimpas = 0;
                        sb.AppendLine($"  [{agora,6:0}s] speed {sp:0.00}x -> ja no minimo ({atual}k)");
                        cd = true;
                    }
                    lentas = 0; cd = false;
                    segViu = agora;
                }
                else if (sp > LimiarLento && (agora - segViu) >= SegParaSessaoLimpa)
                {
                    // Elapsed time counts from segViu even across slow ticks that caused no drop,
                    // so two windows need at least 80 s.
                    segViu = agora; sessoesLimpas++;
                    if (sessoesLimpas >= SessoesLimpasParaSubir)
                    {
                        int sobe = 0;
                        // Picks the smallest step above atual, capped at 6000; from 2500 that
                        // gives 4000.
                        foreach (int d in Degraus) if (d > atual && d <= 6000) { if (sobe == 0 || d < sobe) sobe = d; }
                        if (sobe == 0)
                        {
                            // At the top step the count is held at the threshold, so every later
                            // clean window re-enters this branch.
                            sessoesLimpas = SessoesLimpasParaSubir;
                        }
                        else
                        {
                        int teto = 6000;
                        if (aprendido > 0)
                        {
                            // The ceiling grows by 10% per 45 s since the last drop, times 0.92,
                            // bounded above by 6000 and below by aprendido × 0.92. With aprendido
                            // 4000 and 90 s elapsed: 4000 × 1.21 × 0.92 = 4452, so 4000 fits.
                            // Reaching 6000 takes about 231 s.
                            double mult = Math.Max(0, (agora - ultQueda) / SegParaAliviar);
                            teto = (int)Math.Max(
                                Math.Min(aprendido * Math.Pow(1.1, mult) * MargemDoTeto, 6000),
                                aprendido * MargemDoTeto);
                        }
                        if (sobe > teto)
                        {
                            sb.AppendLine($"  [{agora,6:0}s] rede limpa, mas {sobe}k nao cabe no teto {teto}k " +
                                          $"— segura em {atual}k");
                            // A blocked climb keeps the threshold, so each following clean window
                            // retests against the grown ceiling.
                            sessoesLimpas = SessoesLimpasParaSubir;
                        }
                        else
                        {
                            sb.AppendLine($"  [{agora,6:0}s] rede limpa -> SOBE {atual}k -> {sobe}k (teto {teto}k)");
                            atual = sobe; trocas++; subidas++;
                            sessoesLimpas = 0;
                            // Resetting the clock after a climb forces two fresh windows before
                            // the next step.
                            segViu = agora;
                        }
                        }
                    }
                }
            }
        }
        sb.AppendLine();
        sb.AppendLine($"FIM: {atual}k | trocas: {trocas} ({descidas} descidas, {subidas} subidas)");
        sb.AppendLine();
        sb.AppendLine("Como ler: MUITAS trocas no cenario 'oscilando' = serrote (o teto");
        sb.AppendLine("aprendido nao esta segurando). ZERO subidas no 'curou de vez' = teto");
        sb.AppendLine("preso demais (alivio curto). O saudavel e descer rapido no aperto e");
        sb.AppendLine("voltar devagar so quando a calmaria se sustenta.");
        return sb.ToString();
    }

    /// <summary>
    /// Must stay in descending order for the step-down search to pick the adjacent step.
    /// </summary>
    private static readonly int[] Degraus = { 6000, 4000, 2500 };

    private sealed class Cenario
    {
        public string Nome; public int Segundos; public Func<int, double> Speed;
    }
}
