using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Comum;
using MonitorPC;
using Xunit;

namespace PCVitalis.Tests
{
    public sealed class SuporteStandIn : IDisposable
    {
        public readonly string Servidor = "127.0.0.1:" + PortaLivre();
        readonly Process _p;

        public SuporteStandIn()
        {
            _p = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(Ambiente.Pasta, "ServidorSuporte.exe") + "\" " + Servidor.Split(':')[1])
                { UseShellExecute = false, RedirectStandardOutput = true });
            _p.OutputDataReceived += delegate { };
            _p.BeginOutputReadLine();
            Assert.True(Ambiente.Esperar(() => { try { Tec("/tecnico/agentes", null); return true; } catch { return false; } }, 20));
            Ambiente.Preparar();
            Apontar(Servidor);
        }

        public static int PortaLivre()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return p;
        }

        public static void Apontar(string servidor)
        {
            ConfigAgente c = ConfigAgente.Carregar();
            c.Servidor = servidor;
            c.Ativo = c.PermitirNaoSupervisionado = true;
            Agente.Reconfigurar(c);
            Agente.Iniciar();
        }

        public string Conectar()
        {
            Assert.True(Ambiente.Esperar(() => Agente.Descricao().Contains("conectado a " + Servidor), 20), Agente.Descricao());
            return Agente.Cfg.Token;
        }

        public byte[] Tec(string caminho, byte[] corpo)
        {
            using (WebClient w = new WebClient())
                return corpo == null ? w.DownloadData("http://" + Servidor + caminho) : w.UploadData("http://" + Servidor + caminho, corpo);
        }

        public object[] Comandos(params string[] comandos)
        {
            Conectar();
            string[] ids = comandos.Select(c => Js.S(Js.Parse(Encoding.UTF8.GetString(Tec("/tecnico/comando?agente=" + Agente.Cfg.Id, Encoding.UTF8.GetBytes(c)))), "id")).ToArray();
            object[] r = new object[ids.Length];
            Assert.True(Ambiente.Esperar(() =>
            {
                for (int i = 0; i < ids.Length; i++)
                    if (r[i] == null)
                    {
                        object j = Js.Parse(Encoding.UTF8.GetString(Tec("/tecnico/resposta?id=" + ids[i], null)));
                        if (Js.B(j, "pronto")) r[i] = ((IDictionary<string, object>)j)["resultado"];
                    }
                return r.All(x => x != null);
            }, 25), "o agente nao respondeu");
            return r;
        }

        public void Dispose()
        {
            Remoto.Parar("fim dos testes");
            ConfigAgente c = ConfigAgente.Carregar();
            c.Ativo = false;
            Agente.Reconfigurar(c);
            try { _p.Kill(); _p.WaitForExit(5000); } catch { }
        }
    }

    public class AgenteTestes : IClassFixture<SuporteStandIn>
    {
        readonly SuporteStandIn s;
        public AgenteTestes(SuporteStandIn s) { this.s = s; }

        static string C(params string[] pares)
        {
            List<string> p = new List<string>();
            for (int i = 0; i < pares.Length; i += 2) p.Add(Jw.PS(pares[i], pares[i + 1]));
            return Jw.Obj(p.ToArray());
        }

        static readonly string Sessao = C("tipo", "sessao", "tecnico", "Ana");

        [Fact]
        public void Agente_registra_guarda_o_token_ao_reiniciar_e_acusa_porta_errada()
        {
            string token = s.Conectar();
            Assert.False(string.IsNullOrEmpty(token));
            Agente.Iniciar();
            s.Comandos(C("tipo", "fim"));
            string arq = Path.Combine(Program.PastaDados, "agente.json"), inteiro = File.ReadAllText(arq);
            Assert.Equal(token, Js.S(Js.Parse(inteiro), "token"));
            string metade = inteiro.Substring(0, inteiro.IndexOf("\"ativo\":t") + 10);
            File.WriteAllText(arq, metade);
            ConfigAgente.Carregar();
            Assert.Equal(metade, File.ReadAllText(arq));
            File.WriteAllText(arq, inteiro);
            string errado = "127.0.0.1:" + SuporteStandIn.PortaLivre();
            try
            {
                SuporteStandIn.Apontar(errado);
                Assert.True(Ambiente.Esperar(() => Agente.Descricao().StartsWith("Suporte remoto sem conexao com " + errado + ": "), 20), Agente.Descricao());
            }
            finally { SuporteStandIn.Apontar(s.Servidor); }
        }

        [Fact]
        public void Sessao_libera_os_comandos_e_fim_volta_a_recusar()
        {
            string api = C("tipo", "api", "metodo", "GET", "caminho", "/api/arquivos?caminho=" + Uri.EscapeDataString(Path.GetTempPath()));
            object[] r = s.Comandos(C("tipo", "fim"), api, Sessao, api, C("tipo", "fim"), api);
            Assert.Contains("Sem sessao remota", Js.S(r[1], "erro"));
            Assert.True(Js.B(r[2], "ok"), Js.S(r[2], "erro"));
            Assert.Equal("sem supervisao", Js.S(r[2], "modo"));
            Assert.True(Js.B(r[3], "ok"));
            Assert.True(Js.B(r[4], "ok"));
            Assert.Contains("Sem sessao remota", Js.S(r[5], "erro"));
            Assert.False(Remoto.Ativo);

            // com supervisao, quem esta no computador fecha a pergunta: a recusa nao traz modo
            ConfigAgente c = ConfigAgente.Carregar();
            c.PermitirNaoSupervisionado = false;
            Agente.Reconfigurar(c);
            ThreadPool.QueueUserWorkItem(delegate
            {
                Ambiente.Esperar(() => Application.OpenForms.Count > 0, 25);
                foreach (Form f in Application.OpenForms.Cast<Form>().ToArray()) f.Invoke((MethodInvoker)f.Close);
            });
            try
            {
                r = s.Comandos(Sessao);
                Assert.Equal("O usuario do computador nao autorizou o acesso.", Js.S(r[0], "erro"));
                Assert.False(((IDictionary<string, object>)r[0]).ContainsKey("modo"));
                Assert.False(Remoto.Ativo);
            }
            finally { SuporteStandIn.Apontar(s.Servidor); }
        }

        [Fact]
        public void Nome_novo_salvo_registra_de_novo_e_o_tecnico_ve()
        {
            s.Conectar();
            ConfigAgente c = ConfigAgente.Carregar();
            c.Nome = "PC-Renomeado";
            Agente.Reconfigurar(c);
            Assert.True(Ambiente.Esperar(() => Encoding.UTF8.GetString(s.Tec("/tecnico/agentes", null)).Contains("\"nome\":\"PC-Renomeado\""), 20));
        }

        [Fact]
        public void Tecnico_lista_pasta_e_processos_baixa_e_sobe_arquivos()
        {
            string pasta = Ambiente.Temp("tec");
            byte[] dados = Encoding.UTF8.GetBytes("relatorio\u00e7\n"), enviado = { 1, 2, 0, 255 };
            File.WriteAllBytes(Path.Combine(pasta, "rel.txt"), dados);
            s.Tec("/tecnico/arquivo?token=sobe1", enviado);
            using (Process sono = Process.Start(new ProcessStartInfo("sleep", "60") { UseShellExecute = false }))
            {
                object[] r = s.Comandos(Sessao,
                    C("tipo", "api", "metodo", "GET", "caminho", "/api/arquivos?caminho=" + Uri.EscapeDataString(pasta)),
                    C("tipo", "api", "metodo", "GET", "caminho", "/api/processos"),
                    C("tipo", "baixar", "caminho", Path.Combine(pasta, "rel.txt"), "token", "desce1"),
                    C("tipo", "subir", "pasta", pasta, "nome", "dado.bin", "token", "sobe1"));
                sono.Kill();
                Assert.True(Remoto.Ativo);
                Assert.Contains("\"nome\":\"rel.txt\"", new JavaScriptSerializer().Serialize(r[1]));
                Assert.Contains("\"nome\":\"sleep\"", new JavaScriptSerializer().Serialize(r[2]));
                Assert.True(Js.B(r[3], "ok"), Js.S(r[3], "erro"));
                Assert.Equal(dados, s.Tec("/tecnico/arquivo?token=desce1", null));
                Assert.Equal("dado.bin", Js.S(r[4], "nome"));
                Assert.Equal(enviado, File.ReadAllBytes(Path.Combine(pasta, "dado.bin")));
            }
        }

        [Fact]
        public void Subir_nao_sobrescreve_fica_na_pasta_e_recusa_pasta_impossivel()
        {
            string pasta = Ambiente.Temp("subir");
            s.Tec("/tecnico/arquivo?token=sobe2", new byte[] { 7 });
            Func<string, string, string> subir = (p, n) => C("tipo", "subir", "pasta", p, "nome", n, "token", "sobe2");
            object[] r = s.Comandos(Sessao, subir(pasta, "a.txt"), subir(pasta, "a.txt"), subir(pasta, "../c.txt"),
                subir(pasta, "..\\..\\b.txt"), subir("/proc/pcv_nao/existe", "d.txt"));
            string[] nomes = r.Skip(1).Take(4).Select(x => Js.S(x, "nome")).ToArray();
            Assert.Equal(new[] { "a.txt", "a (2).txt", "c.txt" }, nomes.Take(3));
            Assert.EndsWith("b.txt", nomes[3]);
            Assert.Equal(nomes.OrderBy(n => n), Directory.GetFiles(pasta).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Contains("nao existe nesta maquina", Js.S(r[5], "erro"));
        }

        [Fact]
        public void Atualizar_so_grava_o_executavel_novo_quando_o_download_e_grande()
        {
            Func<string[]> novos = () => Directory.GetFiles(Path.GetTempPath(), "PCVitalis_novo*.exe");
            byte[] grande = Encoding.ASCII.GetBytes(new string('x', 150000));
            s.Tec("/tecnico/arquivo?token=pequeno", new byte[5000]);
            s.Tec("/tecnico/arquivo?token=grande", grande);
            try
            {
                foreach (string f in novos()) File.Delete(f);
                s.Comandos(Sessao, C("tipo", "atualizar", "url", "http://" + s.Servidor + "/api/agente/fs/pull?token=pequeno"));
                Assert.Empty(novos());
                s.Comandos(C("tipo", "atualizar", "url", "http://" + s.Servidor + "/api/agente/fs/pull?token=grande"));
                Assert.Equal(grande, File.ReadAllBytes(novos().Single()));
            }
            finally { foreach (string f in novos()) File.Delete(f); }
        }

        [Fact]
        public void Codigo_do_instalador_e_url_do_servidor()
        {
            Assert.Equal("ABC123", ConfigAgente.CodigoDoNome("PCVitalis_Setup_abc123.exe"));
            Assert.Equal("ABC123", ConfigAgente.CodigoDoNome("PCVitalis_Setup_ABC123 (2).exe"));
            Assert.Equal("Q1", ConfigAgente.CodigoDoNome(@"C:\Users\ana\Downloads\PCVitalis_Setup_q1.exe"));
            Assert.Equal("X-9", ConfigAgente.CodigoDoNome("PCVitalis_Setup_X-9"));
            foreach (string n in new[] { "PCVitalis_Setup_.exe", "PCVitalis_Setup_AB C!.exe", "Outro.exe" })
                Assert.Equal("", ConfigAgente.CodigoDoNome(n));
            Assert.Equal("http://host:9000/api/x", new ConfigAgente { Servidor = "host:9000/" }.Url("/api/x"));
            Assert.Equal("https://h/api/x", new ConfigAgente { Servidor = "https://h" }.Url("/api/x"));
        }
    }
}
