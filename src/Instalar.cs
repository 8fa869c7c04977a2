using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using Comum;
using System.Threading;

namespace MonitorPC {
    /// <summary>
    /// Modo "instalar neste computador" do executavel portatil.
    ///
    /// Copia o exe para a pasta de instalacao, cria o servico que mantem o agente vivo,
    /// registra o desinstalador no Painel de Controle, cria os atalhos e instala o driver
    /// de sensores embutido (<see cref="GarantirDriver"/>).
    /// </summary>
    internal static class Gerenciado {
        public const bool Ativo = true;
        public const bool Portatil = true;
        public const string ServicoNome = "PCVitalisGuardiao";
        public const string RegUninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\PCVitalis";
        public const string NomeProcesso = "PCVitalisCliente";
        private const string ServicoAntigo = "MonitorPCGuardiao";
        private const string ProcessoAntigo = "MonitorPCCliente";
        private const string RegUninstallAntigo = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\MonitorPC";

        private static bool _lida;
        private static string _servidor;
        private static string _chave;
        private static string _slug;
        private static string _reserva;

        private const string NomeAtalho = "PCVitalis.lnk";
        private const string NomeAtalhoAntigo = "MonitorPC.lnk";

        private static bool _driverTentado;

        /// <summary>Pasta da instalacao antiga, para a migracao desinstalar por dentro dela.</summary>
        private static string PastaInstalAntiga {
            get {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MonitorPC");
            }
        }
        /// <summary>Pasta onde o agente deste endpoint se instala.</summary>
        public static string PastaInstal {
            get {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "PCVitalis");
            }
        }
        /// <summary>Caminho do executavel instalado.</summary>
        public static string ExeInstalado { get { return Path.Combine(PastaInstal, NomeProcesso + ".exe"); } }
        /// <summary>Pasta de dados do agente quando instalado.</summary>
        public static string PastaDadosGerenciada { get { return Path.Combine(PastaInstal, "dados"); } }

        /// <summary>Caminho deste executavel, seja ele o do instalado ou o aberto direto.</summary>
        public static string ExeAtual {
            get {
                // Under Mono the process module is the mono runtime, not this assembly, so the
                // assembly location is used instead.
                if (Type.GetType("Mono.Runtime") != null) return Assembly.GetExecutingAssembly().Location;   // no Mono o processo e o proprio mono
                try { return Process.GetCurrentProcess().MainModule.FileName; }
                catch { return Assembly.GetExecutingAssembly().Location; }
            }
        }

