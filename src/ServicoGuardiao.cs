using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Threading;

namespace MonitorPC
{
    /// <summary>Serviço do Windows que mantém o agente instalado rodando: no boot e depois de uma queda.</summary>
    internal class ServicoGuardiao : ServiceBase
    {
        Timer _timer;
        static Process _filho;

        public ServicoGuardiao()
        {
            ServiceName = Gerenciado.ServicoNome;
            CanStop = true;
        }

        protected override void OnStart(string[] args)
        {
            _timer = new Timer(Verificar, null, 0, 10000);
        }

        protected override void OnStop()
        {
            try { if (_timer != null) _timer.Dispose(); } catch { }
        }

        static void Verificar(object _)
        {
            try
            {
                Process[] ps = Process.GetProcessesByName(Gerenciado.NomeProcesso);
                bool rodando = ps.Length > 0 || (_filho != null && !_filho.HasExited);
                foreach (Process p in ps) p.Dispose();
                if (rodando || !File.Exists(Gerenciado.ExeInstalado)) return;
                if (_filho != null) { _filho.Dispose(); _filho = null; }
                _filho = Process.Start(new ProcessStartInfo(Gerenciado.ExeInstalado) { UseShellExecute = false, WorkingDirectory = Gerenciado.PastaInstal });
            }
            catch { }
        }
    }
}
