using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using Comum;
using MonitorPC;
using Xunit;

namespace PCVitalis.Tests
{
    public class ServidorTestes
    {
        public ServidorTestes() { Ambiente.Preparar(); }

        static object Rota(string metodo, string caminho, string corpo = "")
        {
            return Js.Parse(Servidor.Despachar(metodo, caminho, corpo));
        }

        static IDictionary<string, object> D(object o, string chave) { return (IDictionary<string, object>)((IDictionary<string, object>)o)[chave]; }

        [Fact]
        public void Programa_sobe_grava_a_porta_e_serve_painel_e_estado()
        {
            string porta = Path.Combine(Ambiente.Pasta, "porta_remoto.txt");
            File.Delete(porta);
            Process p = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(Ambiente.Pasta, "PCVitalis.exe") + "\"") { UseShellExecute = false });
            try
            {
                Assert.True(Ambiente.Esperar(() => File.Exists(porta) && File.ReadAllText(porta).Trim().Length > 0, 30));
                string baseUrl = "http://127.0.0.1:" + File.ReadAllText(porta).Trim();
                using (WebClient w = new WebClient())
                {
                    w.Encoding = System.Text.Encoding.UTF8;
                    Assert.Contains("id=\"raiox\"", w.DownloadString(baseUrl + "/"));
                    string estado = null;
                    Assert.True(Ambiente.Esperar(() => (estado = w.DownloadString(baseUrl + "/api/estado")).Contains("\"realocados\":2"), 30), estado);
                    Assert.Contains("AMD Ryzen 5 5600", estado);
                    Assert.Contains("\"modo\":\"dual\"", estado);
                    Assert.Contains("\"estresse\":", estado);
                    Assert.Contains("\"remoto\":{\"ativo\":false", estado);

                    string gpu = "{\"tipo\":\"gpu\",\"segundos\":10}";
                    w.Headers["Origin"] = "http://exemplo.com";
                    WebException e = Assert.Throws<WebException>(() => w.UploadString(baseUrl + "/api/estresse/iniciar", gpu));
                    Assert.Equal(HttpStatusCode.Forbidden, ((HttpWebResponse)e.Response).StatusCode);
                    w.Headers["Origin"] = baseUrl;
                    Assert.Contains("\"estresse\":null", w.DownloadString(baseUrl + "/api/estresse"));
                    Assert.Contains("\"ok\":true", w.UploadString(baseUrl + "/api/estresse/iniciar", gpu));
                }
            }
            finally { try { p.Kill(); } catch { } }
        }

        [Fact]
        public void Processos_lista_e_encerra_so_com_confirmacao()
        {
            string exe = Path.Combine(Ambiente.Temp("proc"), "pcvdorme");
            File.Copy("/bin/sleep", exe);
            Process.Start("chmod", "+x \"" + exe + "\"").WaitForExit();
            Process p = Process.Start(new ProcessStartInfo(exe, "60") { UseShellExecute = false });
            try
            {
                Assert.True(Ambiente.Esperar(() => Servidor.Despachar("GET", "/api/processos", "").Contains("\"pcvdorme\""), 10));
                Assert.Contains("Confirma", Js.S(Rota("POST", "/api/processos/encerrar", "{\"nomes\":[\"pcvdorme\"]}"), "erro"));
                Assert.Equal("Nenhum programa escolhido.", Js.S(Rota("POST", "/api/processos/encerrar", "{\"nomes\":[],\"confirmacao\":\"ENCERRAR\"}"), "erro"));
                Assert.True(Js.B(Rota("POST", "/api/processos/encerrar", "{\"nomes\":[\"pcvdorme\"],\"confirmacao\":\"ENCERRAR\"}"), "ok"));
                Assert.True(p.WaitForExit(5000));
                Assert.Contains("pcvdorme", Servidor.Despachar("GET", "/api/processos/ultimo", ""));
            }
            finally { try { p.Kill(); } catch { } }
        }

        [Fact]
        public void Certificado_espia_recusa_senha_errada_e_instala()
        {
            string arq = Convert.ToBase64String(File.ReadAllBytes(Path.Combine(Ambiente.Pasta, "dados", "teste.pfx")));
            object r = Rota("POST", "/api/certificados/espiar", Jw.Obj(Jw.PS("arquivo", arq), Jw.PS("senha", "segredo")));
            Assert.True(Js.B(r, "ok"));
            Assert.Equal("Teste PCVitalis", Js.S(((object[])((IDictionary<string, object>)r)["itens"])[0], "nome"));
            Assert.StartsWith("Senha do certificado incorreta", Js.S(Rota("POST", "/api/certificados/espiar", Jw.Obj(Jw.PS("arquivo", arq), Jw.PS("senha", "errada"))), "erro"));
            r = Rota("POST", "/api/certificados/instalar", Jw.Obj(Jw.PS("arquivo", arq), Jw.PS("senha", "segredo"), Jw.PB("maquinaToda", false)));
            Assert.Equal("1", Js.S(r, "quantos"));
            Assert.Contains("Teste PCVitalis", Servidor.Despachar("GET", "/api/certificados", ""));
        }

        [Fact]
        public void Estresse_inicia_informa_e_para_pelo_botao_pelo_tempo_e_pela_temperatura()
        {
            Assert.True(Js.B(Rota("POST", "/api/estresse/iniciar", "{\"tipo\":\"cpu\",\"segundos\":60,\"intensidade\":1}"), "ok"));
            Assert.False(Js.B(Rota("POST", "/api/estresse/iniciar", "{\"tipo\":\"memoria\",\"segundos\":60}"), "ok"));
            Assert.Equal("Parado por voce.", Js.S(D(Rota("POST", "/api/estresse/parar"), "estresse"), "motivoFim"));

            Assert.True(Js.B(Rota("POST", "/api/estresse/iniciar", "{\"tipo\":\"memoria\",\"segundos\":60,\"intensidade\":1}"), "ok"));
            Assert.True(Ambiente.Esperar(() => Js.S(D(Rota("GET", "/api/estresse"), "estresse"), "mbTestados") != "0", 20));
            Estresse.Fim = DateTime.Now.AddSeconds(-1);
            Estresse.VerificarSeguranca(null, null, null);
            Assert.Equal("Tempo do teste concluído.", Js.S(D(Rota("GET", "/api/estresse"), "estresse"), "motivoFim"));
            Assert.True(Js.B(Rota("POST", "/api/estresse/iniciar", "{\"tipo\":\"gpu\",\"segundos\":60}"), "ok"));
            System.Threading.Thread.Sleep(500);
            string testados = Js.S(D(Rota("GET", "/api/estresse"), "estresse"), "mbTestados");
            System.Threading.Thread.Sleep(1000);
            IDictionary<string, object> novo = D(Rota("GET", "/api/estresse"), "estresse");
            Assert.True(Js.B(novo, "ativo"));
            Assert.Equal(testados, Js.S(novo, "mbTestados"));
            Rota("POST", "/api/estresse/parar");

            string sens = Ambiente.Temp("sens");
            Directory.CreateDirectory(Path.Combine(sens, "thermal_zone0"));
            File.WriteAllText(Path.Combine(sens, "thermal_zone0", "temp"), "99000\n");
            Environment.SetEnvironmentVariable("SENSORES_DIR", sens);
            try
            {
                Assert.True(Js.B(Rota("POST", "/api/estresse/iniciar", "{\"tipo\":\"cpu\",\"segundos\":60,\"intensidade\":1}"), "ok"));
                Program.Col.Atualizar();
                Estresse.VerificarSeguranca(Program.Col.UltimaCpuTemp, Program.Col.UltimaGpuNucleo, Program.Col.UltimaGpuHotspot);
                Assert.StartsWith("PARADO POR SEGURAN", Js.S(D(Rota("GET", "/api/estresse"), "estresse"), "motivoFim"));
            }
            finally { Estresse.Parar("fim"); Environment.SetEnvironmentVariable("SENSORES_DIR", null); }
        }

        [Fact]
        public void Arquivos_lista_raiz_e_pasta_e_recusa_pasta_inexistente()
        {
            string pasta = Ambiente.Temp("arq");
            File.WriteAllText(Path.Combine(pasta, "leia.txt"), "x");
            Assert.True(Js.B(Rota("GET", "/api/arquivos"), "ok"));
            Assert.Contains("leia.txt", Servidor.Despachar("GET", "/api/arquivos?caminho=" + Uri.EscapeDataString(pasta), ""));
            Assert.Equal("Pasta nao encontrada.", Js.S(Rota("GET", "/api/arquivos?caminho=" + Uri.EscapeDataString(pasta + "/nada")), "erro"));
        }

        [Fact]
        public void Tarefa_recusa_segunda_ferramenta_e_cancela()
        {
            Assert.True(Js.B(Rota("POST", "/api/gamer/raiox"), "ok"));
            Assert.True(Js.B(Rota("GET", "/api/tarefa"), "rodando"));
            Assert.Contains("Já existe uma ferramenta", Js.S(Rota("POST", "/api/office/listar"), "erro"));
            Assert.True(Js.B(Rota("POST", "/api/tarefa/cancelar"), "ok"));
            Assert.True(Js.B(Rota("GET", "/api/tarefa"), "cancelada"));
            Assert.True(Ambiente.Esperar(() => !Tarefa.Interativa.Rodando, 20));
        }

        [Fact]
        public void Bancada_gpu_espera_a_pagina_e_guarda_a_media_das_rodadas()
        {
            Assert.Contains("/bancada-gpu/fim", Servidor.Despachar("GET", "/bancada-gpu?n=x", ""));
            string n = Js.S(Rota("POST", "/api/bancada-gpu"), "n");
            Assert.True(Bancada.Ativo);
            Assert.False(Js.B(Rota("POST", "/bancada-gpu/fim?n=outro", "rodada=1;1;1"), "ok"));
            string linhas = "renderizador=SwiftShader\nlargura=1920\naltura=1080\nlote=4\nrodada=60.00;50.00;900\nrodada=62.00;52.00;930\nrodada=64.00;54.00;960";
            Assert.True(Js.B(Rota("POST", "/bancada-gpu/fim?n=" + n, linhas), "ok"));
            Assert.False(Bancada.Ativo);
            IDictionary<string, object> r = D(Rota("GET", "/api/bancada-gpu"), "resultado");
            Assert.Equal("SwiftShader", Js.S(r, "renderizador"));
            Assert.Equal("62", Js.S(r, "fpsMedio"));
            Assert.Equal("52", Js.S(r, "p1Medio"));
            Assert.Equal(3, ((object[])r["rodadas"]).Length);
        }

        [Fact]
        public void Elevar_responde_e_rota_desconhecida_da_erro()
        {
            Assert.True(Js.B(Rota("POST", "/api/elevar"), "ok"));
            object r = Rota("GET", "/api/nada");
            Assert.False(Js.B(r, "ok"));
            Assert.Contains("Rota desconhecida", Js.S(r, "erro"));
        }

        [Fact]
        public void Coletor_monta_os_pentes_das_linhas_do_WMI()
        {
            List<Pente> ps = Program.Col.Win.Pentes;
            Assert.Equal(2, ps.Count);
            Assert.Equal(new[] { "A", "B" }, new[] { ps[0].Canal, ps[1].Canal });
            Assert.Equal(8, ps[0].CapacidadeGB);
            Assert.Equal(3200, ps[1].MTs);
            Assert.Equal(0x1A, ps[0].Tipo);
        }

        [Fact]
        public void Coletor_le_o_Event_Log_agrupa_erros_e_liga_dependencias()
        {
            if (!EventLog.SourceExists("Service Control Manager")) EventLog.CreateEventSource("Service Control Manager", "System");
            if (!EventLog.SourceExists("AppTeste")) EventLog.CreateEventSource("AppTeste", "Application");
            EventLog.WriteEvent("Service Control Manager", new EventInstance(7001, 0, EventLogEntryType.Error), "FilhoSvc", "RaizSvc");
            EventLog.WriteEntry("AppTeste", "falhou", EventLogEntryType.Error, 1000);
            EventLog.WriteEntry("AppTeste", "falhou de novo", EventLogEntryType.Error, 1000);
            EventLog.WriteEntry("AppTeste", "cuidado", EventLogEntryType.Warning, 2000);
            EventLog.WriteEntry("AppTeste", "tudo bem", EventLogEntryType.Information, 3000);
            Program.Col.LerEventos();
            object estado = Js.Parse(Program.Col.Json());
            object[] eventos = (object[])((IDictionary<string, object>)estado)["eventos"];
            object erro = Array.Find(eventos, e => Js.S(e, "fonte") == "AppTeste" && Js.S(e, "id") == "1000");
            Assert.Equal("2", Js.S(erro, "qtd"));
            Assert.Equal("falhou de novo", Js.S(erro, "mensagem"));
            Assert.Equal("aviso", Js.S(Array.Find(eventos, e => Js.S(e, "id") == "2000"), "nivel"));
            Assert.Null(Array.Find(eventos, e => Js.S(e, "id") == "3000"));
            object[] servicos = (object[])((IDictionary<string, object>)estado)["servicos"];
            object raiz = Array.Find(servicos, s => Js.S(s, "nome") == "RaizSvc");
            Assert.Equal("FilhoSvc", ((object[])((IDictionary<string, object>)raiz)["derrubou"])[0]);
            Assert.Equal("raiz", Js.S(raiz, "tipo"));
        }

        [Fact]
        public void Coletor_escolhe_a_temperatura_do_pacote_e_senao_a_maior()
        {
            string sens = Ambiente.Temp("temp");
            foreach (string[] z in new[] { new[] { "0", "acpitz", "61000" }, new[] { "1", "x86_pkg_temp", "47500" } })
            {
                Directory.CreateDirectory(Path.Combine(sens, "thermal_zone" + z[0]));
                File.WriteAllText(Path.Combine(sens, "thermal_zone" + z[0], "type"), z[1]);
                File.WriteAllText(Path.Combine(sens, "thermal_zone" + z[0], "temp"), z[2]);
            }
            Environment.SetEnvironmentVariable("SENSORES_DIR", sens);
            try
            {
                Coletor c = new Coletor();
                c.Iniciar();
                c.Atualizar();
                Assert.Equal(47.5, c.UltimaCpuTemp);
                File.WriteAllText(Path.Combine(sens, "thermal_zone1", "type"), "cpu_zone");
                c = new Coletor();
                c.Iniciar();
                c.Atualizar();
                Assert.Equal(61, c.UltimaCpuTemp);
                Assert.Null(c.UltimaGpuNucleo);
            }
            finally { Environment.SetEnvironmentVariable("SENSORES_DIR", null); }
        }
    }
}
