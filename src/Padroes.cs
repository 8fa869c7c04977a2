/*
 * Reads and changes which program opens each of a fixed list of file extensions and the http and
 * mailto protocols. For each type, Listar gathers the current ProgID (UserChoice first, then
 * HKCR), the candidate ProgIDs declared by registered applications and by the extension's Open
 * With lists, and whether a UserChoice exists, then returns them with the Windows build as JSON.
 * Definir first tries writing the ProgID into HKCU\Software\Classes, but only for extensions
 * without a UserChoice; otherwise it opens the Windows default apps settings page through Abrir.
 * Registry reads swallow errors and fall back to empty values.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace MonitorPC
{
    // Programas padrão: qual app abre cada tipo de arquivo ou protocolo.
    //
    // A extensão aponta para um ProgID (UserChoice do usuário, depois HKCR); o ProgID diz qual
    // programa abre esse tipo. Trocar o padrão aqui é gravar o ProgID em HKCU\Software\Classes\.ext.
    // Quando já existe UserChoice (e sempre para http/mailto) isso não vale, e o caminho é abrir a
    // tela de programas padrão das configurações do Windows. Tentamos os dois e contamos a verdade na tela.
    internal static class Padroes
    {
        /// <summary>
        /// One row of the table. Id is what Definir receives from the caller, and Chave is the key
        /// name under which UserChoice, Open With and HKCR are looked up.
        /// </summary>
        private class Tipo
        {
            public string Id;
            public string Chave;     // ".pdf", ".jpg" ou "http", "mailto"
            public string Nome;
            public string Icone;
            public bool Protocolo;   // http/mailto não são extensão
        }
        /// <summary>
        /// An application found through RegisteredApplications. Assoc maps an extension or
        /// protocol, compared without regard to case, to the ProgID that the app declares for it.
        /// </summary>
        private class AppReg
        {
            public string Nome;             // como o programa se chama
            public string Registro;         // nome em RegisteredApplications
            public string Icone;
            public bool DoUsuario;          // HKCU (instalado para o usuário) ou máquina inteira
            public Dictionary<string, string> Assoc = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        private static readonly Tipo[] TIPOS = new Tipo[]
        {
            new Tipo { Id = "pdf",  Chave = ".pdf", Nome = "Documentos PDF", Icone = "📄" },
            new Tipo { Id = "http", Chave = "http",  Nome = "Sites (navegador)", Icone = "🌐", Protocolo = true },
            new Tipo { Id = "mail", Chave = "mailto", Nome = "E-mail", Icone = "✉\uFE0F", Protocolo = true },
            new Tipo { Id = "jpg",  Chave = ".jpg", Nome = "Fotos (.jpg)", Icone = "🖼\uFE0F" },
            new Tipo { Id = "png",  Chave = ".png", Nome = "Imagens (.png)", Icone = "🖼\uFE0F" },
            new Tipo { Id = "mp4",  Chave = ".mp4", Nome = "Vídeos (.mp4)", Icone = "🎬" },
            new Tipo { Id = "mkv",  Chave = ".mkv", Nome = "Vídeos (.mkv)", Icone = "🎬" },
            new Tipo { Id = "mp3",  Chave = ".mp3", Nome = "Músicas (.mp3)", Icone = "🎵" },
            new Tipo { Id = "zip",  Chave = ".zip", Nome = "Pastas compactadas (.zip)", Icone = "🗜\uFE0F" },
            new Tipo { Id = "rar",  Chave = ".rar", Nome = "Compactados (.rar)", Icone = "🗜\uFE0F" },
            new Tipo { Id = "txt",  Chave = ".txt", Nome = "Texto (.txt)", Icone = "📝" },
            new Tipo { Id = "docx", Chave = ".docx", Nome = "Documentos do Word", Icone = "📘" },
            new Tipo { Id = "xlsx", Chave = ".xlsx", Nome = "Planilhas do Excel", Icone = "📗" }
        };

        /// <summary>
        /// Called after a direct registry write with SHCNE_ASSOCCHANGED so the shell reloads
        /// associations; both item pointers are passed as null.
        /// </summary>
        [DllImport("shell32.dll")]
        private static extern void SHChangeNotify(int wEventId, uint uFlags, IntPtr dwItem1, IntPtr dwItem2);
        private const int SHCNE_ASSOCCHANGED = 0x08000000;
        private const uint SHCNF_IDLIST = 0;

        // Os nomes registrados podem vir indiretos ("@{Pacote?ms-resource://...}" ou "@arquivo.dll,-id");
        // isso resolve para o texto de verdade.
        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
        private static extern int SHLoadIndirectString(string pszSource, StringBuilder pszOutBuf, int cchOutBuf, IntPtr ppvReserved);

        // ----------------------------------------------------------- listar

        public static void Listar()
        {
            // The registry is scanned once and the result reused for every type, since each scan
            // walks RegisteredApplications in both hives.
            List<AppReg> apps = AppsRegistrados();
            List<string> itens = new List<string>();
            foreach (Tipo t in TIPOS)
            {
                string atual = ProgIdAtual(t);
                bool travado = TemUserChoice(t);

                // programas registrados que dizem abrir este tipo, mais o "Abrir com" da extensão
                Dictionary<string, string> cand = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Candidates are keyed by ProgID without regard to case, and the first name seen
                // wins. The order is registered apps (machine-wide before per-user, as
                // AppsRegistrados returns them), then Open With entries named by NomeDoProgId,
                // then the current ProgID.
                foreach (AppReg a in apps)
                {
                    string progId;
                    if (a.Assoc.TryGetValue(t.Chave, out progId) && !string.IsNullOrEmpty(progId))
                        if (!cand.ContainsKey(progId)) cand[progId] = a.Nome;
                }
                foreach (string p in OpenWith(t))
                    if (!cand.ContainsKey(p)) cand[p] = NomeDoProgId(p);
                // o ProgID atual aparece sempre, mesmo que ninguém mais se declare dono dele
                if (!string.IsNullOrEmpty(atual) && !cand.ContainsKey(atual))
                    cand[atual] = NomeDoProgId(atual);

                // A type with no current ProgID and no candidates is left out of the list entirely
                // rather than shown empty.
                if (cand.Count == 0) continue;

                List<string> opcoes = new List<string>();
                // Keys are unique without regard to case, so exactly one entry is flagged atual
                // when there is a current ProgID. For example, with current txtfile, the txtfile
                // entry gets true and all others false.
                foreach (KeyValuePair<string, string> kv in cand)
                    opcoes.Add(J.Obj(J.PS("progId", kv.Key), J.PS("nome", kv.Value),
                        J.PB("atual", string.Equals(kv.Key, atual, StringComparison.OrdinalIgnoreCase))));

                itens.Add(J.Obj(
                    J.PS("id", t.Id), J.PS("chave", t.Chave), J.PS("nome", t.Nome), J.PS("icone", t.Icone),
                    J.PS("atual", atual), J.PS("atualNome", string.IsNullOrEmpty(atual) ? string.Empty : NomeDoProgId(atual)),
                    J.PB("travado", travado), J.P("apps", J.Arr(opcoes))));
            }
            // build is the same value that Definir compares with 22000, and it is 0 when it cannot
            // be read.
            Tarefa.Resultado = J.Obj(
                J.PS("tipo", "padroes"),
                J.PN("build", Build()),
                J.P("itens", J.Arr(itens)));
        }

        public static void Definir(string id, string progId)
        {
            Tipo t = null;
            foreach (Tipo x in TIPOS) if (x.Id == id) { t = x; break; }
            // An unknown id or an empty ProgID stops here with ok false. The ProgID itself is not
            // checked against the candidates that Listar offered.
            if (t == null || string.IsNullOrEmpty(progId))
            {
                Tarefa.Resultado = J.Obj(J.PS("tipo", "padroes_fim"), J.PB("ok", false),
                    J.PS("resumo", "Tipo de arquivo desconhecido."));
                return;
            }

            string nomeApp = NomeDoProgId(progId);

            // Caminho 1: gravar o ProgID na extensão em HKCU\Software\Classes. Só vale enquanto
            // não existe uma escolha do usuário (UserChoice) para a extensão.
            if (!t.Protocolo && !TemUserChoice(t))
            {
                try
                {
                    // Sets the default value of HKCU\Software\Classes\.ext, for example .txt to
                    // the chosen ProgID. In the merged HKCR view this user-level key takes
                    // precedence over the machine-wide one. Other values under the key are left
                    // untouched.
                    using (RegistryKey k = Registry.CurrentUser.CreateSubKey("Software\\Classes\\" + t.Chave))
                        if (k != null) k.SetValue(string.Empty, progId, RegistryValueKind.String);
                    // Without this notification, Explorer can keep showing the old association and
                    // icons until it reloads them.
                    SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, IntPtr.Zero, IntPtr.Zero);
                    Tarefa.Log(t.Nome + " agora abre com " + nomeApp + ".");
                    Tarefa.Resultado = J.Obj(J.PS("tipo", "padroes_fim"), J.PB("ok", true), J.PB("aplicado", true),
                        J.PS("resumo", t.Nome + " agora abre com " + nomeApp + "."));
                    return;
                }
                catch (Exception ex)
                {
                    // A failed write is logged and falls through to the settings-page path instead
                    // of returning.
                    Tarefa.Log("Não deu para gravar a associação: " + ex.Message);
                }
            }

            // Caminho 2: tela de programas padrão das configurações. No Windows 11 (build 22000+)
            // ela recebe o nome registrado do app; antes disso abre a tela normal, onde é só
            // escolher o app e clicar em "Definir padrão".
            string registrado = NomeRegistrado(progId);
            // NomeRegistrado scans the registry again to find which registered app declares this
            // ProgID. On build 22631, a registered name with a space is appended as
            // ?registeredAppUser= with the space escaped as %20. On build 19045, or when no app
            // declares the ProgID, the plain page opens.
            string abrir = "ms-settings:defaultapps";
            if (Build() >= 22000 && !string.IsNullOrEmpty(registrado))
                abrir += "?registeredAppUser=" + Uri.EscapeDataString(registrado);

            // Here ok only means the settings page opened. aplicado false tells the caller that
            // the association itself is still unchanged.
            bool ok = Abrir(abrir);
            Tarefa.Log(ok
                ? "Abri a tela de programas padrão do Windows na máquina do cliente."
                : "Não consegui abrir a tela de programas padrão do Windows.");
            Tarefa.Log("O Windows 10/11 não deixa nenhum programa trocar o padrão sozinho depois que já existe uma escolha:");
            Tarefa.Log("na tela que abriu, escolha " + nomeApp + " para " + t.Chave + " e clique em Definir padrão.");
            Tarefa.Resultado = J.Obj(J.PS("tipo", "padroes_fim"), J.PB("ok", ok), J.PB("aplicado", false),
                J.PS("app", nomeApp), J.PS("chave", t.Chave),
                J.PS("resumo", ok
                    ? "Confirme na tela do Windows: " + t.Chave + " → " + nomeApp + "."
                    : "Não foi possível abrir a tela de programas padrão do Windows."));
        }

        /// <summary>
        /// Opens the default apps page without a target app, so the result carries no app or chave.
        /// </summary>
        public static void AbrirTela()
        {
            bool ok = Abrir("ms-settings:defaultapps");
            Tarefa.Resultado = J.Obj(J.PS("tipo", "padroes_fim"), J.PB("ok", ok), J.PB("aplicado", false),
                J.PS("resumo", ok ? "Tela de programas padrão aberta na máquina do cliente."
                                  : "Não foi possível abrir a tela de programas padrão."));
        }

        // ------------------------------------------------------------------ registro

        private static List<AppReg> AppsRegistrados()
        {
            // Machine-wide apps come first and per-user apps second, and the same registered name
            // can appear once from each hive. Callers that take the first match therefore prefer
            // the machine-wide entry.
            List<AppReg> lista = new List<AppReg>();
            Ler(Registry.LocalMachine, false, lista);
            Ler(Registry.CurrentUser, true, lista);
            return lista;
        }

        // RegisteredApplications diz o caminho da "Capabilities" de cada programa; nela
        // FileAssociations lista cada extensão e o nome do ProgID que a abre.
        private static void Ler(RegistryKey raiz, bool doUsuario, List<AppReg> lista)
        {
            try
            {
                using (RegistryKey ra = raiz.OpenSubKey("SOFTWARE\\RegisteredApplications", false))
                {
                    if (ra == null) return;
                    foreach (string nomeReg in ra.GetValueNames())
                    {
                        // Each value is a path relative to the hive it was read from, so the
                        // Capabilities key is opened under raiz and not under HKCR.
                        string caminho = Convert.ToString(ra.GetValue(nomeReg));
                        if (string.IsNullOrEmpty(caminho)) continue;
                        // This per-app try keeps one unreadable Capabilities key from stopping the
                        // scan of the others.
                        try
                        {
                            using (RegistryKey cap = raiz.OpenSubKey(caminho, false))
                            {
                                if (cap == null) continue;
                                AppReg a = new AppReg();
                                a.DoUsuario = doUsuario;
                                a.Registro = nomeReg;
                                // An empty or unresolvable display name falls back to the
                                // registration's value name.
                                a.Nome = Indireto(Convert.ToString(cap.GetValue("ApplicationName")));
                                if (string.IsNullOrEmpty(a.Nome)) a.Nome = nomeReg;
                                a.Icone = Convert.ToString(cap.GetValue("ApplicationIcon"));
                                Assoc(cap, "FileAssociations", a);
                                Assoc(cap, "URLAssociations", a);
                                // Apps that declare neither file nor URL associations are dropped,
                                // since they can never be candidates.
                                if (a.Assoc.Count > 0) lista.Add(a);
                            }
                        }
                        catch { }
                    }
                }
            }
            catch { }
        }

        private static void Assoc(RegistryKey cap, string sub, AppReg a)
        {
            try
            {
                using (RegistryKey k = cap.OpenSubKey(sub, false))
                {
                    if (k == null) return;
                    foreach (string ext in k.GetValueNames())
                    {
                        // The value name is the extension or protocol, such as .pdf or mailto, and
                        // its data is the ProgID. Empty data is skipped, and a later duplicate key
                        // replaces an earlier one.
                        string progId = Convert.ToString(k.GetValue(ext));
                        if (!string.IsNullOrEmpty(progId)) a.Assoc[ext] = progId;
                    }
                }
            }
            catch { }
        }

        // "Abrir com" da extensão: lista o que o Explorer oferece para esse tipo.
        private static List<string> OpenWith(Tipo t)
        {
            List<string> r = new List<string>();
            // Protocols get no Open With list, so their only candidates are registered apps and
            // the current value.
            if (t.Protocolo) return r;
            // The per-user Explorer list is read before HKCR's, which fixes the order of these
            // candidates.
            Adicionar(Registry.CurrentUser,
                "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\FileExts\\" + t.Chave + "\\OpenWithProgids", r);
            Adicionar(Registry.ClassesRoot, t.Chave + "\\OpenWithProgids", r);
            return r;
        }

        private static void Adicionar(RegistryKey raiz, string caminho, List<string> r)
        {
            try
            {
                using (RegistryKey k = raiz.OpenSubKey(caminho, false))
                {
                    if (k == null) return;
                    // The ProgIDs are the value names, not the data. The duplicate check here is
                    // case-sensitive; Listar's candidate dictionary merges case variants later.
                    foreach (string v in k.GetValueNames())
                        if (!string.IsNullOrEmpty(v) && !r.Contains(v)) r.Add(v);
                }
            }
            catch { }
        }

        private static bool TemUserChoice(Tipo t)
        {
            return !string.IsNullOrEmpty(UserChoice(t));
        }

        private static string UserChoice(Tipo t)
        {
            // Protocols keep their UserChoice under Shell\Associations\UrlAssociations and
            // extensions under Explorer\FileExts. Only the current user's hive is read.
            string caminho = t.Protocolo
                ? "Software\\Microsoft\\Windows\\Shell\\Associations\\UrlAssociations\\" + t.Chave + "\\UserChoice"
                : "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\FileExts\\" + t.Chave + "\\UserChoice";
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(caminho, false))
                    return k == null ? string.Empty : Convert.ToString(k.GetValue("ProgId"));
            }
            catch { return string.Empty; }
        }

        private static string ProgIdAtual(Tipo t)
        {
            // Precedence is UserChoice first, then for protocols the protocol name itself (http,
            // mailto) as the ProgID, then the default value of the extension key in HKCR.
            string uc = UserChoice(t);
            if (!string.IsNullOrEmpty(uc)) return uc;
            if (t.Protocolo) return t.Chave;
            try
            {
                using (RegistryKey k = Registry.ClassesRoot.OpenSubKey(t.Chave, false))
                {
                    string v = k == null ? string.Empty : Convert.ToString(k.GetValue(string.Empty));
                    return v ?? string.Empty;
                }
            }
            catch { return string.Empty; }
        }

        private static string NomeDoProgId(string progId)
        {
            // The name comes from ApplicationName under the ProgID's Application subkey, then
            // FriendlyTypeName, then the key's default value, and finally the ProgID string
            // itself. The result is therefore empty only for empty input.
            if (string.IsNullOrEmpty(progId)) return string.Empty;
            try
            {
                using (RegistryKey k = Registry.ClassesRoot.OpenSubKey(progId, false))
                {
                    if (k != null)
                    {
                        using (RegistryKey f = k.OpenSubKey("Application", false))
                            if (f != null)
                            {
                                string a = Indireto(Convert.ToString(f.GetValue("ApplicationName")));
                                if (!string.IsNullOrEmpty(a)) return a;
                            }
                        string fr = Indireto(Convert.ToString(k.GetValue("FriendlyTypeName")));
                        if (string.IsNullOrEmpty(fr)) fr = Convert.ToString(k.GetValue(string.Empty));
                        if (!string.IsNullOrEmpty(fr)) return fr;
                    }
                }
            }
            catch { }
            return progId;
        }

        // Se algum programa registrado usa esse ProgID, devolve o nome registrado dele.
        private static string NomeRegistrado(string progId)
        {
            // Returns the registered name of the first app that uses this ProgID for any type, not
            // necessarily the type being changed. Machine-wide registrations are checked first.
            foreach (AppReg a in AppsRegistrados())
                foreach (KeyValuePair<string, string> kv in a.Assoc)
                    if (string.Equals(kv.Value, progId, StringComparison.OrdinalIgnoreCase))
                        return a.Registro;
            return string.Empty;
        }

        private static int Build()
        {
            try
            {
                // CurrentBuildNumber is read as text. A failure or a non-numeric value gives 0,
                // which Definir treats as below 22000.
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", false))
                {
                    if (k == null) return 0;
                    int b;
                    if (int.TryParse(Convert.ToString(k.GetValue("CurrentBuildNumber")), out b)) return b;
                }
            }
            catch { }
            return 0;
        }

        // Quando o processo está elevado, a tela é aberta pelo Deelevar, na sessão do usuário.
        private static bool Abrir(string alvo)
        {
            try
            {
                // Rodar gets a start command line. The empty quoted pair is there because start
                // takes its first quoted argument as the window title. Any return value of 0 or
                // more counts as success.
                if (Deelevar.Elevado())
                {
                    string so, se;
                    return Deelevar.Rodar("start \"\" \"" + alvo + "\"", 15000, out so, out se) >= 0;
                }
                // UseShellExecute is needed to open an ms-settings: URI, because it is a protocol
                // and not an executable.
                Process.Start(new ProcessStartInfo(alvo) { UseShellExecute = true });
                return true;
            }
            catch (Exception ex)
            {
                Tarefa.Log("Erro ao abrir: " + ex.Message);
                return false;
            }
        }

        // Resolve nomes indiretos ("@..."); se não resolver e for "@arquivo.dll,-id", devolve vazio.
        private static string Indireto(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            if (s[0] != '@') return s;
            try
            {
                // SHLoadIndirectString returns an HRESULT, where 0 means success; the buffer holds
                // up to 1024 characters.
                StringBuilder sb = new StringBuilder(1024);
                if (SHLoadIndirectString(s, sb, sb.Capacity, IntPtr.Zero) == 0 && sb.Length > 0)
                    return sb.ToString();
            }
            catch { }
            // If resolution fails, a comma after the second character marks a resource reference:
            // @shell32.dll,-100 has its comma at index 11 and becomes empty, so callers fall back
            // to another name. A string without such a comma comes back unchanged, with the @
            // still on it.
            int v = s.LastIndexOf(',');
            return v > 1 ? string.Empty : s;
        }
    }
}
