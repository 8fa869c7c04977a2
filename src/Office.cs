/*
 * Installs a chosen Microsoft Office edition on the machine. Listar publishes the fixed SKUS
 * catalogue as a JSON result. Instalar takes one catalogue id through three logged steps: it gets
 * the Office Deployment Tool through winget into a fresh temp folder, writes a configuration.xml
 * built by Configuracao, and runs setup.exe /configure with it. Success needs both a zero exit
 * code and the Office root folder that Instalado checks for. Each outcome ends in a
 * Tarefa.Resultado with tipo office_fim, and once the try block is entered the finally block hands
 * the temp folder and winget's leftover ODT folders to Limpar.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace MonitorPC
{
    // Instalação do Microsoft Office na máquina do cliente.
    //
    // O caminho é o oficial: a Ferramenta de Implantação do Office (ODT) da Microsoft, baixada pelo
    // winget, que depois baixa e instala a edição escolhida a partir da Microsoft.
    internal static class Office
    {
        /// <summary>
        /// One catalogue entry. Id is what callers pass to Instalar, Nome is shown in logs and
        /// results, Produto becomes the Product ID in the ODT configuration, and Canal, when not
        /// empty, becomes the Channel attribute.
        /// </summary>
        private class Sku
        {
            public string Id;
            public string Nome;
            public string Produto;
            public string Canal;
        }

        /// <summary>
        /// The first entry is also the fallback when Instalar gets an unknown id. Only the
        /// volume-licence and subscription entries carry a channel; the retail ones leave it empty,
        /// so the configuration omits the attribute for them.
        /// </summary>
        private static readonly Sku[] SKUS = new Sku[]
        {
            new Sku { Id = "hb2024",   Nome = "Office Home & Business 2024 (Word, Excel, PowerPoint, Outlook)", Produto = "HomeBusiness2024Retail", Canal = string.Empty },
            new Sku { Id = "home2024", Nome = "Office Home 2024 (Word, Excel, PowerPoint)",                    Produto = "Home2024Retail", Canal = string.Empty },
            new Sku { Id = "pro2024",  Nome = "Office Professional 2024 (com Access e Publisher)",             Produto = "Professional2024Retail", Canal = string.Empty },
            new Sku { Id = "ltsc2024", Nome = "Office LTSC Professional Plus 2024 (licença por volume)",       Produto = "ProPlus2024Volume", Canal = "PerpetualVL2024" },
            new Sku { Id = "m365",     Nome = "Microsoft 365 Apps (assinatura)",                                Produto = "O365ProPlusRetail", Canal = "Current" }
        };

        /// <summary>
        /// Builds one JSON object per entry with id, nome and produto, leaving Canal out, and
        /// stores the array as the task result.
        /// </summary>
        public static void Listar()
        {
            List<string> itens = new List<string>();
            foreach (Sku s in SKUS)
                itens.Add(J.Obj(
                    J.PS("id", s.Id), J.PS("nome", s.Nome), J.PS("produto", s.Produto)));
            Tarefa.Resultado = J.Obj(J.PS("tipo", "office_skus"), J.P("itens", J.Arr(itens)));
        }

        public static void Instalar(string id, string idioma, bool bits32)
        {
            Sku sku = null;
            foreach (Sku s in SKUS)
                if (s.Id == id) { sku = s; break; }
            // An unknown or null id does not fail: it installs the first catalogue entry, Home &
            // Business 2024.
            if (sku == null) sku = SKUS[0];
            // A null or empty language defaults to pt-br; any other value is written into the XML
            // exactly as given.
            if (string.IsNullOrEmpty(idioma)) idioma = "pt-br";

            // This is checked before anything is created on disk, so this early return has nothing
            // to clean up and does not reach the finally block.
            if (!Winget.Conferir())
            {
                Falhou(Winget.Ausente + " A instalação do Office não foi iniciada.");
                return;
            }

            // Unique work folder. The GUID in N format is 32 hex digits without dashes, and only
            // the first 8 are kept, giving for example mpc_office_3f9a12bc under the user's temp
            // path.
            string tmp = Path.Combine(Path.GetTempPath(), "mpc_office_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            try
            {
                Directory.CreateDirectory(tmp);
                Tarefa.Progresso = 5;

                Tarefa.Log("Instalando: " + sku.Nome);
                Tarefa.Log("Idioma: " + idioma + "  |  Arquitetura: " + (bits32 ? "32 bits" : "64 bits"));
                Tarefa.Log(string.Empty);

                // 1/3 — a ferramenta oficial do Office, pelo winget
                Tarefa.Log("1/3  Baixando a Ferramenta de Implantação do Office...");
                // The winget exit code is ignored; whether the download worked is judged only by
                // finding setup.exe afterwards. When Winget.Caminho is null, the bare winget.exe
                // is left to the process search path.
                Tarefa.Executar(Winget.Caminho ?? "winget.exe",
                    "install --id Microsoft.OfficeDeploymentTool --exact --silent " +
                    "--accept-package-agreements --accept-source-agreements --location \"" + tmp + "\"",
                    false);
                // Onde o instalador da Microsoft costuma deixar o comando (costuma, não é certeza).
                string setup = Path.Combine(tmp, "setup.exe");
                if (!File.Exists(setup))
                {
                    // If setup.exe is not in the work folder, this looks in OfficeDeploymentTool
                    // under the 64-bit Program Files folder, or under the literal C:\Program Files
                    // when ProgramW6432 is not set.
                    string pasta = Path.Combine(Environment.GetEnvironmentVariable("ProgramW6432") ?? "C:\\Program Files",
                        "OfficeDeploymentTool");
                    string aqui = Path.Combine(pasta, "setup.exe");
                    if (File.Exists(aqui)) { setup = aqui; Tarefa.Log("Usando a ODT em " + pasta + "."); }
                }
                if (!File.Exists(setup))
                {
                    Falhou("Não consegui baixar a Ferramenta de Implantação do Office (a máquina tem internet?). " +
                        "Nada foi instalado.");
                    Tarefa.Log(string.Empty);
                    Tarefa.Log("O winget (Windows Package Manager) é o instalador oficial da Microsoft e é ele quem baixa os programas.\n" +
                        "Como resolver nesta máquina:\n" +
                        "  1. Abra a Microsoft Store e instale/atualize o \"Instalador de Aplicativo\" (App Installer); ou\n" +
                        "  2. Rode a Windows Update e reinicie; ou\n" +
                        "  3. Baixe o App Installer em https://aka.ms/getwinget e instale.\n" +
                        "Depois disso, feche o DorlaRel pelo ícone perto do relógio, abra de novo e tente outra vez.");
                    // Returning here still runs the finally block, so the work folder is removed.
                    return;
                }

                // 2/3 — a "receita": o que instala
                string cfg = Path.Combine(tmp, "configuration.xml");
                // The file is written without a byte-order mark. The quotes around cfg on the
                // setup command line matter because the temp path may contain spaces.
                File.WriteAllText(cfg, Configuracao(sku, idioma, bits32), new UTF8Encoding(false));
                Tarefa.Log("2/3  Configuração pronta (" + sku.Produto + ").");

                // 3/3 — baixa e instala
                Tarefa.Progresso = 15;
                Tarefa.Log("3/3  Baixando e instalando o Office. Isso leva de 5 a 20 minutos, sem precisar clicar em nada.");
                Tarefa.Log("Pode continuar usando as outras ferramentas enquanto isso: esta instalação roda em segundo plano.");
                // Progress is negative for the whole setup run, which reports nothing in between,
                // and is set to 100 afterwards whether or not the install succeeded.
                Tarefa.Progresso = -1;
                int codigo = Tarefa.Executar(setup, "/configure \"" + cfg + "\"", false);
                Tarefa.Progresso = 100;

                // Both checks are required: a zero exit code without the root folder, or the
                // folder with a non-zero code, both count as failure.
                bool ok = codigo == 0 && Instalado(bits32);
                Tarefa.Log(string.Empty);
                Tarefa.Log(ok ? "Office instalado." : "A instalação do Office não terminou bem (código " + codigo + ").");
                if (ok)
                    Tarefa.Log("Falta ativar: use a aba Licenças com a chave do cliente, ou entre com a conta Microsoft dele no Word.");

                Tarefa.Resultado = J.Obj(
                    J.PS("tipo", "office_fim"),
                    J.PB("ok", ok),
                    J.PS("resumo", ok ? sku.Nome + " instalado. Agora é só ativar com a licença do cliente."
                                      : "Não foi possível concluir a instalação do Office (veja o log)."));
            }
            catch (Exception ex)
            {
                // Any exception, including one from writing the configuration file, ends in the
                // same office_fim result with ok false and the exception message.
                Falhou("Erro na instalação do Office: " + ex.Message);
            }
            finally
            {
                Limpar(tmp);
            }
        }

        // A receita da ODT: um <Configuration> com o <Add> da edição (bits + canal + produto + idioma),
        // <RemoveMSI/> e aceite da EULA em silêncio.
        private static string Configuracao(Sku sku, string idioma, bool bits32)
        {
            // Example for ltsc2024, pt-br, 64 bits: <Add OfficeClientEdition="64"
            // Channel="PerpetualVL2024"> containing <Product ID="ProPlus2024Volume"> with
            // <Language ID="pt-br" />. For hb2024 the Channel attribute is absent. Values are
            // inserted as they are, with no XML escaping.
            StringBuilder x = new StringBuilder();
            x.AppendLine("<Configuration>");
            x.AppendLine("  <Add OfficeClientEdition=\"" + (bits32 ? "32" : "64") + "\"" +
                (string.IsNullOrEmpty(sku.Canal) ? string.Empty : " Channel=\"" + sku.Canal + "\"") + ">");
            x.AppendLine("    <Product ID=\"" + sku.Produto + "\">");
            x.AppendLine("      <Language ID=\"" + idioma + "\" />");
            x.AppendLine("    </Product>");
            x.AppendLine("  </Add>");
            // RemoveMSI removes MSI-based Office installs. Display Level None with AcceptEULA
            // keeps setup silent, and FORCEAPPSHUTDOWN closes running Office apps instead of
            // waiting for them.
            x.AppendLine("  <RemoveMSI />");
            x.AppendLine("  <Display Level=\"None\" AcceptEULA=\"TRUE\" />");
            x.AppendLine("  <Property Name=\"FORCEAPPSHUTDOWN\" Value=\"TRUE\" />");
            x.AppendLine("</Configuration>");
            return x.ToString();
        }

        // A ODT instala em %ProgramFiles%\Microsoft Office\root (o de 32 bits no Windows de 64, em %ProgramFiles(x86)%).
        private static bool Instalado(bool bits32)
        {
            // For 32 bits the x86 folder is used; if that variable is missing, as on 32-bit
            // Windows, it falls back to ProgramFiles and then to the literal path. For 64 bits,
            // ProgramW6432 points at the 64-bit folder even from a 32-bit process.
            string pf = Environment.GetEnvironmentVariable(bits32 ? "ProgramFiles(x86)" : "ProgramW6432")
                ?? Environment.GetEnvironmentVariable("ProgramFiles") ?? "C:\\Program Files";
            string raiz = Path.Combine(Path.Combine(pf, "Microsoft Office"), "root");
            return Directory.Exists(raiz);
        }

        /// <summary>
        /// Logs the message and makes it the resumo of a failed office_fim result. Callers return
        /// right after, because any later Tarefa.Resultado assignment would replace it.
        /// </summary>
        private static void Falhou(string msg)
        {
            Tarefa.Log(msg);
            Tarefa.Resultado = J.Obj(J.PS("tipo", "office_fim"), J.PB("ok", false), J.PS("resumo", msg));
        }

        private static void Limpar(string tmp)
        {
            long freed = 0;
            // Sizes from both places are summed so that a single log line reports the total.
            freed += Apagar(tmp);
            // o winget também deixa o pacote na pasta de trabalho dele
            try
            {
                // Any subfolder of the user's temp WinGet folder whose name contains
                // OfficeDeploymentTool, in any letter case, is deleted. Errors while listing them
                // are swallowed so cleanup does not throw out of the finally block.
                string work = Path.Combine(Path.GetTempPath(), "WinGet");
                if (Directory.Exists(work))
                    foreach (string d in Directory.GetDirectories(work))
                        if (Path.GetFileName(d).IndexOf("OfficeDeploymentTool", StringComparison.OrdinalIgnoreCase) >= 0)
                            freed += Apagar(d);
            }
            catch { }
            // Integer division by 1,048,576: 52,428,800 bytes logs 50 MB, while anything freed
            // under 1 MB logs 0 MB.
            if (freed > 0)
                Tarefa.Log("Instaladores apagados da máquina do cliente (" + (freed / (1024 * 1024)) + " MB liberados).");
        }

        /// <summary>
        /// Returns the bytes of every file under the folder, measured before the recursive delete.
        /// A file whose size cannot be read counts as zero. If the delete itself fails, the error
        /// is logged and 0 is returned, even if some files were already removed.
        /// </summary>
        private static long Apagar(string pasta)
        {
            long tam = 0;
            try
            {
                if (!Directory.Exists(pasta)) return 0;
                foreach (string f in Directory.GetFiles(pasta, "*", SearchOption.AllDirectories))
                    try { tam += new FileInfo(f).Length; } catch { }
                Directory.Delete(pasta, true);
            }
            catch (Exception ex)
            {
                Tarefa.Log("Não consegui apagar " + pasta + ": " + ex.Message);
                return 0;
            }
            return tam;
        }
    }
}