        /// <summary>Se este executavel ja e o que esta instalado.</summary>
        public static bool EstaInstalado {
            get { return string.Equals(ExeAtual, ExeInstalado, StringComparison.OrdinalIgnoreCase); }
        }
        /// <summary>Identificador estavel deste endpoint, derivado do GUID da maquina (MachineGuid).</summary>
        public static string IdEstavel() {
            try {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography")) {
                    string g = (k == null) ? null : k.GetValue("MachineGuid") as string;
                    if (!string.IsNullOrEmpty(g)) {
                        using (SHA1 s = SHA1.Create()) {
                            byte[] h = s.ComputeHash(Encoding.UTF8.GetBytes("PCVitalis:" + g));
                            StringBuilder sb = new StringBuilder();
                            // Only the first 8 bytes of the SHA-1 hash are used: 8 bytes × 2 hex
                            // digits give a 16-character id. Null is returned when MachineGuid is
                            // missing or the registry read fails.
                            for (int i = 0; i < 8; i++) sb.Append(h[i].ToString("x2"));
                            return sb.ToString();
                        }
                    }
                }
            } catch { }
            return null;
        }
        /// <summary>Se o build customizado tem a configuracao embutida.</summary>
        public static bool TemConfigEmbutida {
            get {
                LerConfig();
                return !string.IsNullOrEmpty(_servidor) && !string.IsNullOrEmpty(_chave);
            }
        }
        /// <summary>Servidor configurado no build (vazio se nao houver).</summary>
        public static string ServidorEmbutido {
            get {
                LerConfig();
                return _servidor;
            }
        }
        /// <summary>Chave de adesao configurada no build (vazia se nao houver).</summary>
        public static string ChaveEmbutida {
            get {
                LerConfig();
                return _chave;
            }
        }
        /// <summary>Servidor de reserva configurado no build (vazio se nao houver).</summary>
        public static string ReservaEmbutida {
            get {
                LerConfig();
                return _reserva;
            }
        }
        /// <summary>Slug da empresa configurado no build (vazio se nao houver).</summary>
        public static string SlugEmbutido {
            get {
                LerConfig();
                return _slug;
            }
        }
        private static void LerConfig() {
            if (_lida) return;
            // The flag is set before reading, so a missing or unreadable resource is tried only
            // once. In that case the fields stay null.
            _lida = true;
            try {
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("cfg.deploy.json")) {
                    if (s == null) return; // nao e build customizado: usa o padrao.
                    byte[] b = new byte[s.Length];
                    int n = 0;
                    // Stream.Read may return fewer bytes than asked for, so reading loops until
                    // the buffer is full or the stream ends.
                    while (n < b.Length) {
                        int r = s.Read(b, n, b.Length - n);
                        if (r <= 0) break;
                        n += r;
                    }
                    object cfg = Js.Parse(Encoding.UTF8.GetString(b));
                    _servidor = Js.S(cfg, "servidor");
                    _chave = Js.S(cfg, "chave");
                    _slug = Js.S(cfg, "slug");
                    _reserva = Js.S(cfg, "servidorReserva");
                }
            } catch { /* config ilegivel = build sem config */ }
        }
        /// <summary>Confirma com a pessoa que ela quer instalar — leigo precisa entender.</summary>
        public static bool ConfirmarInstalacao(string empresa) {
            DialogResult r = MessageBox.Show(
                "Este programa instala o PCVitalis, uma ferramenta de suporte remoto.\r\n\r\n" +
                (string.IsNullOrEmpty(empresa) ? string.Empty
                    : "Este computador vai ficar ligado ao suporte de:\r\n    " + empresa + "\r\n\r\n") +
                "Ao continuar, ele vai:\r\n" +
                "  • instalar-se nesta maquina e rodar em segundo plano, inclusive apos reiniciar;\r\n" +
                "  • ficar disponivel para que um tecnico do suporte se conecte quando voce autorizar;\r\n" +
                "  • pedir permissao de administrador do Windows para se instalar.\r\n\r\n" +
                "Nenhum acesso remoto acontece sem seu consentimento na tela, e voce pode desinstalar a qualquer momento pelo Painel de Controle.\r\n\r\n" +
                "Deseja instalar o PCVitalis agora?",
                "PCVitalis - Instalar suporte remoto",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
            return r == DialogResult.Yes;
        }

        /// <summary>Codigo de empresa informado ao instalador.</summary>
        public static string CodigoInstalacao = string.Empty;

        /// <summary>Antes do UAC: descobre a empresa deste instalador e pergunta o codigo so se nao
        /// houver como descobrir. True quando a pessoa confirmou a instalacao.</summary>
        public static bool PrepararInstalacao() {
            // Ordem de preferencia: codigo ja informado > codigo do arquivo > pergunta na tela.
            if (string.IsNullOrEmpty(CodigoInstalacao)) CodigoInstalacao = ConfigAgente.CodigoDoArquivo();

            string empresa = string.Empty;
            if (!string.IsNullOrEmpty(CodigoInstalacao)) {
                string nome;
                int r = ConsultarEmpresa(CodigoInstalacao, out nome);
                // With -1 (no network), the code is kept and the company name stays empty. The
                // agent confirms the code later.
                if (r == 1) empresa = nome;
                // 0 = codigo invalido (pergunta de novo). -1 = sem rede/sem servidor: confia no
                // codigo e deixa o agente confirmar quando subir — assim o instalador funciona
                // sem internet no ato.
                else if (r == 0) {
                    MessageBox.Show("O codigo de empresa deste instalador nao foi reconhecido.\r\n\r\nDigite o codigo que o seu suporte informou.",
                        "PCVitalis", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    CodigoInstalacao = string.Empty;
                }
            }

            // Conta ja definida em agente.json anterior (update do endpoint ja instalado): nao
            // pergunta codigo, vai direto para confirmacao.
            if (string.IsNullOrEmpty(CodigoInstalacao) && !ContaJaDefinida()) {
                CodigoInstalacao = PedirCodigo(out empresa);
                if (string.IsNullOrEmpty(CodigoInstalacao)) return false;
            }
            return ConfirmarInstalacao(empresa);
        }

        /// <summary>Reinstalacao pula a tela de codigo: o agente.json
        /// gravado na primeira instalacao ja aponta para a empresa correta.</summary>
        private static bool ContaJaDefinida() {
            // An embedded slug already fixes the company. Otherwise, a token in agente.json from
            // the new or the old data folder means the endpoint is already enrolled.
            if (!string.IsNullOrEmpty(SlugEmbutido)) return true;
            string[] pastas = { PastaDadosGerenciada, Path.Combine(PastaInstalAntiga, "dados") };
            foreach (string p in pastas) {
                try {
                    string cfg = Path.Combine(p, "agente.json");
                    if (!File.Exists(cfg)) continue;
                    object d = Js.Parse(File.ReadAllText(cfg, Encoding.UTF8));
                    if (!string.IsNullOrEmpty(Js.S(d, "token"))) return true;
                } catch { }
            }
            return false;
        }

        /// <summary>1=codigo reconhecido (nome preenchido), 0=codigo ruim, -1=sem rede.</summary>
        public static int ConsultarEmpresa(string codigo, out string nome) {
            nome = string.Empty;
            // The embedded server is tried first, then the backup. An unreachable server or an
            // unreadable reply moves on to the next one. A reply with "ok" false returns 0 at
            // once, without asking the backup.
            foreach (string baseUrl in new string[] { ServidorEmbutido, ReservaEmbutida }) {
                if (string.IsNullOrEmpty(baseUrl)) continue;
                string b = baseUrl.Trim().TrimEnd('/');
                if (b.IndexOf("://", StringComparison.Ordinal) < 0) b = "http://" + b;
                string erro;
                // Each call may take up to 12000 ms, so with both servers down the caller can wait
                // about 24 s.
                string resp = HttpMini.PostJson(b + "/api/agente/adesao",
                    Jw.Obj(Jw.PS("codigo", codigo)), null, 12000, out erro);
                if (resp == null) continue;
                try {
                    object j = Js.Parse(resp);
                    if (!Js.B(j, "ok")) return 0;
                    nome = Js.S(j, "empresa") ?? string.Empty;
                    return 1;
                } catch { }
            }
            // -1 is also returned when no server is configured at all.
            return -1;
        }
        private static string PedirCodigo(out string empresa) {
            empresa = string.Empty;
            using (Form f = new Form()) {
                f.Text = "PCVitalis - Codigo da empresa";
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.MaximizeBox = false; f.MinimizeBox = false;
                f.StartPosition = FormStartPosition.CenterScreen;
                f.ClientSize = new System.Drawing.Size(420, 170);
                f.Font = new System.Drawing.Font("Segoe UI", 9.5f);
                Label l = new Label();
                l.Text = "Digite o codigo da empresa que presta o seu suporte.\r\nEle aparece no painel do tecnico, ao lado do link de instalacao.";
                l.SetBounds(16, 14, 390, 40);
                TextBox t = new TextBox();
                t.SetBounds(16, 62, 388, 26);
                Label aviso = new Label();
                aviso.SetBounds(16, 94, 388, 22);
                aviso.ForeColor = System.Drawing.Color.Firebrick;
                Button ok = new Button();
                // The ok button has no DialogResult, so the dialog only closes when the Click
                // handler sets OK after a successful check.
                ok.Text = "Continuar"; ok.SetBounds(218, 126, 90, 30);
                Button cancelar = new Button();
                cancelar.Text = "Cancelar"; cancelar.SetBounds(314, 126, 90, 30);
                cancelar.DialogResult = DialogResult.Cancel;
                f.Controls.AddRange(new Control[] { l, t, aviso, ok, cancelar });
                f.AcceptButton = ok; f.CancelButton = cancelar;
                string achado = null, nomeAchado = string.Empty;
                ok.Click += delegate {
                    // The typed code is checked with the same rule as the installer file name. An
                    // empty result means the format was rejected without any network call.
                    string candidato = ConfigAgente.CodigoDoNome("PCVitalis_Setup_" + (t.Text ?? string.Empty).Trim());
                    if (candidato.Length == 0) { aviso.Text = "Codigo invalido: confira e digite de novo."; return; }
                    aviso.ForeColor = System.Drawing.SystemColors.GrayText;
                    aviso.Text = "Conferindo...";
                    f.Cursor = Cursors.WaitCursor; ok.Enabled = false;
                    // This lets "Conferindo..." and the wait cursor paint before ConsultarEmpresa
                    // blocks the UI thread.
                    Application.DoEvents();
                    string nome;
                    int r = ConsultarEmpresa(candidato, out nome);
                    f.Cursor = Cursors.Default; ok.Enabled = true;
                    aviso.ForeColor = System.Drawing.Color.Firebrick;
                    if (r == 0) { aviso.Text = "Codigo nao encontrado. Confira com o seu suporte."; return; }
                    // Unreachable servers (-1) are accepted with an empty company name, so the
                    // install can proceed offline.
                    achado = candidato; nomeAchado = (r == 1) ? nome : string.Empty;
                    f.DialogResult = DialogResult.OK;
                };
                if (f.ShowDialog() != DialogResult.OK) return string.Empty;
                empresa = nomeAchado;
                return achado ?? string.Empty;
            }
        }

        private static void GravarCodigo() {
            if (string.IsNullOrEmpty(CodigoInstalacao)) return;
            try {
                // PastaDados is redirected first so that Carregar and Salvar use the installed
                // data folder, not the portable one.
                Program.PastaDados = PastaDadosGerenciada;
                ConfigAgente cfg = ConfigAgente.Carregar();
                cfg.Chave = CodigoInstalacao;
                // The slug is cleared so that the typed or file code decides the company, not a
                // slug left by an earlier install.
                cfg.Slug = string.Empty;
                cfg.Salvar();
            } catch (Exception e) { Console.WriteLine("codigo: " + e.Message); }
        }

        /// <summary>Instala. Se nao for admin, reexecuta para o Windows pedir elevacao (UAC).</summary>
        public static void Instalar(bool silencioso) {
            try {
                if (string.IsNullOrEmpty(CodigoInstalacao)) CodigoInstalacao = ConfigAgente.CodigoDoArquivo();
                if (!Program.IsAdmin) {
                    if (!silencioso && !PrepararInstalacao()) return;
                    // The code is passed on with --codigo, so the elevated instance does not have
                    // to ask for it again. In silent mode no prompt is shown before elevation.
                    ReexecutarComoAdmin("--instalar" + (silencioso ? " --silencioso" : string.Empty) +
                        (string.IsNullOrEmpty(CodigoInstalacao) ? string.Empty : " --codigo=" + CodigoInstalacao));
                    return;
                }

                // Both services are stopped and the agents killed before the exe is copied,
                // because a running agent keeps ExeInstalado locked. The 600 ms pause gives killed
                // processes time to release their handles.
                RodarSc("stop " + ServicoAntigo, 10000);
                RodarSc("stop " + ServicoNome, 10000);
                EncerrarAgentes();
                Thread.Sleep(600);

                Directory.CreateDirectory(PastaInstal);
                // This must run before the data folder is created: the migration moves the old
                // "dados" only while PastaDadosGerenciada does not exist yet.
                MigrarDaPastaAntiga();
                Directory.CreateDirectory(PastaDadosGerenciada);
                LiberarPastaParaUsuarios(PastaDadosGerenciada);
                // This runs after the migration, so the code is written into the migrated
                // agente.json rather than a fresh one.
                GravarCodigo();

                // When running from the installed path, the copy is skipped, since copying a file
                // onto itself fails.
                if (!string.Equals(ExeAtual, ExeInstalado, StringComparison.OrdinalIgnoreCase)) {
                    CopiarSobrescrevendo(ExeAtual, ExeInstalado);
                }

                // The service is recreated before the driver step and started last, so it starts
                // with the new binary and an installed driver.
                InstalarServico();
                GravarUninstall();
                CriarAtalho();
                GarantirDriver();
                IniciarServico();
                if (!silencioso) {
                    MessageBox.Show("PCVitalis instalado." +
                        "\r\n\r\nO suporte remoto ja esta ativo e continuara rodando em segundo plano, mesmo que voce reinicie o computador. Quando precisar de ajuda, e so avisar." +
                        "\r\n\r\nFicou um icone do PCVitalis na area de trabalho: e por ele que voce abre o painel da maquina.",
                        "PCVitalis", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            } catch (Exception ex) {
                if (!silencioso) {
                    MessageBox.Show("Nao foi possivel instalar: " + ex.Message, "PCVitalis",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>Migracao dos portateis antigos (MonitorPC): move os dados (agente.json, fila
        /// pendente) para a pasta nova, para o endpoint manter a identidade no servidor, remove o
        /// servico, o registro e os atalhos antigos e agenda a remocao da pasta antiga.</summary>
        private static void MigrarDaPastaAntiga() {
            try {
                string pastaAntiga = PastaInstalAntiga;
                if (!Directory.Exists(pastaAntiga) || string.Equals(pastaAntiga, PastaInstal, StringComparison.OrdinalIgnoreCase)) {
                    return;
                }
                string dadosAnt = Path.Combine(pastaAntiga, "dados");
                if (Directory.Exists(dadosAnt) && !Directory.Exists(PastaDadosGerenciada)) {
                    // Directory.Move fails across volumes or with files in use. In that case the
                    // data is copied instead, and the old copy is removed later with the old
                    // folder.
                    try { Directory.Move(dadosAnt, PastaDadosGerenciada); }
                    catch { CopiarPasta(dadosAnt, PastaDadosGerenciada); }
                }
                // Reaproveita o instalador do driver da pasta antiga quando a nova ainda nao o tem.
                string pawnAnt = Path.Combine(pastaAntiga, "PawnIO_setup.exe");
                string pawnNovo = Path.Combine(PastaInstal, "PawnIO_setup.exe");
                if (File.Exists(pawnAnt) && !File.Exists(pawnNovo)) {
                    try { File.Copy(pawnAnt, pawnNovo); } catch { }
                }
                // The old service is stopped in Instalar before this step, so here it only needs
                // to be deleted.
                RodarSc("delete " + ServicoAntigo, 8000);
                // Remove o registro antigo do Painel de Controle para nao ficar 2 entradas.
                try { Registry.LocalMachine.DeleteSubKeyTree(RegUninstallAntigo, false); } catch { }
                ApagarAtalhosAntigos();
                // Removal is delayed through a script, since files in the old folder may still be
                // held by processes that were just killed.
                AgendarRemocao(pastaAntiga);
                Console.WriteLine("migrado de " + pastaAntiga);
            } catch (Exception ex) { Console.WriteLine("migracao: " + ex.Message); }
        }

        /// <summary>Copia os valores e subchaves de uma chave do registro para outra, sem
        /// sobrescrever valores ja existentes, e apaga a chave de origem.</summary>
        public static void MigrarChaveRegistro(string de, string para) {
            try {
                using (RegistryKey ent = Registry.LocalMachine.OpenSubKey(de, false)) {
                    if (ent == null) return;
                    using (RegistryKey dest = Registry.LocalMachine.CreateSubKey(para)) {
                        if (dest == null) return;
                        CopiarChave(ent, dest);
                    }
                }
                // The source key is deleted only after the copy has finished without an exception,
                // and never when the destination could not be created.
                Registry.LocalMachine.DeleteSubKeyTree(de, false);
            } catch { }
        }
        private static void CopiarChave(RegistryKey de, RegistryKey para) {
            foreach (string v in de.GetValueNames()) {
                // Values already present in the destination win. Only missing values are copied,
                // with their original kind.
                if (para.GetValue(v) == null) {
                    para.SetValue(v, de.GetValue(v), de.GetValueKind(v));
                }
            }
            foreach (string sub in de.GetSubKeyNames()) {
                using (RegistryKey s = de.OpenSubKey(sub, false))
                using (RegistryKey d = para.CreateSubKey(sub)) {
                    if (s != null && d != null) CopiarChave(s, d);
                }
            }
        }

        private static void CopiarPasta(string de, string para) {
            Directory.CreateDirectory(para);
            foreach (string f in Directory.GetFiles(de)) {
                // Existing files are overwritten. A file that fails to copy is skipped, not
                // treated as an error.
                try { File.Copy(f, Path.Combine(para, Path.GetFileName(f)), true); } catch { }
            }
            foreach (string sub in Directory.GetDirectories(de)) {
                CopiarPasta(sub, Path.Combine(para, Path.GetFileName(sub)));
            }
        }

        private static void AgendarRemocao(string pasta) {
            try {
                // The random 6-hex suffix keeps two scheduled removals from overwriting each
                // other's script.
                string bat = Path.Combine(Path.GetTempPath(), "pcv_limpa_" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".bat");
                // "ping -n 6" waits about 5 s before rmdir, and "%~f0" makes the script delete
                // itself.
                File.WriteAllText(bat, "@echo off\r\nping 127.0.0.1 -n 6 >nul\r\nrmdir /s /q \"" + pasta + "\"\r\ndel \"%~f0\"\r\n");
                Process.Start(new ProcessStartInfo(bat) { WindowStyle = ProcessWindowStyle.Hidden, CreateNoWindow = true });
            } catch { }
        }

        /// <summary>Cria o servico do Windows que mantem o guardiao vivo (boot e queda).</summary>
        private static void InstalarServico() {
            // Stop and delete come first, because "sc create" fails on an existing service and
            // would keep the old binPath.
            RodarSc("stop " + ServicoNome, 8000);
            RodarSc("delete " + ServicoNome, 8000);
            // The escaped inner quotes keep an install path with spaces as one argument. sc
            // requires the space after each "=".
            RodarSc("create " + ServicoNome + " binPath= \"\\\"" + ExeInstalado + "\\\" --guardiao\" start= auto DisplayName= \"PCVitalis Suporte\"", 10000);
            RodarSc("description " + ServicoNome + " \"Mantem o suporte remoto do PCVitalis disponivel em segundo plano.\"", 8000);
            // The service restarts after 5 s, 5 s and then 10 s. The failure count resets after 60
            // s without a failure.
            RodarSc("failure " + ServicoNome + " reset= 60 actions= restart/5000/restart/5000/restart/10000", 8000);
        }

        /// <summary>Sobe o servico sem depender de haver alguem logado.</summary>
        private static void IniciarServico() {
            RodarSc("start " + ServicoNome, 15000);
        }

        /// <summary>Caminho do atalho do Menu Iniciar (atalho padrao para todo instalador do Windows).</summary>
        private static string CaminhoAtalho {
            get {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), NomeAtalho);
            }
        }

        private static void GravarAtalho(string destino) {
            try {
                if (string.IsNullOrEmpty(destino)) return;
                // WScript.Shell is bound late through COM, so no interop assembly is needed. If
                // the ProgID is missing, no shortcut is made.
                Type shellType = Type.GetTypeFromProgID("WScript.Shell");
                if (shellType == null) return;
                object shell = Activator.CreateInstance(shellType);
                object ln = shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { destino });
                Type t = ln.GetType();
                t.InvokeMember("TargetPath", BindingFlags.SetProperty, null, ln, new object[] { ExeInstalado });
                t.InvokeMember("Arguments", BindingFlags.SetProperty, null, ln, new object[] { "--painel" });
                // ",0" selects the first icon inside the exe.
                t.InvokeMember("IconLocation", BindingFlags.SetProperty, null, ln, new object[] { ExeInstalado + ",0" });
                t.InvokeMember("Description", BindingFlags.SetProperty, null, ln, new object[] { "Abrir o painel do PCVitalis" });
                t.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, ln, new object[] { PastaInstal });
                t.InvokeMember("Save", BindingFlags.InvokeMethod, null, ln, null);
            } catch { }
        }

        /// <summary>
        /// Cria os atalhos do Menu Iniciar e da area de trabalho, que abrem o painel (--painel).
        /// </summary>
        private static void CriarAtalho() {
            // Remove atalho antigo "MonitorPC" (pode estar em Programs ou Desktop).
            ApagarAtalhosAntigos();
            GravarAtalho(CaminhoAtalho);
            GravarAtalho(CaminhoAtalhoDesktop);
        }

        /// <summary>Apaga os atalhos antigos (MonitorPC.lnk) ao lado dos atalhos atuais.</summary>
        private static void ApagarAtalhosAntigos() {
            string[] atalhos = { CaminhoAtalho, CaminhoAtalhoDesktop };
            foreach (string atalho in atalhos) {
                try {
                    string dirPath = Path.GetDirectoryName(atalho);
                    string antigo = Path.Combine(dirPath ?? string.Empty, NomeAtalhoAntigo);
                    if (File.Exists(antigo)) File.Delete(antigo);
                } catch { }
            }
        }

        /// <summary>Atalho na Area de Trabalho publica (C:\Users\Public\Desktop); se ela nao
        /// existir, usa a Area de Trabalho do usuario atual.</summary>
        private static string CaminhoAtalhoDesktop {
            get {
                string full = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
                // When there is no public desktop, the shortcut goes to the desktop of the user
                // running the installer, which after UAC is the elevated account.
                if (string.IsNullOrEmpty(full) || !Directory.Exists(full)) full = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                return Path.Combine(full, NomeAtalho);
            }
        }

        /// <summary>Remove com a mesma logica que cria os atalhos.</summary>
        private static void RemoverAtalho() {
            try { if (File.Exists(CaminhoAtalho)) File.Delete(CaminhoAtalho); } catch { }
            try { if (File.Exists(CaminhoAtalhoDesktop)) File.Delete(CaminhoAtalhoDesktop); } catch { }
            ApagarAtalhosAntigos();
        }

        /// <summary>Entrada no Painel de Controle > Programas e recursos.</summary>
        private static void GravarUninstall() {
            try {
                using (RegistryKey k = Registry.LocalMachine.CreateSubKey(RegUninstall)) {
                    if (k == null) return;
                    k.SetValue("DisplayName", "PCVitalis - Suporte remoto");
                    k.SetValue("DisplayVersion", Program.Versao);
                    k.SetValue("Publisher", "PCVitalis");
                    k.SetValue("DisplayIcon", ExeInstalado);
                    k.SetValue("InstallLocation", PastaInstal);
                    k.SetValue("UninstallString", "\"" + ExeInstalado + "\" --desinstalar");
                    k.SetValue("QuietUninstallString", "\"" + ExeInstalado + "\" --desinstalar --silencioso");
                    // NoModify and NoRepair hide those buttons, leaving only Uninstall.
                    k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                    // EstimatedSize is counted in KB, so 8000 is shown as about 8 MB.
                    k.SetValue("EstimatedSize", 8000, RegistryValueKind.DWord);
                }
            } catch { }
        }

        /// <summary>Desinstala. Reexecuta elevado se preciso.</summary>
        public static void Desinstalar(bool silencioso) {
            if (!Program.IsAdmin) {
                ReexecutarComoAdmin("--desinstalar" + (silencioso ? " --silencioso" : string.Empty));
                return;
            }
            // The confirmation is shown only in the elevated instance, so the user is asked once.
            if (!silencioso && MessageBox.Show(
                    "Remover o PCVitalis e o suporte remoto deste computador?",
                    "PCVitalis", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) {
                return;
            }
            // The agents are killed before the services are deleted, and the folder removal is
            // scheduled last, so nothing still holds files in PastaInstal.
            try { EncerrarAgentes(); } catch { }
            RodarSc("stop " + ServicoNome, 10000);
            RodarSc("delete " + ServicoNome, 10000);
            RodarSc("stop " + ServicoAntigo, 5000);
            RodarSc("delete " + ServicoAntigo, 5000);
            try { Registry.LocalMachine.DeleteSubKeyTree(RegUninstall, false); } catch { }
            try { Registry.LocalMachine.DeleteSubKeyTree(RegUninstallAntigo, false); } catch { }
            // Limpeza da pasta antiga, se ela existir.
            try { if (Directory.Exists(PastaInstalAntiga)) AgendarRemocao(PastaInstalAntiga); } catch { }
            RemoverAtalho();
            try {
                string bat = Path.Combine(Path.GetTempPath(), "mpc_remove.bat");
                // The ~3 s delay from "ping -n 4" lets this process, which may be running from
                // PastaInstal, exit before rmdir runs.
                File.WriteAllText(bat, "@echo off\r\nping 127.0.0.1 -n 4 >nul\r\nrmdir /s /q \"" + PastaInstal + "\"\r\ndel \"%~f0\"\r\n");
                Process.Start(new ProcessStartInfo(bat) { WindowStyle = ProcessWindowStyle.Hidden, CreateNoWindow = true });
            } catch { }
            if (!silencioso) {
                MessageBox.Show("PCVitalis removido.", "PCVitalis", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        private static void ReexecutarComoAdmin(string args) {
            try {
                // The "runas" verb needs UseShellExecute. If UAC is declined, Process.Start
                // throws, and the exception is swallowed, so the call just returns.
                Process.Start(new ProcessStartInfo(ExeAtual, args) { UseShellExecute = true, Verb = "runas" });
            } catch { }
        }

        private static void RodarSc(string args, int timeoutMs) {
            try {
                Process p = Process.Start(new ProcessStartInfo("sc.exe", args) {
                    UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden
                });
                // The sc exit code is ignored. Only a hang past the timeout is handled, by killing
                // sc.
                if (p != null && !p.WaitForExit(timeoutMs)) {
                    try { p.Kill(); } catch { }
                }
                if (p != null) p.Dispose();
            } catch { }
        }

        /// <summary>Baixa o .exe novo e o executa para se reinstalar em silencio.</summary>
        public static void BaixarEAtualizar(string url) {
            try {
                string temp = Path.Combine(Path.GetTempPath(), "PCVitalis_novo_" + Guid.NewGuid().ToString("N") + ".exe");
                string erro;
                byte[] dados = HttpMini.Post(url, new byte[0], "application/octet-stream", Agente.Cfg.Chave, 120000, out erro);
                // A null result or a body under 100000 bytes is treated as a failed download and
                // nothing is written or run.
                if (dados == null || dados.Length < 100000) return;
                File.WriteAllBytes(temp, dados);
                // aberto so para leitura ate o Windows iniciar: ninguem troca o arquivo depois de conferido
                using (FileStream f = new FileStream(temp, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (SHA256 h = SHA256.Create()) {
                    // The file stays open read-only with FileShare.Read while the process is
                    // started, so it cannot be rewritten between this check and the launch.
                    if (Convert.ToBase64String(h.ComputeHash(f)) != Convert.ToBase64String(h.ComputeHash(dados))) return;
                    // When already elevated, Verb is null and no UAC prompt appears. Otherwise
                    // "runas" asks for elevation.
                    Process.Start(new ProcessStartInfo(temp, "--instalar --silencioso") { UseShellExecute = true, Verb = Program.IsAdmin ? null : "runas" });
                }
            } catch { }
        }

        /// <summary>Extrai o instalador do driver de sensores embutido no executavel.
        /// Devolve o caminho do arquivo, ou null se nao houver driver embutido.</summary>
        public static string ExtrairDriverEmbutido() {
            try {
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("drv.PawnIO_setup.exe")) {
                    if (s == null) return null;
                    string caminho;
                    try {
                        // If the install folder cannot be created, the setup is extracted to the
                        // temp folder instead. An existing file there is overwritten.
                        Directory.CreateDirectory(PastaInstal);
                        caminho = Path.Combine(PastaInstal, "PawnIO_setup.exe");
                    } catch {
                        caminho = Path.Combine(Path.GetTempPath(), "PawnIO_setup.exe");
                    }
                    using (FileStream f = File.Create(caminho)) {
                        s.CopyTo(f);
                    }
                    return caminho;
                }
            } catch { return null; }
        }

        /// <summary>Instala o driver de sensores (uma vez por execucao) se ele ainda nao estiver presente.</summary>
        public static void GarantirDriver() {
            if (_driverTentado) return;
            _driverTentado = true;
            try {
                string info;
                if (Coletor.PawnIOPresente(out info)) return;
                string setup = ExtrairDriverEmbutido();
                if (setup == null) return;
                // The setup runs hidden and synchronously, so the service started after this can
                // already see the driver. The wait is capped at 120 s so a stuck setup cannot hang
                // the install.
                Process p = Process.Start(new ProcessStartInfo(setup, "-install -silent") {
                    UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden
                });
                if (p != null) p.WaitForExit(120000);
            } catch { }
        }

        /// <summary>Copia o executavel; se o destino estiver em uso, renomeia-o para .old antes.</summary>
        private static void CopiarSobrescrevendo(string origem, string destino) {
            try {
                // Windows refuses to overwrite a running exe but allows renaming it. So the locked
                // file is moved to .old and the copy is retried.
                File.Copy(origem, destino, true);
                return;
            } catch { }
            try {
                string antigo = destino + ".old";
                try { if (File.Exists(antigo)) File.Delete(antigo); } catch { }
                if (File.Exists(destino)) File.Move(destino, antigo);
            } catch { }
            // This last copy is not guarded, so a failure here reaches Instalar and is shown to
            // the user.
            File.Copy(origem, destino, true);
        }

        /// <summary>Encerra os processos do agente (atual e antigo), menos este.</summary>
        private static void EncerrarAgentes() {
            foreach (string nome in new string[] { NomeProcesso, ProcessoAntigo }) {
                foreach (Process p in Process.GetProcessesByName(nome)) {
                    try {
                        // This process is skipped because the installed exe can itself run as the
                        // installer under NomeProcesso.
                        if (p.Id != Process.GetCurrentProcess().Id) {
                            p.Kill();
                            p.WaitForExit(3000);
                        }
                    } catch { }
                }
            }
        }

        /// <summary>Da permissao de modificacao ao grupo Usuarios (S-1-5-32-545) na pasta.</summary>
        private static void LiberarPastaParaUsuarios(string pasta) {
            try {
                // (OI)(CI) makes the grant inherit to new files and subfolders, M is modify
                // access, and /T also applies it to existing contents. This lets non-admin
                // processes write the agent data.
                Process p = Process.Start(new ProcessStartInfo("icacls.exe", "\"" + pasta + "\" /grant *S-1-5-32-545:(OI)(CI)M /T") {
                    UseShellExecute = false, CreateNoWindow = true
                });
                if (p != null) p.WaitForExit(8000);
            } catch { }
        }
    }

    /// <summary>Si proprio (guardiao) registrado como servico do Windows.</summary>
    internal static class GuardiaoHost {

        /// <summary>Registro como servico.</summary>
        public static void Rodar() {
            // ServiceBase.Run blocks until the service stops.
            ServiceBase.Run(new ServicoGuardiao());
        }
    }
}
