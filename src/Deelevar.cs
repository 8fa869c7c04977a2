using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace MonitorPC
{
    /// <summary>
    /// Roda um comando na sessão do usuário SEM os direitos de administrador deste processo
    /// (runas /trustlevel:0x20000): telas do Windows abertas por um processo elevado não funcionam.
    /// </summary>
    internal static class Deelevar
    {
        public static bool Elevado()
        {
            return Program.IsAdmin;
        }

        /// <summary>Devolve o código de saída, ou -1 quando não foi possível iniciar.</summary>
        public static int Rodar(string comando, int timeoutMs, out string saida, out string erro)
        {
            saida = string.Empty;
            erro = null;
            // o runas só dispara o cmd e já sai: a saída e o código do comando voltam por dois arquivos
            string arq = Path.Combine(Path.GetTempPath(), "pcv_deelevar_" + Guid.NewGuid().ToString("N"));
            try
            {
                string linha = "cmd.exe /v:on /c (" + comando + ") >\"" + arq + ".txt\" 2>&1 & >\"" + arq + ".rc\" echo !errorlevel!";
                ProcessStartInfo si = new ProcessStartInfo("runas.exe",
                    "/trustlevel:0x20000 \"" + linha.Replace("\"", "\\\"") + "\"");
                si.UseShellExecute = false;
                si.CreateNoWindow = true;
                si.RedirectStandardOutput = true;
                si.RedirectStandardError = true;
                DateTime limite = DateTime.Now.AddMilliseconds(timeoutMs);
                using (Process p = Process.Start(si))
                {
                    if (p == null) { erro = "nao iniciou"; return -1; }
                    System.Threading.Tasks.Task<string> so = p.StandardOutput.ReadToEndAsync(), se = p.StandardError.ReadToEndAsync();
                    if (!p.WaitForExit(timeoutMs)) { try { p.Kill(); } catch { } erro = "tempo esgotado"; return -1; }
                    if (p.ExitCode != 0) { erro = (so.Result + se.Result).Trim(); return -1; }
                }
                int codigo;
                while (!int.TryParse(Ler(arq + ".rc"), out codigo))
                {
                    if (DateTime.Now > limite) { erro = "tempo esgotado"; return -1; }
                    Thread.Sleep(100);
                }
                saida = Ler(arq + ".txt");
                return codigo;
            }
            catch (Exception ex)
            {
                erro = ex.Message;
                return -1;
            }
            finally
            {
                try { File.Delete(arq + ".txt"); File.Delete(arq + ".rc"); } catch { }
            }
        }

        static string Ler(string arquivo)
        {
            try { return File.ReadAllText(arquivo).Trim(); }
            catch (IOException) { return null; }
        }
    }
}
