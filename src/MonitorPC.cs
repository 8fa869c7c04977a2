using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Management;
using System.ServiceProcess;
using System.IO;
using System.Windows.Forms;
using System.Linq;
using LibreHardwareMonitor.Hardware;
using System.Threading;
using Jw = Comum.Jw;

namespace MonitorPC
{
    internal static class Preparo
    {
        /// <summary>
        /// ProcessName has no ".exe", so entries are bare names. Duplicates in the initializer,
        /// such as "sgrmbroker", are ignored by HashSet.Add without throwing.
        /// </summary>
        private static readonly HashSet<string> Protegidos = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            // núcleo do Windows
            "system","idle","registry","smss","csrss","wininit","winlogon","services","lsass","lsaiso","svchost",
            "fontdrvhost","dwm","explorer","sihost","ctfmon","taskhostw","runtimebroker","searchhost",
            "searchui","searchapp","searchindexer","startmenuexperiencehost","shellexperiencehost","textinputhost",
            "applicationframehost","securityhealthsystray","securityhealthservice","smartscreen","conhost","dllhost",
            "audiodg","wudfhost","spoolsv","lockapp","userinit","memory compression","secure system","taskmgr",
            "wmiprvse","dashost","sgrmbroker","widgets","widgetservice","phoneexperiencehost","useroobebroker",
            "credentialuibroker","consent","openconsole","windowsterminal","cmd","powershell","pwsh",
            "rundll32","msedgewebview2","gamebar","gamebarftserver",
            // segurança e acesso remoto
            "msmpeng","mpdefendercoreservice","nissrv","sgrmbroker","securityhealthservice",
            "avp","avpui","ksde","kavtray","ekrn","egui","avastui","avastsvc","avgui","avgsvc","bdagent","vsserv",
            "mbam","mbamtray","mbamservice","nortonsecurity","ns","mcshield","mcuicnt","wsctrlsvc","sophosui",
            "anydesk","teamviewer","teamviewer_service","rustdesk","meshagent","tv_w32","tv_x64","ammyy_admin","supremo",
            "supremoservice","screenconnect.windowsclient","quickassist","msra","mstsc","rdpclip",
            // drivers/serviços de GPU e áudio
            "nvcontainer","nvdisplay.container","nvsphelper64","nvidia share","nvidia web helper",
            "amdrsserv","atieclxx","atiesrxx","radeonsoftware","igfxem","igfxhk","igfxtray","igfxcuiservice",
            "rtkaudueservice64","rtkauduservice64","ravbg64","rtkngui64","nahimicsvc64","audiosrv"
        };

        private static readonly string[] Navegadores = { "chrome", "msedge", "firefox", "opera", "brave", "vivaldi" };

