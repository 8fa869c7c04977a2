/*
 * Turns Service Control Manager error events into per-service diagnoses and applies reversible
 * registry changes to those services. The caller passes each event to Registrar, which fills a
 * shared name-to-Falha dictionary and a time-ordered list of failures. Diagnosticar then counts
 * each boot's first failure, checks each service's registry key and files, and returns Diag rows
 * with a cause, a remedy and an action key. Desativar and Atrasar re-check the service, write
 * Start, confirm by rereading, and append the prior state to a tab-separated log. Restaurar writes
 * that state back, and every action reports through Fim.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using Microsoft.Win32;

namespace MonitorPC
{
    // Serviços que falham ao iniciar (Event Log eventos 7000/7001/7003/7009/7011/
    // 7022/7023/7024/7026/7031/7034/7038). Três botões para o funcionário leigo:
    //  - desativar: só o serviço ÓRFÃO (o arquivo do executável não existe mais); reversível
    //  - atrasar: Auto -> Auto (início atrasado), sem calcular demora
    //  - restaurar: desfaz o que o PCVitalis mexeu, lendo o arquivo de alterações
    // O restante é diagnóstico.
    internal static class ServicosFalhos
    {
        /// <summary>
        /// Used to resolve \SystemRoot\ and System32/SysWOW64 relative paths, to redirect for
        /// 32-bit processes, and to guess whether a file belongs to Windows by its location.
        /// </summary>
        static readonly string WinDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);

        /// <summary>
        /// Accumulator for one name exactly as it appears in the events, created by Anotar or by
        /// Registrar when a dependency names a service that has no event of its own.
        /// </summary>
        public class Falha
        {
            public string Nome;                 // como aparece no evento
            /// <summary>
            /// Distinct event ids seen for this name; So and Ids read this set to choose the
            /// classification and the wording.
            /// </summary>
            public HashSet<long> Ids = new HashSet<long>();
            public int Qtd;                     // quantas falhas registradas
            public string DependeDe;            // para os eventos 7001/7003 ("depende do X")
            public string UltimoErro;           // texto do último erro do Windows
            /// <summary>
            /// Every event timestamp, repeats included; Diagnosticar copies it and ContarOcasioes
            /// groups it into boots.
            /// </summary>
            public List<DateTime> Horas = new List<DateTime>();
            /// <summary>
            /// Starts at DateTime.MinValue, so the first event recorded always becomes the latest.
            /// </summary>
            public DateTime Ultimo;
            /// <summary>
            /// Filled only by Diagnosticar from the sorted ordem list, not by Registrar.
            /// </summary>
            public int Primeiro;                // quantas vezes foi a primeira falha de um boot
            /// <summary>
            /// Names of services whose 7001/7003 event pointed at this one; the set keeps a service
            /// named again in later boots from being listed twice.
            /// </summary>
            public HashSet<string> Derrubou = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// One result row, built in Diagnosticar from a Falha and a Cadastro and completed by
        /// Classificar.
        /// </summary>
        public class Diag
        {
            public string Interno;              // nome interno do serviço
            public string Nome;                 // nome amigável
            /// <summary>
            /// Category key set by Classificar, such as "orfao", "lento", "terceiro" or "windows".
            /// </summary>
            public string Tipo;
            /// <summary>
            /// Either "atencao" or "info"; Diagnosticar puts every "atencao" row before the "info"
            /// rows.
            /// </summary>
            public string Nivel;
            public string Causa;
            public string Solucao;
            public string Acao;                 // desativar | atrasar | restaurar | reparo_windows | impressoras | null
            public string Arquivo;              // executável / driver
            public string Empresa;
            /// <summary>
            /// Copied from Falha.Qtd; it is zero for a service that only appears as the target of
            /// other services' dependency failures.
            /// </summary>
            public int Qtd;
            public int Ocasioes;                // quantos boots diferentes foram atingidos
            public int Primeiro;
            public DateTime Ultimo;
            public List<string> Derrubou = new List<string>();
            public List<long> Ids = new List<long>();

            /// <summary>
            /// Each Derrubou entry goes through J.Str one at a time, while the event ids are
            /// written as bare numbers inside brackets built here; Ultimo uses the round-trip "o"
            /// format.
            /// </summary>
            public string Json()
            {
                List<string> der = new List<string>();
                foreach (string d in Derrubou) der.Add(J.Str(d));
                List<string> ids = new List<string>();
                foreach (long i in Ids) ids.Add(i.ToString());
                return J.Obj(
                    J.PS("interno", Interno), J.PS("nome", Nome),
                    J.PS("tipo", Tipo), J.PS("nivel", Nivel),
                    J.PS("causa", Causa), J.PS("solucao", Solucao), J.PS("acao", Acao),
                    J.PS("arquivo", Arquivo), J.PS("empresa", Empresa),
                    J.PN("quantidade", Qtd), J.PN("ocasioes", Ocasioes), J.PN("primeiro", Primeiro),
                    J.PS("ultimo", Ultimo.ToString("o")),
                    J.P("derrubou", J.Arr(der)),
                    J.P("eventos", "[" + string.Join(",", ids.ToArray()) + "]"));
            }
        }

        // 7000 "não iniciou" / 7023 e 7024 "terminou com erro" / 7038 "logon recusado":
        // o nome do serviço é a 1ª string. 7001/7003: 1ª string é QUEM não subiu e a 2ª quem
        // derrubou. 7009/7011: o nome é a 2ª (1ª é o tempo). 7026: lista de drivers na 1ª.
        static int IndiceNome(long id)
        {
            // Example: 7011 gives index 1 (the second string), and 7000 or 7001 give index 0.
            return (id == 7009 || id == 7011) ? 1 : 0;
        }

        /// <summary>
        /// Called once per event with the same d and ordem each time, so the counts add up across
        /// the whole log; events without replacement strings are ignored.
        /// </summary>
        public static void Registrar(Dictionary<string, Falha> d, List<KeyValuePair<DateTime, string>> ordem,
            EventLogEntry e, long id)
        {
            string[] s = null;
            // Reading the strings can throw; that case is handled the same as an event with no
            // strings.
            try { s = e.ReplacementStrings; } catch { }
            if (s == null || s.Length == 0) return;

            // One 7026 event can name several drivers, and each name counts as its own failure
            // with no error text and no dependency.
            if (id == 7026)
            {
                // nomes dos drivers de boot que NÃO foram carregados, separados por \r\n ou vírgula
                string[] nomes = (s[0] ?? string.Empty).Split(new char[] { '\r', '\n', ',' }, StringSplitOptions.RemoveEmptyEntries);
                // Example: "a\r\nb, c" yields "a", "b" and "c"; the empty piece between \r and \n
                // is dropped and " c" is trimmed.
                foreach (string nm in nomes) Anotar(d, ordem, nm.Trim(), e, id, null);
                return;
            }

            int i = IndiceNome(id);
            // Guards events that have too few strings, such as a 7009 with only the time and no
            // name.
            if (s.Length <= i) return;
            string nome = (s[i] ?? string.Empty).Trim();
            if (nome.Length == 0) return;
            string erro = null;
            // Only these ids carry error text in their second string; for 7001/7003 the second
            // string is the dependency instead.
            if (id == 7000 || id == 7023 || id == 7024 || id == 7038)
            {
                // o texto do erro vem na 2ª string
                if (s.Length > 1) erro = (s[1] ?? string.Empty).Trim();
            }
            // Counts this event against the service that failed; for 7001/7003 this is the
            // dependent, not the root.
            Falha f = Anotar(d, ordem, nome, e, id, erro);

            if ((id == 7001 || id == 7003) && s.Length > 1 && f != null)
            {
                string dep = (s[1] ?? string.Empty).Trim();
                if (dep.Length > 0)
                {
                    // Only the last dependency seen is kept, and Classificar uses it when the
                    // service failed only through dependencies.
                    f.DependeDe = dep;
                    Falha raiz;
                    // A root that never failed on its own is created here with Qtd 0, which the
                    // "raiz" branches of Classificar test; its Ultimo is set only when it is
                    // created.
                    if (!d.TryGetValue(dep, out raiz))
                    {
                        raiz = new Falha();
                        raiz.Nome = dep;
                        d[dep] = raiz;
                        raiz.Ultimo = e.TimeGenerated;
                    }
                    // Records the dependent under the root; Classificar lists these as the
                    // services it brought down.
                    raiz.Derrubou.Add(nome);
                }
            }
        }

        /// <summary>
        /// Creates or fetches the Falha for nome, adds the event's count, id and time, and keeps
        /// the error text of the newest event.
        /// </summary>
        static Falha Anotar(Dictionary<string, Falha> d, List<KeyValuePair<DateTime, string>> ordem,
            string nome, EventLogEntry e, long id, string erro)
        {
            if (string.IsNullOrEmpty(nome)) return null;
            Falha f;
            if (!d.TryGetValue(nome, out f)) { f = new Falha(); f.Nome = nome; d[nome] = f; }
            f.Qtd++;
            f.Ids.Add(id);
            f.Horas.Add(e.TimeGenerated);
            // Example: the 09:00 event with "B" is read, then the 10:00 event with no text: Ultimo
            // becomes 10:00 and UltimoErro stays "B". If the older event comes second, its text
            // fills UltimoErro only when it is still null.
            if (e.TimeGenerated >= f.Ultimo)
            {
                f.Ultimo = e.TimeGenerated;
                if (erro != null) f.UltimoErro = erro;
            }
            else if (f.UltimoErro == null) f.UltimoErro = erro;
            // 7001/7003 é o efeito (dependência), não a causa
            if (id != 7001 && id != 7003) ordem.Add(new KeyValuePair<DateTime, string>(e.TimeGenerated, nome));
            return f;
        }

        // nomes que o gerenciador reconhece: nome interno e nome amigável -> nome interno
        static Dictionary<string, string> MapaNomes()
        {
            // Case-insensitive, so event names match regardless of casing.
            Dictionary<string, string> m = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // Regular services first, then devices (drivers) below; if either listing throws,
                // the map keeps whatever was already added.
                foreach (ServiceController sc in ServiceController.GetServices())
                    using (sc)
                    {
                        // An internal name always maps to itself, overwriting any earlier
                        // display-name entry. A display name is only added when that key is not
                        // already present.
                        m[sc.ServiceName] = sc.ServiceName;
                        if (!m.ContainsKey(sc.DisplayName)) m[sc.DisplayName] = sc.ServiceName;
                    }
            }
            catch { }
            try
            {
                foreach (ServiceController sc in ServiceController.GetDevices())
                    using (sc)
                    {
                        m[sc.ServiceName] = sc.ServiceName;
                        if (!m.ContainsKey(sc.DisplayName)) m[sc.DisplayName] = sc.ServiceName;
                    }
            }
            catch { }
            return m;
        }

        // caminho do executável a partir do ImagePath
        public static string Arquivo(string imagePath)
        {
            if (string.IsNullOrEmpty(imagePath)) return null;
            // Environment variables are expanded first, so %SystemRoot%-style paths are already
            // absolute before the prefix checks.
            string caminho = Environment.ExpandEnvironmentVariables(imagePath).Trim();
            if (caminho.StartsWith("\""))
            {
                int fim = caminho.IndexOf('"', 1);
                // A quoted path returns the text between the quotes; with no closing quote, or an
                // empty pair, the quotes are trimmed instead.
                return fim > 1 ? caminho.Substring(1, fim - 1) : caminho.Trim('"');
            }
            // The NT object-manager prefix \??\ is removed so the remaining drive path can be
            // checked on disk.
            if (caminho.StartsWith("\\??\\")) caminho = caminho.Substring(4);

            // diretivas do ImagePath: SystemRoot e caminhos relativos ficam relativos ao diretório do Windows
            if (caminho.StartsWith("\\SystemRoot\\", StringComparison.OrdinalIgnoreCase))
                caminho = Path.Combine(WinDir, caminho.Substring("\\SystemRoot\\".Length));
            else if (caminho.StartsWith("System32\\", StringComparison.OrdinalIgnoreCase) ||
                     caminho.StartsWith("SysWOW64\\", StringComparison.OrdinalIgnoreCase))
                caminho = Path.Combine(WinDir, caminho);

            // sem aspas, pode haver argumentos depois do executável
            string min = caminho.ToLowerInvariant();
            // Extensions are tried in this order on a lowercased copy, and the cut is taken from
            // the original text. Example: "C:\Svc\run.exe -service" gives "C:\Svc\run.exe".
            string[] exts = new string[] { ".exe", ".sys", ".dll" };
            foreach (string ext in exts)
            {
                int p = min.IndexOf(ext);
                // p > 0 means a match at position 0 is ignored and the next extension is tried.
                if (p > 0) return caminho.Substring(0, p + ext.Length);
            }
            // With no known extension, the text is cut at the first space, or returned whole when
            // it has none.
            int sp = caminho.IndexOf(' ');
            return sp > 0 ? caminho.Substring(0, sp) : caminho;
        }

        static bool Existe(string caminho)
        {
            // processo de 32 bits num Windows de 64 bits: \System32\ seria redirecionado, então procura em \Sysnative\
            string alvo = caminho;
            // A 32-bit process on 64-bit Windows has System32 redirected by WOW64, so Sysnative is
            // used to see the real folder.
            if (Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess)
            {
                string sys32 = Path.Combine(WinDir, "System32") + "\\";
                if (alvo.StartsWith(sys32, StringComparison.OrdinalIgnoreCase))
                    alvo = Path.Combine(WinDir, "Sysnative") + "\\" + alvo.Substring(sys32.Length);
            }
            // sem caminho absoluto, não dá para afirmar que o arquivo falta -> não é órfão
            return File.Exists(alvo) || !Path.IsPathRooted(alvo);
        }

        /// <summary>
        /// A snapshot of one service's registry key plus facts about its files, built by Ler and
        /// read by Classificar, Desativar, Atrasar and Mexer.
        /// </summary>
        class Cadastro
        {
            public string Interno;
            public string Exibicao;
            public string ImagePath;
            public string Exe;            // executável/driver principal
            public string Dll;            // ServiceDll (svchost)
            /// <summary>
            /// -1 means the Start value was absent. Mexer logs that value and Restaurar skips
            /// restoring it.
            /// </summary>
            public int Start = -1;
            public string Conta;
            public string Empresa;
            public string Produto;
            public bool Atrasado;
            public bool Driver;
            public bool DoWindows;
            public bool ArquivoFalta;
        }

        /// <summary>
        /// Returns null when the key is absent or reading it throws, and every caller treats null
        /// as "not registered".
        /// </summary>
        static Cadastro Ler(string interno)
        {
            Cadastro c = new Cadastro();
            c.Interno = interno;
            try
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\Services\" + interno))
                {
                    if (k == null) return null;
                    c.ImagePath = Convert.ToString(k.GetValue("ImagePath"));
                    object st = k.GetValue("Start");
                    if (st != null) c.Start = Convert.ToInt32(st);
                    object da = k.GetValue("DelayedAutostart");
                    // Only a value of exactly 1 counts as delayed start; a missing value counts as
                    // not delayed.
                    c.Atrasado = (da != null && Convert.ToInt32(da) == 1);
                    object tp = k.GetValue("Type");
                    // A Type with either of the two low bits set marks a kernel or file-system
                    // driver; Atrasar refuses these and Classificar words them as drivers.
                    c.Driver = (tp != null && (Convert.ToInt32(tp) & 3) != 0);
                    c.Conta = Convert.ToString(k.GetValue("ObjectName"));
                    c.Exibicao = Convert.ToString(k.GetValue("DisplayName"));
                    // ServiceDll under Parameters is the service's own DLL when it runs inside a
                    // shared host such as svchost.
                    using (RegistryKey p = k.OpenSubKey("Parameters"))
                        if (p != null) c.Dll = Convert.ToString(p.GetValue("ServiceDll"));
                }
            }
            catch { return null; }

            c.Exe = Arquivo(c.ImagePath);
            // A driver with no ImagePath is assumed to be System32\drivers\<internal>.sys.
            if (string.IsNullOrEmpty(c.Exe) && c.Driver)
                c.Exe = Path.Combine(WinDir, "System32\\drivers\\" + interno + ".sys");
            string dll = string.IsNullOrEmpty(c.Dll) ? null : Arquivo(c.Dll);
            try
            {
                // Missing if either the main file or the ServiceDll is absent; if the check
                // throws, the file is treated as present.
                c.ArquivoFalta = ((!string.IsNullOrEmpty(c.Exe) && !Existe(c.Exe)) ||
                                  (dll != null && !Existe(dll)));
            }
            catch { c.ArquivoFalta = false; }

            // quem é o dono: pelos dados de versão do arquivo (FileVersionInfo)
            string alvo = dll ?? c.Exe;
            // For hosted services the DLL is used, because the host executable is shared; first
            // guess: anything under the Windows folder belongs to Windows.
            c.DoWindows = (alvo != null && alvo.StartsWith(WinDir, StringComparison.OrdinalIgnoreCase));
            // Version data is only read from a file that exists.
            if (!c.ArquivoFalta && alvo != null)
            {
                try
                {
                    FileVersionInfo v = FileVersionInfo.GetVersionInfo(alvo);
                    c.Empresa = (v.CompanyName ?? string.Empty).Trim();
                    c.Produto = (v.ProductName ?? string.Empty).Trim();
                    // A non-empty company name without "Microsoft" can only turn the Windows guess
                    // off, never on; a file with no company name keeps the location guess.
                    if (c.Empresa.Length > 0 && c.Empresa.IndexOf("Microsoft", StringComparison.OrdinalIgnoreCase) < 0)
                        c.DoWindows = false;
                }
                catch { }
            }
            return c;
        }

        /// <summary>
        /// The change log. Each line, written by Mexer, holds four tab-separated fields: internal
        /// name, action, previous Start, and previous delayed flag ("1"/"0").
        /// </summary>
        public static string ArqMexidos
        {
            get { return Program.CaminhoDados("servicos_corrigidos.txt"); }
        }

        // serviço -> ação que o PCVitalis aplicou nele, lido uma vez por diagnóstico
        // 1ª linha de cada serviço = a alteração mais antiga
        private static Dictionary<string, string> Mexidos()
        {
            // Case-insensitive to match the internal names returned by MapaNomes and Ler.
            Dictionary<string, string> m = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (File.Exists(ArqMexidos))
                    foreach (string l in File.ReadAllLines(ArqMexidos))
                    {
                        string[] c = l.Split('\t');
                        // The first line for a service wins and later ones are ignored. Lines with
                        // fewer than four fields are skipped, and any read error leaves the map
                        // empty.
                        if (c.Length >= 4 && !m.ContainsKey(c[0])) m[c[0]] = c[1];
                    }
            }
            catch { }
            return m;
        }

        // quantos boots diferentes foram atingidos (eventos a mais de 10 min dos anteriores)
        static int ContarOcasioes(List<DateTime> hs)
        {
            hs.Sort();
            int o = 0;
            DateTime ant = DateTime.MinValue;
            foreach (DateTime t in hs)
            {
                // The gap is measured from the previous event, not from the first event of the
                // group, so a chain of events each under 10 minutes apart counts once.
                if (o == 0 || (t - ant).TotalMinutes > 10) o++;
                ant = t;
            }
            return o;
        }

        public static List<Diag> Diagnosticar(Dictionary<string, Falha> d, List<KeyValuePair<DateTime, string>> ordem)
        {
            // The time order is needed for the gap logic below, which is the same as in
            // ContarOcasioes: after each gap of more than 10 minutes, the next failure in ordem
            // counts as that boot's first.
            ordem.Sort(delegate(KeyValuePair<DateTime, string> a, KeyValuePair<DateTime, string> b) { return a.Key.CompareTo(b.Key); });
            DateTime baseT = DateTime.MinValue;
            bool tem = false;
            foreach (KeyValuePair<DateTime, string> o in ordem)
            {
                if (!tem || (o.Key - baseT).TotalMinutes > 10)
                {
                    Falha fp;
                    // Names in ordem were inserted into d by Anotar, so the lookup only fetches
                    // the entry to increment.
                    if (d.TryGetValue(o.Value, out fp)) fp.Primeiro++;
                }
                tem = true;
                baseT = o.Key;
            }

            // Both lookups are built once per diagnosis and shared by every row.
            Dictionary<string, string> nomes = MapaNomes();
            Dictionary<string, string> mexidos = Mexidos();
            List<Diag> ds = new List<Diag>();
            foreach (Falha f in d.Values)
            {
                Diag g = new Diag();
                g.Nome = f.Nome;
                g.Qtd = f.Qtd;
                g.Ultimo = f.Ultimo;
                g.Primeiro = f.Primeiro;
                // Horas is copied so the sort inside ContarOcasioes leaves the Falha untouched.
                g.Ocasioes = ContarOcasioes(new List<DateTime>(f.Horas));
                g.Derrubou.AddRange(f.Derrubou);
                g.Ids.AddRange(f.Ids.OrderBy(x => x));

                string interno;
                // The event name may be a display name or an internal name. On a map hit the
                // internal name is read; with no hit, the event name itself is tried as a registry
                // key.
                nomes.TryGetValue(f.Nome, out interno);
                Cadastro c = interno != null ? Ler(interno) : null;
                if (c == null && interno == null) c = Ler(f.Nome);
                // If the map found a name but the registry read failed, the row still carries the
                // internal name from the map.
                g.Interno = c != null ? c.Interno : interno;
                // Display names starting with "@" are indirect resource references, not readable
                // text, so the event's own name is kept.
                if (c != null && !string.IsNullOrEmpty(c.Exibicao) && !c.Exibicao.StartsWith("@")) g.Nome = c.Exibicao;
                g.Arquivo = c != null ? c.Exe : null;
                g.Empresa = c != null ? (c.Empresa ?? string.Empty) : string.Empty;

                Classificar(g, f, c, mexidos);
                ds.Add(g);
            }
            // Rows that need attention come first, then larger numbers of services brought down,
            // more boots affected, and more events.
            return ds.OrderBy(x => x.Nivel == "atencao" ? 0 : 1)
                .ThenByDescending(x => x.Derrubou.Count)
                .ThenByDescending(x => x.Ocasioes)
                .ThenByDescending(x => x.Qtd)
                .ToList();
        }

        /// <summary>
        /// True only if every recorded id is among those given and at least one id exists. Example:
        /// {7009, 7022} against (7009, 7011, 7022) is true, while {7009, 7000} is false.
        /// </summary>
        static bool So(Falha f, params long[] ids)
        {
            foreach (long i in f.Ids) if (Array.IndexOf(ids, i) < 0) return false;
            return f.Ids.Count > 0;
        }

        /// <summary>
        /// Builds a phrase naming the owner. Example: Produto "Foo Agent" and Empresa "Bar Inc"
        /// give "Foo Agent (Bar Inc)". If the product already contains the company name, only the
        /// product is shown.
        /// </summary>
        static string Programa(Cadastro c)
        {
            string prod = c == null ? string.Empty : (!string.IsNullOrEmpty(c.Produto) ? c.Produto : string.Empty);
            string emp = c == null ? string.Empty : (c.Empresa ?? string.Empty);
            if (prod.Length > 0 && emp.Length > 0 && prod.IndexOf(emp, StringComparison.OrdinalIgnoreCase) < 0)
                return prod + " (" + emp + ")";
            return prod.Length > 0 ? prod : (emp.Length > 0 ? "o programa da " + emp : "o programa dono deste serviço");
        }

        /// <summary>
        /// Checks run in a fixed order and the first match fills the row and returns. For example,
        /// an orphaned service that also logged 7038 is reported as "orfao".
        /// </summary>
        static void Classificar(Diag g, Falha f, Cadastro c, Dictionary<string, string> mexidos)
        {
            // The count covers every service brought down, but at most five names are listed.
            string causou = g.Derrubou.Count > 0
                ? " Ele também derrubou " + g.Derrubou.Count + " outro(s) que dependem dele: " + string.Join(", ", g.Derrubou.Take(5).ToArray()) + "."
                : string.Empty;
            string nome = g.Interno ?? string.Empty;
            string N = nome.ToLowerInvariant();

            // 1) o que o próprio PCVitalis mexeu
            string acao;
            // Requires a registry entry, so a logged service that no longer exists falls through
            // to "removido"; only this branch offers "restaurar".
            if (c != null && mexidos.TryGetValue(nome, out acao))
            {
                g.Tipo = "corrigido"; g.Nivel = "info"; g.Acao = "restaurar";
                g.Causa = acao == "desativar"
                    ? "Desativado pelo PCVitalis (era resto de programa desinstalado). Os eventos antigos continuam no registro, mas não se repetem."
                    : "Colocado em início atrasado pelo PCVitalis. Os eventos antigos continuam no registro.";
                g.Solucao = "Nada a fazer. Se quiser, limpe os registros do Windows para eles pararem de aparecer.";
                return;
            }

            // 2) serviço que nem existe mais (evento antigo)
            if (c == null)
            {
                // Qtd 0 means the name appeared only as the target of other services' 7001/7003
                // events.
                if (f.Qtd == 0 && g.Derrubou.Count > 0)
                {
                    g.Tipo = "raiz"; g.Nivel = "atencao";
                    g.Causa = "Serviço \"" + g.Nome + "\" não está cadastrado neste Windows, mas outros dependem dele e por isso não sobem." + causou;
                    g.Solucao = "Reinstale o programa que criou esses serviços, ou desinstale-o por completo (Painel de Controle > Programas).";
                }
                else
                {
                    g.Tipo = "removido"; g.Nivel = "info";
                    g.Causa = "Este serviço não existe mais nesta máquina - o programa já foi desinstalado. Os erros são antigos e não voltam.";
                    g.Solucao = "Nada a fazer. Para os erros saírem da lista, use \"Limpar registros do Windows\".";
                }
                return;
            }

            // 3) órfão de verdade: cadastro aponta para arquivo que não existe
            if (c.ArquivoFalta)
            {
                g.Tipo = "orfao"; g.Nivel = "atencao"; g.Acao = "desativar";
                g.Causa = (c.Driver ? "Driver" : "Serviço") + " cadastrado apontando para um arquivo que NÃO EXISTE mais (" + c.Exe + "). É resto de um programa desinstalado: o Windows tenta iniciar a cada boot e falha." + causou;
                g.Solucao = "Desativar " + (c.Driver ? "o driver" : "o serviço") + " órfão. É reversível - o PCVitalis guarda como estava.";
                return;
            }

            // 4) desativado — ou a própria causa de outros que falham
            if (c.Start == 4 && g.Derrubou.Count > 0)
            {
                g.Tipo = "raiz_desativada"; g.Nivel = "atencao";
                g.Causa = "Está DESATIVADO, e outros serviços que dependem dele não sobem por isso." + causou;
                g.Solucao = "Se alguém desativou de propósito, desative também os que dependem dele; se não, volte-o para Manual/Automático em services.msc.";
                return;
            }
            if (c.Start == 4)
            {
                g.Tipo = "desativado"; g.Nivel = "info";
                g.Causa = "Já está desativado neste Windows. Os erros são de antes de ser desativado.";
                g.Solucao = "Nada a fazer.";
                return;
            }

            // 5) causas que pedem outra solução (antes de cair nos padrões genéricos)
            if (f.Ids.Contains(7038))
            {
                g.Tipo = "senha"; g.Nivel = "atencao";
                g.Causa = "O serviço roda com a conta \"" + (c.Conta ?? "?") + "\" e o Windows recusou o logon - a senha dessa conta foi trocada e o serviço ficou com a antiga." + causou;
                g.Solucao = "Abra services.msc > " + g.Nome + " > Propriedades > Fazer logon e digite a senha atual da conta (ou volte para \"Conta do sistema local\", se o programa permitir).";
                return;
            }
            // Only dependency events, and with a known parent, so the row points to the parent's
            // own entry.
            if (So(f, 7001, 7003) && f.DependeDe != null)
            {
                g.Tipo = "dependente"; g.Nivel = "info";
                g.Causa = "Não subiu só porque depende de \"" + f.DependeDe + "\", que falhou antes.";
                g.Solucao = "Resolva \"" + f.DependeDe + "\" (na lista): este volta junto.";
                return;
            }
            if (f.Qtd == 0 && g.Derrubou.Count > 0)
            {
                g.Tipo = "raiz"; g.Nivel = "atencao";
                // The Windows repair action is offered only when the file is judged to belong to
                // Windows; otherwise the owner program is named.
                g.Acao = c.DoWindows ? "reparo_windows" : null;
                g.Causa = "Não aparece falhando sozinho, mas os serviços que dependem dele não sobem porque ele não estava rodando." + causou;
                g.Solucao = c.DoWindows
                    ? "Confira em services.msc se ele está em Manual/Automático; se estiver e mesmo assim não subir, repare o Windows (DISM + sfc)."
                    : "Reinstale " + Programa(c) + ", que é o dono deste serviço.";
                return;
            }
            // Windows Update / instalador: é o mecanismo de reparo
            string[] wu = new string[] { "wuauserv", "bits", "usosvc", "dosvc", "cryptsvc", "trustedinstaller", "waasmedicsvc", "msiserver" };
            // Compared with the lowercased internal name, so casing in the registry doesn't
            // matter.
            if (Array.IndexOf(wu, N) >= 0)
            {
                g.Tipo = "windows_update"; g.Nivel = "atencao"; g.Acao = "reparo_windows";
                g.Causa = "Serviço do Windows Update / instalador falhando (" + Ids(f) + ")." + causou;
                g.Solucao = "Reparar a imagem do Windows (DISM /RestoreHealth) e em seguida o sfc - nessa ordem. Depois rode o Windows Update.";
                return;
            }
            if (N == "spooler")
            {
                // o Spooler "que cai" quase sempre é driver de impressora que ele carrega
                g.Tipo = "spooler"; g.Nivel = "atencao"; g.Acao = "impressoras";
                g.Causa = "O Spooler de impressão cai: quase sempre é driver de impressora antigo ou defeituoso carregado por ele." + causou;
                g.Solucao = "Remova as impressoras e drivers que não existem mais (Ferramentas > Impressoras) e reinstale a impressora em uso com o driver atual do fabricante.";
                return;
            }
            if (N == "wsearch")
            {
                g.Tipo = "indice"; g.Nivel = "atencao";
                g.Causa = "A Pesquisa do Windows trava: o índice de pesquisa está corrompido." + causou;
                g.Solucao = "Painel de Controle > Opções de Indexação > Avançado > Recriar. Leva alguns minutos com o PC ligado.";
                return;
            }
            // Only timeout ids count. "atrasar" is never offered to drivers, and Atrasar still
            // refuses services that are not on automatic start or are already delayed.
            if (So(f, 7009, 7011, 7022))
            {
                g.Tipo = "lento"; g.Nivel = "atencao";
                g.Acao = c.Driver ? null : "atrasar";
                g.Causa = "O serviço não responde a tempo durante a inicialização (" + Ids(f) + "): o Windows desiste de esperar. Acontece com disco lento/cheio ou com muita coisa abrindo junto no boot." + causou;
                g.Solucao = (c.Driver ? string.Empty : "Colocar em \"Automático (início atrasado)\" - ele sobe 2 minutos depois do boot, sem disputa. ")
                    + "Confira também a saúde do disco (aba Discos) e os programas que abrem com o Windows.";
                return;
            }

            // 6) quem não é do Windows: não tem o que reparar, é o programa dono
            if (!c.DoWindows)
            {
                g.Tipo = "terceiro"; g.Nivel = "atencao";
                string prog = Programa(c);
                // Only crash ids (7031/7034) are worded as the service closing by itself;
                // otherwise the wording depends on whether it is a driver.
                g.Causa = (So(f, 7031, 7034) ? "O serviço de " + prog + " trava e fecha sozinho" : (c.Driver ? "O driver de " + prog + " não carrega" : "O serviço de " + prog + " não inicia"))
                    + (string.IsNullOrEmpty(f.UltimoErro) ? string.Empty : " (Windows: \"" + f.UltimoErro + "\")") + "." + causou;
                g.Solucao = "Atualize ou reinstale " + prog + " pelo site do fabricante. Se ninguém usa o programa, desinstale-o - o serviço sai junto. Não é defeito do Windows: sfc/DISM não resolvem este caso.";
                return;
            }

            // Fallback for Windows-owned services that matched none of the cases above.
            g.Tipo = "windows"; g.Nivel = "atencao"; g.Acao = "reparo_windows";
            g.Causa = "Serviço do próprio Windows falhando (" + Ids(f) + ")"
                + (string.IsNullOrEmpty(f.UltimoErro) ? string.Empty : ": \"" + f.UltimoErro + "\"") + "." + causou;
            g.Solucao = "Reparar o Windows: DISM /RestoreHealth e depois sfc /scannow (nessa ordem - o sfc sozinho repara a partir de uma imagem que pode estar estragada).";
        }

        /// <summary>
        /// Turns the ids into short phrases sorted by id; ids that share a phrase appear once.
        /// Example: {7009, 7011} gives a single "demora demais para responder". Ids not listed
        /// produce nothing.
        /// </summary>
        static string Ids(Falha f)
        {
            List<string> l = new List<string>();
            foreach (long id in f.Ids.OrderBy(x => x))
            {
                switch (id)
                {
                    case 7000: l.Add("não inicia"); break;
                    case 7001: case 7003: l.Add("dependência não subiu"); break;
                    case 7009: case 7011: l.Add("demora demais para responder"); break;
                    case 7022: l.Add("travou ao iniciar"); break;
                    case 7023: case 7024: l.Add("parou com erro"); break;
                    case 7026: l.Add("driver não carrega"); break;
                    case 7031: case 7034: l.Add("fechou inesperadamente"); break;
                    case 7038: l.Add("logon recusado"); break;
                }
            }
            return string.Join(", ", l.Distinct().ToArray());
        }

        // ----------------------------------------------------------------- ação: mexer
        // a alteração é confirmada RELENDO o cadastro. Se o Windows não gravar, o resumo avisa.

        public static void Desativar(string interno)
        {
            // Reads the registry again rather than trusting the diagnosis shown earlier, so a file
            // restored in the meantime blocks the change.
            Cadastro c = string.IsNullOrEmpty(interno) ? null : Ler(interno);
            if (c == null) { Fim(false, "Serviço \"" + interno + "\" não encontrado nesta máquina."); return; }
            if (!c.ArquivoFalta)
            {
                Fim(false, "Não desativei: o arquivo de \"" + interno + "\" existe (" + c.Exe + "). Só serviço órfão é desativado por aqui.");
                return;
            }
            Mexer(c, "desativar", 4, false);
        }

        public static void Atrasar(string interno)
        {
            // Refuses drivers, services not on automatic start (Start 2), and services already
            // delayed, each with its own message.
            Cadastro c = string.IsNullOrEmpty(interno) ? null : Ler(interno);
            if (c == null) { Fim(false, "Serviço \"" + interno + "\" não encontrado nesta máquina."); return; }
            if (c.Driver) { Fim(false, "\"" + interno + "\" é driver: driver não tem início atrasado."); return; }
            if (c.Start != 2) { Fim(false, "\"" + interno + "\" não está em início automático - não há o que atrasar."); return; }
            if (c.Atrasado) { Fim(false, "\"" + interno + "\" já está em início atrasado."); return; }
            // Start stays 2; only DelayedAutostart is added.
            Mexer(c, "atrasar", 2, true);
        }

        /// <summary>
        /// Writes the new values, rereads the key to confirm, and only after a confirmed change
        /// logs the old state and refreshes the events.
        /// </summary>
        static void Mexer(Cadastro c, string acao, int start, bool atrasado)
        {
            // registra o estado anterior (Start -1 = não existia o valor)
            string reg = @"SYSTEM\CurrentControlSet\Services\" + c.Interno;
            try
            {
                // If the key can't be opened for writing or a write throws, the summary reports
                // the failure and nothing is logged.
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(reg, true))
                {
                    if (k == null) { Fim(false, "Não consegui abrir o cadastro de " + c.Interno + "."); return; }
                    k.SetValue("Start", start, RegistryValueKind.DWord);
                    if (atrasado) k.SetValue("DelayedAutostart", 1, RegistryValueKind.DWord);
                }
            }
            catch (Exception ex)
            {
                Fim(false, "O Windows recusou a alteração em " + c.Interno + ": " + ex.Message);
                return;
            }
            Cadastro relido = Ler(c.Interno);
            // For "atrasar" both Start and the delayed flag must have taken effect.
            bool ok = relido != null && relido.Start == start && (!atrasado || relido.Atrasado);
            if (!ok) { Fim(false, "Gravei, mas ao reler " + c.Interno + " continua como estava. Nada mudou."); return; }
            // Saves c.Start and c.Atrasado as read before the write. Appending keeps older lines
            // first, so Mexidos and Restaurar always see the earliest state.
            File.AppendAllText(ArqMexidos, c.Interno + "\t" + acao + "\t" + c.Start + "\t" + (c.Atrasado ? "1" : "0") + Environment.NewLine);
            Tarefa.Log(acao == "desativar" ? "Desativado (conferido): " + c.Interno : "Início atrasado (conferido): " + c.Interno);
            // Refreshes the collected events so the list reflects the change.
            ReLer();
            Fim(true, acao == "desativar"
                ? "\"" + c.Interno + "\" desativado e conferido. O Windows para de tentar iniciar o arquivo que não existe. Dá para desfazer na mesma lista."
                : "\"" + c.Interno + "\" agora sobe com início atrasado (conferido). Vale a partir do próximo boot.");
        }

        /// <summary>
        /// Restores the oldest logged state for the service and removes every log line for it,
        /// keeping other services' lines and dropping blank ones.
        /// </summary>
        public static void Restaurar(string interno)
        {
            string linha = null;
            List<string> sobra = new List<string>();
            try
            {
                if (File.Exists(ArqMexidos))
                    foreach (string l in File.ReadAllLines(ArqMexidos))
                    {
                        string[] c = l.Split('\t');
                        if (c.Length >= 4 && string.Equals(c[0], interno, StringComparison.OrdinalIgnoreCase))
                        { if (linha == null) linha = l; }
                        else if (l.Trim().Length > 0) sobra.Add(l);
                    }
            }
            catch { }
            if (linha == null) { Fim(false, "Não há alteração do PCVitalis para desfazer em \"" + interno + "\"."); return; }
            string[] p = linha.Split('\t');
            try
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + p[0], true))
                {
                    if (k == null) { Fim(false, "O serviço " + p[0] + " não existe mais."); return; }
                    int st;
                    // Start is written back only if the logged value parses and was not -1, so a
                    // value that was absent before stays as Mexer set it.
                    if (int.TryParse(p[2], out st) && st >= 0) k.SetValue("Start", st, RegistryValueKind.DWord);
                    if (p[3] == "1") k.SetValue("DelayedAutostart", 1, RegistryValueKind.DWord);
                    else k.DeleteValue("DelayedAutostart", false);
                }
                // The log is rewritten only after the registry write succeeded, so a failed
                // restore can be tried again.
                File.WriteAllLines(ArqMexidos, sobra.ToArray());
            }
            catch (Exception ex) { Fim(false, "Não consegui desfazer: " + ex.Message); return; }
            ReLer();
            Fim(true, "\"" + p[0] + "\" voltou a como estava antes.");
        }

        static void ReLer()
        {
            // Program.Col may be null, and errors are ignored, so a failed refresh never changes
            // an action's result.
            try { if (Program.Col != null) Program.Col.LerEventos(); } catch { }
        }

        /// <summary>
        /// Each action path ends here once: the summary is logged and stored with tipo
        /// "servico_fim" and the ok flag in Tarefa.Resultado.
        /// </summary>
        static void Fim(bool ok, string resumo)
        {
            Tarefa.Log(resumo);
            Tarefa.Resultado = J.Obj(J.PS("tipo", "servico_fim"), J.PB("ok", ok), J.PS("resumo", resumo));
        }
    }
}
