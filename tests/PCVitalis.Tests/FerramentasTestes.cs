using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Comum;
using Microsoft.Win32;
using MonitorPC;
using Xunit;

namespace PCVitalis.Tests
{
    public class FerramentasTestes
    {
        const string Servicos = @"SYSTEM\CurrentControlSet\Services\";

        static object[] Lista(object o, string chave) { return (object[])((IDictionary<string, object>)o)[chave]; }

        static void ZerarWinget()
        {
            const BindingFlags privado = BindingFlags.NonPublic | BindingFlags.Static;
            typeof(Winget).GetField("_caminho", privado).SetValue(null, null);
            typeof(Winget).GetField("_quando", privado).SetValue(null, DateTime.MinValue);
        }

        static object InstalarOffice(string winget, string programFiles, string programFilesX86 = null)
        {
            string path = Environment.GetEnvironmentVariable("PATH"), pf = Environment.GetEnvironmentVariable("ProgramFiles");
            try
            {
                if (winget != null) Environment.SetEnvironmentVariable("PATH", winget + Path.PathSeparator + path);
                Environment.SetEnvironmentVariable("ProgramFiles", programFiles);
                Environment.SetEnvironmentVariable("ProgramFiles(x86)", programFilesX86);
                ZerarWinget();
                return Ambiente.Ferramenta("/api/office/instalar", "{\"id\":\"home2024\",\"idioma\":\"pt-br\",\"bits32\":" + (programFilesX86 != null ? "true" : "false") + "}");
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
                Environment.SetEnvironmentVariable("ProgramFiles", pf);
                Environment.SetEnvironmentVariable("ProgramFiles(x86)", null);
                ZerarWinget();
            }
        }

        static string Servico(string imagePath, int start)
        {
            string nome = "pcvt" + Guid.NewGuid().ToString("N").Substring(0, 8);
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(Servicos + nome))
            {
                k.SetValue("ImagePath", imagePath);
                k.SetValue("Start", start, RegistryValueKind.DWord);
                k.SetValue("Type", 16, RegistryValueKind.DWord);
            }
            return nome;
        }

