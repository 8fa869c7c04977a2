using System;
using System.Diagnostics;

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
            try
            {
                ProcessStartInfo si = new ProcessStartInfo("runas.exe",
                    "/trustlevel:0x20000 \"cmd.exe /c " + comando.Replace("\"", "\\\"") + "\"");
                si.UseShellExecute = false;
                si.CreateNoWindow = true;
                si.RedirectStandardOutput = true;
                si.RedirectStandardError = true;
                using (Process p = Process.Start(si))
                {
                    if (p == null) { erro = "nao iniciou"; return -1; }
                    System.Threading.Tasks.Task<string> so = p.StandardOutput.ReadToEndAsync(), se = p.StandardError.ReadToEndAsync();
                    if (!p.WaitForExit(timeoutMs)) { try { p.Kill(); } catch { } erro = "tempo esgotado"; return -1; }
                    saida = so.Result;
                    erro = se.Result;
                    return p.ExitCode;
                }
            }
            catch (Exception ex)
            {
                erro = ex.Message;
                return -1;
            }
        }
    }
}
