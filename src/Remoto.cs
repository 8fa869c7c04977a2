using System;
using System.Windows.Forms;

namespace MonitorPC
{
    /// <summary>Sessão remota do técnico: só começa com o consentimento de quem usa o computador
    /// (ou direto, quando a máquina permite acesso sem supervisão).</summary>
    internal static class Remoto
    {
        public static volatile bool Ativo;
        public static volatile string Modo = string.Empty;
        public static volatile string Tecnico = string.Empty;
        public static Control UI;

        /// <summary>Na thread da tela: um controle oculto com handle, para perguntar a partir de outras threads.</summary>
        public static void PrepararUI()
        {
            UI = new Control();
            IntPtr h = UI.Handle;
        }

        /// <summary>Pede a sessão; null quando começou, senão o motivo da recusa.</summary>
        public static string Pedir(string tecnico)
        {
            if (string.IsNullOrEmpty(tecnico)) tecnico = "O tecnico do suporte";
            ConfigAgente cfg = Agente.Cfg;
            if (cfg != null && cfg.PermitirNaoSupervisionado)
            {
                Comecar(tecnico, "sem supervisao");
                return null;
            }
            Func<bool> perguntar = delegate
            {
                return MessageBox.Show(tecnico + " quer acessar este computador pelo suporte remoto do PCVitalis.\r\n\r\n" +
                    "Ele vai poder ver o estado da maquina, usar as ferramentas do painel e trocar arquivos.\r\n\r\nPermitir o acesso agora?",
                    Program.Nome, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
            };
            bool sim;
            try { sim = UI != null && UI.IsHandleCreated ? (bool)UI.Invoke(perguntar) : perguntar(); }
            catch { sim = false; }
            if (!sim) return "O usuario do computador nao autorizou o acesso.";
            Comecar(tecnico, "supervisionado");
            return null;
        }

        static void Comecar(string tecnico, string modo)
        {
            Tecnico = tecnico;
            Modo = modo;
            Ativo = true;
            Program.Balao("Sessao remota iniciada", tecnico + " esta conectado (" + modo + "). Para encerrar: icone do PCVitalis > Encerrar sessao remota agora.");
        }

        public static void Parar(string motivo)
        {
            if (!Ativo) return;
            Ativo = false;
            Program.Balao("Sessao remota encerrada", motivo);
        }
    }
}