        /// <summary>Lista os programas abertos do usuário, agrupados por nome, com a memória usada.
        /// Só lista, nunca encerra sozinho.</summary>
        public static string ListarJson()
        {
            int meu = 0, meuSessao = -1;
            try { var eu = Process.GetCurrentProcess(); meu = eu.Id; meuSessao = eu.SessionId; } catch { }
            var agrup = new Dictionary<string, Item>(StringComparer.OrdinalIgnoreCase);
            foreach (Process p in Process.GetProcesses())
            {
                try
                {
                    if (Pula(p, meuSessao, meu)) continue;
                    Item it;
                    // Instances are grouped case-insensitively. The group keeps the casing of the
                    // first instance seen.
                    if (!agrup.TryGetValue(p.ProcessName, out it)) { it = new Item(); it.Nome = p.ProcessName; agrup[p.ProcessName] = it; }
                    it.Qtd++;
                    // Each process is rounded down to whole MB before summing. For example, three
                    // instances of 1.9 MB add up to 3 MB, not 5.
                    try { it.MemMB += p.WorkingSet64 / (1024 * 1024); } catch { }
                    bool janela = false;
                    try { janela = p.MainWindowHandle != IntPtr.Zero && !String.IsNullOrEmpty(p.MainWindowTitle); } catch { }
                    // The title comes from the first instance that has a visible titled window.
                    if (janela) { it.Janela = true; if (it.Titulo.Length == 0) it.Titulo = p.MainWindowTitle; }
                    if (it.Descricao.Length == 0)
                    {
                        // MainModule can throw for processes this one may not inspect. The
                        // description is then left empty, and a later instance may fill it.
                        try { string desc = p.MainModule.FileVersionInfo.FileDescription; if (!String.IsNullOrEmpty(desc)) it.Descricao = desc; } catch { }
                    }
                }
                catch { }
                finally { try { p.Dispose(); } catch { } }
            }
            var lista = new List<Item>(agrup.Values);
            // Programs with a window come first, then the rest, each by memory from largest to
            // smallest.
            lista.Sort(delegate(Item a, Item b)
            {
                if (a.Janela != b.Janela) return a.Janela ? -1 : 1;
                return b.MemMB.CompareTo(a.MemMB);
            });
            var itens = new List<string>();
            long total = 0;
            foreach (Item it in lista)
            {
                // The total covers only the programs that passed Pula, not the whole machine.
                total += it.MemMB;
                // Navegadores is all lowercase, so the name is lowered before the exact IndexOf
                // match.
                bool nav = Array.IndexOf(Navegadores, it.Nome.ToLowerInvariant()) >= 0;
                itens.Add(Jw.Obj(Jw.PS("nome", it.Nome), Jw.PS("descricao", it.Descricao), Jw.PS("titulo", it.Titulo),
                    Jw.PN("qtd", it.Qtd), Jw.PN("memMB", it.MemMB), Jw.PB("janela", it.Janela), Jw.PB("navegador", nav)));
            }
            return Jw.Obj(Jw.PB("ok", true), Jw.PN("totalMB", total), Jw.P("itens", Jw.Arr(itens)));
        }

        private static bool Pula(Process p, int sessao, int meu)
        {
            try
            {
                // PIDs 0 and 4 are the Windows Idle and System processes. Anything at or below 4
                // is never listed or killed, and neither is this process.
                if (p.Id == meu || p.Id <= 4) return true;
                // If GetCurrentProcess failed, sessao stays -1 and no process matches it. The list
                // then comes back empty and Encerrar finds nothing to end.
                if (p.SessionId != sessao) return true;                         // serviços e outras sessões: nunca
                string n = p.ProcessName ?? String.Empty;
                if (Protegidos.Contains(n)) return true;
                if (n.StartsWith("MonitorPC", StringComparison.OrdinalIgnoreCase) ||
                    n.StartsWith("PCVitalis", StringComparison.OrdinalIgnoreCase)) return true;
                string caminho = String.Empty;
                // If the module path can't be read, the Windows-folder check below is skipped and
                // the process stays listed.
                try { caminho = p.MainModule.FileName ?? String.Empty; } catch { }
                // o que está em Windows\ é do sistema
                string win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                if (caminho.Length > 0 && !String.IsNullOrEmpty(win) && caminho.StartsWith(win, StringComparison.OrdinalIgnoreCase)) return true;
                return false;
            }
            catch { return true; } // sem permissão de ler, deixa quieto
        }

        private class Item
        {
            public string Nome = String.Empty, Descricao = String.Empty, Titulo = String.Empty;
            public int Qtd;
            public long MemMB;
            public bool Janela;
        }

        /// <summary>Resultado do último encerramento (encerrados e falhas). O painel consulta por aqui,
        /// pois o encerramento pode fechar o próprio navegador.</summary>
        private static string _ultimo = "null";
        /// <summary>
        /// The initial value is the JSON literal null until the first call to Encerrar.
        /// </summary>
        public static string UltimoJson { get { return _ultimo; } }