        static object Valor(string servico, string nome)
        {
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(Servicos + servico)) return k.GetValue(nome);
        }

        static bool Ok(object tarefa) { return Js.B(Ambiente.Resultado(tarefa), "ok"); }

        static bool Acao(string acao, string servico)
        {
            return Ok(Ambiente.Ferramenta("/api/servicos/" + acao, "{\"interno\":\"" + servico + "\"}"));
        }

        [Fact]
        public void Office_lista_as_cinco_edicoes()
        {
            var r = Ambiente.Resultado(Ambiente.Ferramenta("/api/office/listar", "{}"));
            Assert.Equal("office_skus", Js.S(r, "tipo"));
            Assert.Equal(5, Lista(r, "itens").Length);
        }

        [Fact]
        public void Office_instala_pelo_winget_e_apaga_a_pasta_de_trabalho()
        {
            string pf = Ambiente.Temp("pf"), winget = Path.Combine(Ambiente.Pasta, "winget");
            object t = InstalarOffice(winget, pf);
            string linhas = Ambiente.Linhas(t);
            Assert.Contains("Office instalado.", linhas);
            Assert.True(Ok(t));
            Assert.True(Directory.Exists(Path.Combine(pf, "Microsoft Office", "root")));
            string tmp = Regex.Match(linhas, "--location \"([^\"]*mpc_office_[^\"]*)\"").Groups[1].Value;
            Assert.NotEqual("", tmp);
            Assert.False(Directory.Exists(tmp));

            string pf86 = Ambiente.Temp("pf86");
            Assert.True(Ok(InstalarOffice(winget, Ambiente.Temp("pf"), pf86)));
            Assert.True(Directory.Exists(Path.Combine(pf86, "Microsoft Office", "root")));
        }

        [Fact]
        public void Office_sem_winget_nao_instala()
        {
            object t = InstalarOffice(null, Ambiente.Temp("pf"));
            Assert.False(Ok(t));
            Assert.Contains("não está disponível", Js.S(Ambiente.Resultado(t), "resumo"));

            string preso = Ambiente.Temp("winget");
            File.WriteAllText(Path.Combine(preso, "winget.exe"), "#!/bin/sh\nexec sleep 100\n");
            Process.Start("chmod", "+x \"" + Path.Combine(preso, "winget.exe") + "\"").WaitForExit();
            t = InstalarOffice(preso, Ambiente.Temp("pf"));
            Assert.Contains("não está disponível", Js.S(Ambiente.Resultado(t), "resumo"));
        }

        [Fact]
        public void Padroes_lista_define_e_tenta_abrir_a_tela()
        {
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\RegisteredApplications"))
                k.SetValue("LeitorPcv", @"SOFTWARE\LeitorPcv\Capabilities");
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\LeitorPcv\Capabilities"))
                k.SetValue("ApplicationName", "Leitor PCV");
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\LeitorPcv\Capabilities\FileAssociations"))
                k.SetValue(".pdf", "LeitorPcv.pdf");
            using (RegistryKey k = Registry.ClassesRoot.CreateSubKey(@".pdf\OpenWithProgids")) k.SetValue("OutroPdf.Doc", "");

            var r = Ambiente.Resultado(Ambiente.Ferramenta("/api/padroes/listar", "{}"));
            Assert.Equal("padroes", Js.S(r, "tipo"));
            object pdf = Lista(r, "itens").Single(i => Js.S(i, "id") == "pdf");
            string[] progIds = Lista(pdf, "apps").Select(a => Js.S(a, "progId")).ToArray();
            Assert.Contains("LeitorPcv.pdf", progIds);
            Assert.Contains("OutroPdf.Doc", progIds);

            r = Ambiente.Resultado(Ambiente.Ferramenta("/api/padroes/definir", "{\"id\":\"pdf\",\"progId\":\"LeitorPcv.pdf\"}"));
            Assert.True(Js.B(r, "ok") && Js.B(r, "aplicado"), Js.S(r, "resumo"));
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Classes\.pdf"))
                Assert.Equal("LeitorPcv.pdf", k.GetValue(""));

            r = Ambiente.Resultado(Ambiente.Ferramenta("/api/padroes/tela", "{}"));
            Assert.Equal("padroes_fim", Js.S(r, "tipo"));
            Assert.False(Js.B(r, "ok"));
        }

        [Fact]
        public void Servico_orfao_aparece_no_estado_e_e_desativado_e_restaurado()
        {
            Ambiente.Preparar();
            string nome = Servico("/tmp/pcv_sumiu/servico.exe", 2);
            string fonte = "Service Control Manager";
            if (!EventLog.SourceExists(fonte)) EventLog.CreateEventSource(fonte, "System");
            EventLog.WriteEvent(fonte, new EventInstance(7000, 0, EventLogEntryType.Error), nome, "erro");
            Program.Col.LerEventos();
            object estado = Js.Parse(Servidor.Despachar("GET", "/api/estado", ""));
            object diag = Lista(estado, "servicos").Single(s => Js.S(s, "interno") == nome);
            Assert.Equal("orfao", Js.S(diag, "tipo"));

            Assert.True(Acao("desativar", nome));
            Assert.Equal(4, Valor(nome, "Start"));
            Assert.Contains(nome + "\tdesativar\t2", File.ReadAllText(Program.CaminhoDados("servicos_corrigidos.txt")));

            Assert.True(Acao("restaurar", nome));
            Assert.Equal(2, Valor(nome, "Start"));
        }

        [Fact]
        public void Servico_com_arquivo_e_atrasado_mas_nao_desativado()
        {
            string nome = Servico("/bin/sh", 2);
            Assert.True(Acao("atrasar", nome));
            Assert.Equal(1, Valor(nome, "DelayedAutostart"));
            Assert.False(Acao("desativar", nome));
            Assert.Equal(2, Valor(nome, "Start"));
        }

        static ServicosFalhos.Falha Falha(string exe, int start, long id, string dependeDe = null)
        {
            var f = new ServicosFalhos.Falha { Nome = Servico(exe, start), Qtd = id > 0 ? 1 : 0, Ultimo = DateTime.Now, DependeDe = dependeDe };
            if (id > 0) f.Ids.Add(id); else f.Derrubou.Add("filho");
            return f;
        }

        [Fact]
        public void Diagnosticar_classifica_cada_causa()
        {
            Ambiente.Preparar();
            var esperado = new Dictionary<string, ServicosFalhos.Falha> {
                { "orfao", Falha("/tmp/pcv_sumiu/x.exe", 2, 7000) }, { "raiz_desativada", Falha("/bin/sh", 4, 0) },
                { "senha", Falha("/bin/sh", 2, 7038) }, { "dependente", Falha("/bin/sh", 2, 7001, "outro") },
                { "lento", Falha("/bin/sh", 2, 7009) }, { "windows", Falha("/bin/sh", 2, 7000) },
                { "terceiro", Falha(Path.Combine(Ambiente.Pasta, "ServidorSuporte.exe"), 2, 7000) } };
            var ds = ServicosFalhos.Diagnosticar(esperado.Values.ToDictionary(f => f.Nome), new List<KeyValuePair<DateTime, string>>());
            Assert.Equal(esperado.Count, ds.Count);
            foreach (var e in esperado) Assert.Equal(e.Key, ds.Single(g => g.Interno == e.Value.Nome).Tipo);
            Assert.Equal("ServidorSuporte", ds.Single(g => g.Tipo == "terceiro").Empresa);
        }

        [Fact]
        public void Arquivo_tira_aspas_argumentos_e_prefixos_do_ImagePath()
        {
            string win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            Assert.Equal(@"C:\Program Files\App\svc.exe", ServicosFalhos.Arquivo("\"C:\\Program Files\\App\\svc.exe\" -k rede"));
            Assert.Equal(Path.Combine(win, @"System32\drivers\disco.sys"), ServicosFalhos.Arquivo(@"\SystemRoot\System32\drivers\disco.sys"));
            Assert.Equal(Path.Combine(win, @"System32\svchost.exe"), ServicosFalhos.Arquivo(@"System32\svchost.exe -k netsvcs -p"));
            Assert.Equal(@"C:\Apps\Servico\svc.exe", ServicosFalhos.Arquivo(@"C:\Apps\Servico\svc.exe /rodar --porta 9"));
            Assert.Equal(@"C:\drv\filtro.sys", ServicosFalhos.Arquivo(@"\??\C:\drv\filtro.sys"));
        }

        [Fact]
        public void Faixa_resume_linhas_de_progresso_e_mantem_o_texto()
        {
            Faixa f = new Faixa("teste");
            Assert.Equal(0, f.Executar("/bin/sh", "-c \"echo '  10,5% concluído'; echo '  12% concluído'; echo '[=====   40.0%   ]'; echo '100,00% gravados no arquivo'; echo 'texto comum'\"", false));
            Assert.Equal(40, f.Progresso);
            string[] linhas = Ambiente.Linhas(Js.Parse(f.EstadoJson())).Split('\n');
            Assert.Equal(new[] { "  10%", "  40%", "100,00% gravados no arquivo", "texto comum", "(terminou com código 0)" }, linhas.Skip(1));
        }
    }
}
