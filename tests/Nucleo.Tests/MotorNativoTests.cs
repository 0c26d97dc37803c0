/*
 * Runs MotorNativo against a fake engine script that reports going on air and then exits with an
 * error, checking that repeated crashes do not exhaust the reopens while the engine reaches air
 * between them, and that stopping twice logs one stop. It is in the "Ambiente" collection because
 * it sets XDG_DATA_HOME and, through ServidorLocal, DALNORO_SITE.
 */
using DalnoRo.Nucleo;

namespace Nucleo.Tests;

[Collection("Ambiente")]
public class MotorNativoTests
{
    [Fact]
    public void Motor_que_volta_ao_ar_nao_esgota_as_reaberturas_e_Parar_duas_vezes_para_uma()
    {
        var pasta = Directory.CreateTempSubdirectory("dalnoro-").FullName;
        // This makes Ambiente.PastaDados resolve inside the temp folder where the fake engine is
        // written; the finally block deletes it.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", pasta);
        using var site = new ServidorLocal(_ => (404, ""));
        try
        {
            // um motor de mentira na pasta dos dados: entra no ar e cai logo depois
            var exe = Path.Combine(Ambiente.PastaDados, "stream-motor.exe");
            // One on-air state event, a 0.3 s wait, then exit code 1, so every run reaches air
            // before it crashes.
            File.WriteAllText(exe, "#!/bin/sh\necho '{\"ev\":\"estado\",\"valor\":\"no-ar\"}'\nsleep 0.3\nexit 1\n");
            File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            var logs = new List<string>();
            string? desistiu = null;
            var motor = new MotorNativo(new(site.Url, "joao", "chave", 1, 3000, 720, 30, () => null!));
            // Log events can come from other threads, so the list is only touched under its lock.
            motor.Log += t => { lock (logs) logs.Add(t); };
            motor.Desistiu += p => desistiu = p;
            motor.Iniciar();

            int Contar(string s) { lock (logs) return logs.Count(l => l.Contains(s)); }
            var prazo = DateTime.UtcNow.AddSeconds(20);
            while (desistiu == null && Contar("reabrindo") < 5 && DateTime.UtcNow < prazo) Thread.Sleep(50);
            Assert.Null(desistiu);      // caiu 5 vezes, mas voltou ao ar entre uma e outra
            while (!motor.NoAr && DateTime.UtcNow < prazo) Thread.Sleep(20);

            // Dispose stops again after Parar; the single "parado" line shows the second stop logs
            // nothing.
            motor.Parar();
            motor.Dispose();
            Assert.Equal(1, Contar("motor nativo: parado"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
            Directory.Delete(pasta, true);
        }
    }
}