        public static string Encerrar(List<string> nomes, string confirmacao)
        {
            // só executa com a palavra combinada: é operação destrutiva, não pode ser disparada por engano
            if (confirmacao != "ENCERRAR") return Jw.Obj(Jw.PB("ok", false), Jw.PS("erro", "Confirmação ausente: nada foi encerrado."));
            if (nomes == null || nomes.Count == 0) return Jw.Obj(Jw.PB("ok", false), Jw.PS("erro", "Nenhum programa escolhido."));
            // Matching is case-insensitive, and repeated names collapse into one entry.
            var alvo = new HashSet<string>(nomes, StringComparer.OrdinalIgnoreCase);
            int meu = 0, meuSessao = -1;
            try { var eu = Process.GetCurrentProcess(); meu = eu.Id; meuSessao = eu.SessionId; } catch { }
            var lista = new List<Process>();
            foreach (Process p in Process.GetProcesses())
            {
                bool bom = false;
                // The caller's names only choose candidates. Pula runs again here, so a protected
                // or system process is skipped even when its name is sent. A process that throws
                // while being checked is dropped.
                try { bom = alvo.Contains(p.ProcessName) && !Pula(p, meuSessao, meu); } catch { }
                // Only kept candidates stay undisposed. They are disposed in the kill loop's
                // finally.
                if (bom) lista.Add(p); else { try { p.Dispose(); } catch { } }
            }
            // 1º pede para fechar a janela normalmente
            foreach (Process p in lista)
            {
                // A process without a main window gets no close request and is killed after the
                // wait.
                try { if (p.MainWindowHandle != IntPtr.Zero) p.CloseMainWindow(); } catch { }
            }
            // espera até 3 s para os que aceitaram sair
            for (int i = 0; i < 30; i++)
            {
                bool vivo = false;
                // Polls every 100 ms, 30 times, for at most 3 s, and stops early once every
                // candidate has exited. A HasExited that throws does not keep the loop waiting.
                foreach (Process p in lista) { try { if (!p.HasExited) { vivo = true; break; } } catch { } }
                if (!vivo) break;
                Thread.Sleep(100);
            }
            var encerrados = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var falhas = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            bool mexeuNoNavegador = false;
            // 2º o que sobrou é encerrado à força
            foreach (Process p in lista)
            {
                string n = String.Empty;
                try { n = p.ProcessName; } catch { }
                try
                {
                    // Kill is used only on what is still running. The wait of up to 3 s gives the
                    // exit time to finish before the next process.
                    if (!p.HasExited) { p.Kill(); p.WaitForExit(3000); }
                    // A process that already left after CloseMainWindow is counted as ended too.
                    // The count is per instance, but only the distinct names are reported.
                    encerrados[n] = (encerrados.ContainsKey(n) ? encerrados[n] : 0) + 1;
                    if (Array.IndexOf(Navegadores, n.ToLowerInvariant()) >= 0) mexeuNoNavegador = true;
                }
                catch (Exception ex)
                {
                    // A failure is recorded only while no instance of that name has ended. If
                    // several instances fail, the last message wins.
                    if (!encerrados.ContainsKey(n)) falhas[n] = ex.Message;
                }
                finally { try { p.Dispose(); } catch { } }
            }
            // A name that failed on one instance and ended on a later one counts as ended. Each
            // name ends up in at most one of the two lists.
            foreach (string n in encerrados.Keys) falhas.Remove(n);
            // 3º guarda o resultado para o painel consultar depois
            var listaSucesso = new List<string>();
            var listaFalha = new List<string>();
            foreach (string n in encerrados.Keys) listaSucesso.Add(Jw.Str(n));
            foreach (KeyValuePair<string, string> kv in falhas) listaFalha.Add(Jw.Obj(Jw.PS("nome", kv.Key), Jw.PS("motivo", kv.Value)));
            // This replaces the whole string reference, so UltimoJson readers on other threads see
            // either the previous result or the new one.
            _ultimo = Jw.Obj(Jw.PS("quando", DateTime.Now.ToString("o")), Jw.P("encerrados", Jw.Arr(listaSucesso)), Jw.P("falhas", Jw.Arr(listaFalha)));
            // encerrou o navegador: reabre o painel na aba do raio-X.
            // Só quando a operação partiu do painel local; numa sessão remota quem decide é o técnico.
            if (mexeuNoNavegador && !Remoto.Ativo)
            {
                // This runs on the pool after a 1.5 s wait, so the reply is sent before the
                // browser tab is reopened.
                ThreadPool.QueueUserWorkItem(delegate (object _)
                {
                    Thread.Sleep(1500); // dá tempo ao navegador de terminar de fechar
                    try { int p = Program.LerPortaSalva(); if (p > 0) Process.Start("http://127.0.0.1:" + p + "/#raiox"); } catch { }
                });
            }
            // An empty candidate list is reported as ok with erro null. The error text appears
            // only when candidates existed and none ended.
            return Jw.Obj(Jw.PB("ok", encerrados.Count > 0 || lista.Count == 0),
                Jw.PN("encerrados", encerrados.Count), Jw.PN("falhas", falhas.Count), Jw.P("detalhe", _ultimo),
                Jw.PS("erro", encerrados.Count == 0 && lista.Count > 0 ? "O Windows não deixou encerrar nenhum dos programas escolhidos." : null));
        }

    }
    internal static class Program
    {
        public const string Versao = "6.84";           // mude aqui a cada alteração
        public const bool Beta = false;                // build de teste; false = release
        public const bool Free = false;
        public const string Edicao = "pro";
        public const string Nome = "PCVitalis Remoto";
        public const string Sufixo = "_remoto";        // isola os arquivos desta edição dos da edição local
        public static int Port = 0;
        public static bool IsAdmin = false;
        public static string PastaDados = string.Empty;
        public static Coletor Col;
        public static NotifyIcon _tray;
        static volatile bool _rodando = true;
        static Mutex _mutex;

        [DllImport("user32.dll")]
        static extern bool SetProcessDpiAwarenessContext(IntPtr value);
        [DllImport("user32.dll")]
        static extern bool SetProcessDPIAware();

        /// <summary>Declara este processo consciente de DPI ANTES de qualquer janela nascer.
        /// Sem isso o Windows desenha em resolução baixa e estica a imagem: o app fica borrado
        /// em notebook com escala 125%. Tem que ser a
        /// primeira chamada de Main — depois que uma janela WinForms é criada não tem mais efeito.
        /// PER_MONITOR_AWARE_V2 (-4) re-renderiza ao mover a janela entre monitores de escala diferente.</summary>
        private static void TornarDpiAware()
        {
            try { if (SetProcessDpiAwarenessContext(new IntPtr(-4))) return; } catch { }   // Windows 10 1703+
            try { SetProcessDPIAware(); } catch { }                                       // fallback antiquíssimo
        }

        [STAThread]
        static void Main(string[] args)
        {
            TornarDpiAware();
            // as dlls referenciadas viajam dentro do executável como recurso; o resolvedor entrega a cópia embutida sob demanda
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(ResolverEmbutido);
            IsAdmin = VerificarAdmin();

            // modo guardião: roda só o guardião e sai
            if (TemArg(args, "--guardiao")) { GuardiaoHost.Rodar(); return; }

            // --painel: só abre o navegador na porta salva da instância em execução
            if (TemArg(args, "--painel")) { AbrirPainelSalvo(); return; }

            bool silencioso = TemArg(args, "--silencioso");
            // --codigo= vira o código de instalação
            foreach (string a in args)
                if (a.StartsWith("--codigo=", StringComparison.OrdinalIgnoreCase))
                    Gerenciado.CodigoInstalacao = ConfigAgente.CodigoDoNome("PCVitalis_Setup_" + a.Substring(9));
            if (TemArg(args, "--desinstalar"))
            {
                Application.EnableVisualStyles();
                Gerenciado.Desinstalar(silencioso);
                return;
            }
            if (TemArg(args, "--instalar"))
            {
                Application.EnableVisualStyles();
                Gerenciado.Instalar(silencioso);
                return;
            }
            Iniciar(args);
        }

        static bool TemArg(string[] args, string alvo)
        {
            foreach (string a in args) if (String.Equals(a, alvo, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>Só abre o navegador na porta salva. Se o monitor ainda está subindo, espera até a porta aparecer
        /// (até 10 s). NÃO sobe segundo monitor se não achar.</summary>
        static void AbrirPainelSalvo()
        {
            for (int tentativa = 0; tentativa < 20; tentativa++)
            {
                int p = LerPortaSalva();
                if (p > 0) { AbrirNavegador(p); return; }
                Thread.Sleep(500);
            }
            try
            {
                MessageBox.Show("O PCVitalis esta iniciando em segundo plano. Tente abrir o painel de novo em alguns segundos.",
                    Nome, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch { }
        }

        /// <summary>As dlls referenciadas viajam dentro do .exe como recurso embutido "lib.&lt;nome&gt;.dll";
        /// quando o Windows não as acha, carrega a cópia embutida.</summary>
        static Assembly ResolverEmbutido(object sender, ResolveEventArgs e)
        {
            try
            {
                // Version, culture and key are dropped, so any requested version maps to the
                // single embedded copy.
                string nome = new AssemblyName(e.Name).Name + ".dll";        // ex.: "LibreHardwareMonitorLib.dll"
                Assembly self = Assembly.GetExecutingAssembly();
                using (Stream s = self.GetManifestResourceStream("lib." + nome))
                {
                    // Returning null lets the runtime fail the load as it would without the
                    // handler.
                    if (s == null) return null;
                    byte[] b = new byte[s.Length]; int lido = 0;
                    // Read may return fewer bytes than asked, so the loop repeats until the buffer
                    // is full or the stream ends.
                    while (lido < b.Length) { int n = s.Read(b, lido, b.Length - lido); if (n <= 0) break; lido += n; }
                    return Assembly.Load(b);
                }
            }
            catch { return null; }
        }

        /// <summary>True quando não há teste em curso e o painel não é consultado há mais de 30 s.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static bool Ocioso()
        {
            // Any exception counts as busy, so the loops keep their shorter intervals.
            try { return !Estresse.Ativo && !Bancada.Ativo && (DateTime.UtcNow - Col.UltimoAcesso).TotalSeconds > 30; }
            catch { return false; }
        }

        /// <summary>Sobe os coletores, o servidor HTTP e a bandeja.</summary>
        static void Iniciar(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // --sem-elevar: não pede administrador; --elevado: já veio elevado e pode esperar a instância antiga sair
            bool pedidoSemElevar = false;
            bool pedidoElevado = false;
            foreach (string arg in args)
            {
                if (arg == "--sem-elevar") pedidoSemElevar = true;
                // --elevado implies --sem-elevar, so the elevated copy never asks for elevation
                // again even if VerificarAdmin still returns false.
                if (arg == "--elevado") { pedidoElevado = true; pedidoSemElevar = true; }
            }
            IsAdmin = VerificarAdmin();

            // Pasta onde gravar os arquivos de dados: a própria pasta do app SE for gravável;
            // senão %LOCALAPPDATA%\PCVitalis, que é sempre gravável.
            PastaDados = EscolherPastaDados();

            // um único monitor por máquina (escopo Global vale para todas as sessões)
            bool criadoNovo;
            string nomeMutex = "Global\\PCVitalis_Painel_v2" + Sufixo;   // isola a edição local da remota
            // initiallyOwned only takes effect when the mutex is new. The static field keeps it
            // referenced for the whole run.
            _mutex = new Mutex(true, nomeMutex, out criadoNovo);
            if (!criadoNovo && pedidoElevado)
            {
                // a instância antiga ainda pode segurar o mutex por um instante: espera até 9 s e assume
                try { if (_mutex.WaitOne(9000)) criadoNovo = true; }
                catch (AbandonedMutexException) { criadoNovo = true; }
            }
            if (!criadoNovo)
            {
                // já há um monitor rodando: só abre o painel dele
                int p = LerPortaSalva();
                if (p > 0) AbrirNavegador(p);
                else MessageBox.Show("O PCVitalis Remoto já está em execução. Procure o ícone perto do relógio.",
                    Nome, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // sem administrador vários sensores ficam zerados: relança pedindo permissão UMA vez.
            // Recusou = segue sem administrador e o painel mostra o aviso.
            if (!IsAdmin && !pedidoSemElevar)
            {
                try
                {
                    ProcessStartInfo psi = new ProcessStartInfo(Application.ExecutablePath, "--elevado");
                    psi.UseShellExecute = true;
                    psi.Verb = "runas";
                    // If the permission prompt is declined, Process.Start throws and the catch
                    // continues without administrator.
                    Process.Start(psi);
                    // solta o mutex antes de sair
                    _mutex.ReleaseMutex();
                    return; // a cópia elevada assume; esta fecha
                }
                catch { /* usuário recusou o aviso de permissão: segue sem administrador */ }
            }

            Col = new Coletor();
            Col.Win.PastaDados = PastaDados;
            Col.Iniciar();

            Thread wmi = new Thread(delegate()
            {
                Col.CarregarInfoWindows();
                // a cada 20 s; ocioso, só a cada 3 ciclos (60 s)
                Col.AtualizarLentoWmi();
                Col.LerEventos();
                int ciclo = 0;
                while (_rodando)
                {
                    Thread.Sleep(20000);
                    ciclo++;
                    // ciclo % 3 == 0 means every 60 s while idle.
                    if (!Ocioso() || ciclo % 3 == 0) Col.AtualizarLentoWmi();
                    // Event Log: na partida e depois a cada 10 min (30 ciclos)
                    if (ciclo % 30 == 0) Col.LerEventos();
                }
            });
            wmi.IsBackground = true;
            wmi.Start();

            // leituras rápidas a cada 1,5 s (6 s ocioso); o WMI pesado fica no ciclo lento acima
            Thread rapido = new Thread(delegate()
            {
                while (_rodando) { Col.AtualizarRapidoWmi(); Thread.Sleep(Ocioso() ? 6000 : 1500); }
            });
            rapido.IsBackground = true;
            rapido.Start();

            Thread lib = new Thread(delegate()
            {
                // Each call has its own try, so a failed reading never skips the temperature
                // safety check.
                while (_rodando) { try { Col.Atualizar(); } catch { } try { Estresse.VerificarSeguranca(Col.UltimaCpuTemp, Col.UltimaGpuNucleo, Col.UltimaGpuHotspot); } catch { } Thread.Sleep(Ocioso() ? 4000 : 1000); }
            });
            lib.IsBackground = true;
            lib.Start();

            Port = Servidor.Iniciar(8899, 8949);

            // A port of 0 or less is not saved, and any existing porta_remoto.txt keeps its old
            // value.
            if (Port > 0) SalvarPorta(Port);
            Col.Win.PastaDados = PastaDados;

            Remoto.PrepararUI();
            Agente.Iniciar();

            // com administrador, garante o driver de leitura de hardware em segundo plano
            if (IsAdmin) ThreadPool.QueueUserWorkItem(delegate (object _) { Gerenciado.GarantirDriver(); });

            MontarBandeja();
            // With no form, this loop runs until Application.Exit is called from the tray menu or
            // from RelancarElevado.
            Application.Run(); // mantém o processo vivo até Sair

            _rodando = false;
            try { if (_tray != null) _tray.Visible = false; } catch { }
            try { Col.Fechar(); } catch { }
            // This ends the process even if a thread other than the background ones is still
            // running.
            Environment.Exit(0);
        }

        /// <summary>Pede o escudo azul do Windows e substitui este processo pela instância elevada.</summary>
        public static bool RelancarElevado(out string erro)
        {
            erro = null;
            if (IsAdmin) return true;
            try
            {
                Process.Start(new ProcessStartInfo(Application.ExecutablePath, "--elevado") { UseShellExecute = true, Verb = "runas" });
                // The short delay lets the caller send its reply first. The new copy waits up to 9
                // s for this one to release the mutex.
                ThreadPool.QueueUserWorkItem(delegate (object _) { Thread.Sleep(1500); try { Application.Exit(); } catch { } try { Environment.Exit(0); } catch { } });
                return true;
            }
            catch (Exception ex)
            {
                erro = ex is System.ComponentModel.Win32Exception ? "O usuario nao aprovou o pedido de administrador." : ex.Message;
                return false;
            }
        }

        public static void Balao(string titulo, string texto)
        {
            // Calls from other threads are sent to the UI control's thread. If Remoto.UI is null,
            // the balloon is shown from the calling thread.
            if (Remoto.UI != null && Remoto.UI.InvokeRequired) { try { Remoto.UI.BeginInvoke((MethodInvoker)delegate { Balao(titulo, texto); }); } catch { } return; }
            try { if (_tray != null && _tray.Visible) _tray.ShowBalloonTip(6000, titulo, texto, ToolTipIcon.Info); } catch { }
        }

        /// <summary>true se o app está rodando como Administrador.</summary>
        static bool VerificarAdmin()
        {
            try { using (System.Security.Principal.WindowsIdentity wi = System.Security.Principal.WindowsIdentity.GetCurrent())
                  return new System.Security.Principal.WindowsPrincipal(wi).IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator); }
            catch { return false; }
        }

        /// <summary>Pasta de dados (porta e logs): a do executável se for gravável;
        /// senão %LOCALAPPDATA%\PCVitalis.</summary>
        static string EscolherPastaDados()
        {
            // instalação portátil: se a pasta do executável for gravável, usa ela
            try
            {
                string pastaApp = Path.GetDirectoryName(Application.ExecutablePath);
                string testFile = Path.Combine(pastaApp, "_escrita.tmp");
                // Writing and deleting a real file is what proves the folder is writable. Any
                // failure falls back to LocalApplicationData.
                File.WriteAllText(testFile, "x");
                File.Delete(testFile);
                return pastaApp;
            }
            catch { }
            // migra a pasta antiga de dados, se existir
            string destino = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PCVitalis");
            try
            {
                string antigo = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MonitorPC");
                // The move happens only when the destination is missing, so existing data is never
                // overwritten.
                if (Directory.Exists(antigo) && !Directory.Exists(destino))
                    Directory.Move(antigo, destino);
            }
            catch { }
            try { Directory.CreateDirectory(destino); } catch { }
            return destino;
        }

        public static string CaminhoDados(string arquivo)
        {
            return Path.Combine(PastaDados, arquivo);
        }

        static void SalvarPorta(int p)
        {
            // Invariant culture keeps the text in a form int.TryParse in LerPortaSalva reads back.
            try { File.WriteAllText(CaminhoDados("porta_remoto.txt"), p.ToString(System.Globalization.CultureInfo.InvariantCulture)); } catch { }
        }

        // lê a porta gravada pela instância em execução
        internal static int LerPortaSalva()
        {
            try
            {
                // procura nas pastas onde a porta pode ter sido gravada
                string[] pastas = new string[] {
                    EscolherPastaDados(),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PCVitalis"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MonitorPC") };
                foreach (string p in pastas)
                {
                    string f = Path.Combine(p, "porta_remoto.txt");
                    int n;
                    // The first folder with a positive number wins. A file left by an instance
                    // that has stopped still returns its port.
                    if (File.Exists(f) && int.TryParse(File.ReadAllText(f).Trim(), out n) && n > 0) return n;
                }
            }
            catch { }
            return 0;
        }

        public static void AbrirNavegador(int porta)
        {
            try { Process.Start("http://127.0.0.1:" + porta + "/"); } catch { }
        }

        static void MontarBandeja()
        {
            _tray = new NotifyIcon();
            // o mesmo ícone do executável em vez do genérico
            try { _tray.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch { _tray.Icon = SystemIcons.Application; }
            // ExtractAssociatedIcon can return null without throwing.
            if (_tray.Icon == null) _tray.Icon = SystemIcons.Application;
            _tray.Text = Nome + " - painel em http://127.0.0.1:" + Port;
            _tray.Visible = true;

            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add("Abrir painel", null, delegate (object s, EventArgs e) { AbrirNavegador(Port); });
            menu.Items.Add("Copiar endereço do painel", null, delegate (object s, EventArgs e) { try { Clipboard.SetText("http://127.0.0.1:" + Port + "/"); } catch { } });
            menu.Items.Add("Situacao do suporte remoto", null, delegate (object s, EventArgs e) { MessageBox.Show(Agente.Descricao() + (Remoto.Ativo ? "\r\nSessao remota ATIVA (" + Remoto.Modo + ") com " + Remoto.Tecnico + "." : string.Empty), Nome, MessageBoxButtons.OK, MessageBoxIcon.Information); });
            menu.Items.Add("Configurar suporte remoto", null, delegate (object s, EventArgs e) { JanelaAgente.Abrir(); });
            menu.Items.Add("Encerrar sessao remota agora", null, delegate (object s, EventArgs e) { Remoto.Parar("Sessao encerrada pelo usuario do computador."); });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Abrir pasta de dados", null, delegate (object s, EventArgs e) { try { Process.Start("explorer.exe", "\"" + PastaDados + "\""); } catch { } });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Sair (desliga o monitoramento)", null, delegate (object s, EventArgs e) { Application.Exit(); });
            _tray.ContextMenuStrip = menu;
            _tray.DoubleClick += delegate (object s, EventArgs e) { AbrirNavegador(Port); };

            string estado = IsAdmin ? "Rodando em segundo plano. Clique aqui para abrir o painel." : "Rodando SEM administrador: vários sensores ficam indisponíveis.";
            _tray.ShowBalloonTip(4000, Nome + " " + Versao, estado, ToolTipIcon.Info);
        }
    }
    internal class Achado
    {
        public uint Num;
        public string Ip = String.Empty;
        public string Nome = String.Empty;
        public string Mac = String.Empty;
        public List<int> Portas = new List<int>();
        public bool Ping;
        public string Modelo = String.Empty;

        /// <summary>
        /// 9100, 515 and 631 are the raw printing, LPD and IPP ports.
        /// </summary>
        public bool EhImpressora { get { return Portas.Contains(9100) || Portas.Contains(515) || Portas.Contains(631); } }

        public string Tipo()
        {
            // The printer check comes first, so a printer that also serves a web page is still
            // labeled Impressora.
            if (EhImpressora) return "Impressora";
            if (Portas.Contains(3389)) return "Windows (área de trabalho remota)";
            if (Portas.Contains(445)) return "Computador / compartilhamento";
            if (Portas.Contains(22)) return "Linux / SSH";
            if (Portas.Contains(80) || Portas.Contains(443) || Portas.Contains(8080)) return "Equipamento com página web (roteador, câmera, NAS...)";
            if (Portas.Count > 0) return "Aparelho na rede";
            return "Responde ping";
        }
    }
}
