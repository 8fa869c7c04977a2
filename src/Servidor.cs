using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Comum;

namespace MonitorPC
{
    /// <summary>
    /// Servidor HTTP do painel local (só 127.0.0.1). As mesmas rotas atendem o técnico remoto,
    /// pelo comando "api" do agente (Despachar).
    /// </summary>
    internal static class Servidor
    {
        static HttpListener _ouvinte;

        /// <summary>Escuta na primeira porta livre entre "de" e "ate"; devolve a porta, ou 0.</summary>
        public static int Iniciar(int de, int ate)
        {
            for (int p = de; p <= ate; p++)
            {
                HttpListener l = new HttpListener();
                try
                {
                    l.Prefixes.Add("http://127.0.0.1:" + p + "/");
                    l.Start();
                }
                catch
                {
                    try { l.Close(); } catch { }
                    continue;
                }
                _ouvinte = l;
                Thread t = new Thread(Ouvir);
                t.IsBackground = true;
                t.Start();
                return p;
            }
            return 0;
        }

        static void Ouvir()
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = _ouvinte.GetContext(); }
                catch { if (!_ouvinte.IsListening) return; continue; }
                ThreadPool.QueueUserWorkItem(Atender, ctx);
            }
        }

        static void Atender(object o)
        {
            HttpListenerContext ctx = (HttpListenerContext)o;
            try
            {
                string corpo;
                using (StreamReader r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) corpo = r.ReadToEnd();
                int status = 403;
                string origem = ctx.Request.Headers["Origin"];
                string resp = origem != null && !_ouvinte.Prefixes.Contains(origem + "/")
                    ? Erro("Pedido de outra origem recusado.")
                    : Rotear(ctx.Request.HttpMethod, ctx.Request.RawUrl, corpo, out status);
                byte[] b = Encoding.UTF8.GetBytes(resp);
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = resp.StartsWith("<") ? "text/html; charset=utf-8" : "application/json; charset=utf-8";
                ctx.Response.Headers["Cache-Control"] = "no-store";
                ctx.Response.ContentLength64 = b.Length;
                ctx.Response.OutputStream.Write(b, 0, b.Length);
            }
            catch { }
            finally { try { ctx.Response.Close(); } catch { } }
        }

        /// <summary>Responde uma rota do painel (usado pelo servidor local e pelo comando "api" do agente).</summary>
        public static string Despachar(string metodo, string caminho, string corpo)
        {
            int status;
            return Rotear(metodo, caminho, corpo, out status);
        }

        static string Ok() { return Jw.Obj(Jw.PB("ok", true)); }
        static string Erro(string erro) { return Jw.Obj(Jw.PB("ok", false), Jw.PS("erro", erro)); }
        static string Iniciou(string erro) { return erro == null ? Ok() : Erro(erro); }

        static Dictionary<string, string> Consulta(string q)
        {
            Dictionary<string, string> d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string par in q.Split('&'))
            {
                if (par.Length == 0) continue;
                int i = par.IndexOf('=');
                string k = i < 0 ? par : par.Substring(0, i), v = i < 0 ? string.Empty : par.Substring(i + 1);
                d[Uri.UnescapeDataString(k.Replace('+', ' '))] = Uri.UnescapeDataString(v.Replace('+', ' '));
            }
            return d;
        }

        static int Inteiro(object j, string chave, int padrao)
        {
            double v;
            return double.TryParse(Js.S(j, chave), NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? (int)v : padrao;
        }

        static string Rotear(string metodo, string caminho, string corpo, out int status)
        {
            status = 200;
            try { if (Program.Col != null) Program.Col.UltimoAcesso = DateTime.UtcNow; } catch { }
            metodo = (metodo ?? "GET").ToUpperInvariant();
            caminho = caminho ?? "/";
            int q = caminho.IndexOf('?');
            Dictionary<string, string> qs = Consulta(q < 0 ? string.Empty : caminho.Substring(q + 1));
            string rota = metodo + " " + (q < 0 ? caminho : caminho.Substring(0, q)).TrimEnd('/');
            object j = null;
            try { if (metodo == "POST" && !string.IsNullOrEmpty(corpo) && corpo.TrimStart().StartsWith("{")) j = Js.Parse(corpo); }
            catch { status = 400; return Erro("JSON invalido."); }

            try
            {
                switch (rota)
                {
                    case "GET ":
                    case "GET /index.html":
                        return PainelPagina.Html;
                    case "GET /api/estado":
                        return Program.Col != null ? Program.Col.Json() : Erro("O monitor ainda esta iniciando.");
                    case "GET /api/processos":
                        return Preparo.ListarJson();
                    case "POST /api/processos/encerrar":
                        {
                            List<string> nomes = new List<string>();
                            object[] l = j is IDictionary<string, object> && ((IDictionary<string, object>)j).ContainsKey("nomes")
                                ? ((IDictionary<string, object>)j)["nomes"] as object[] : null;
                            if (l != null) foreach (object n in l) if (n != null) nomes.Add(Convert.ToString(n));
                            return Preparo.Encerrar(nomes, Js.S(j, "confirmacao"));
                        }
                    case "GET /api/processos/ultimo":
                        return Preparo.UltimoJson;
                    case "GET /api/certificados":
                        return Certificados.EstadoJson();
                    case "POST /api/certificados/espiar":
                        {
                            string json;
                            string erro = Certificados.Espiar(Base64(Js.S(j, "arquivo")), Js.S(j, "senha"), out json);
                            return Jw.Obj(Jw.PB("ok", erro == null), Jw.PS("erro", erro), Jw.P("itens", json));
                        }
                    case "POST /api/certificados/instalar":
                        {
                            int quantos;
                            string erro = Certificados.Instalar(Base64(Js.S(j, "arquivo")), Js.S(j, "senha"), Js.B(j, "maquinaToda"), out quantos);
                            return Jw.Obj(Jw.PB("ok", erro == null), Jw.PS("erro", erro), Jw.PN("quantos", quantos));
                        }
                    case "GET /api/estresse":
                        return Jw.Obj(Jw.PB("ok", true), Jw.P("estresse", Estresse.Json()));
                    case "POST /api/estresse/iniciar":
                        {
                            string erro = Estresse.Iniciar(Js.S(j, "tipo"), Inteiro(j, "segundos", 60), Inteiro(j, "intensidade", 100));
                            return Jw.Obj(Jw.PB("ok", erro == null), Jw.PS("erro", erro), Jw.P("estresse", Estresse.Json()));
                        }
                    case "POST /api/estresse/parar":
                        Estresse.Parar("Parado por voce.");
                        return Jw.Obj(Jw.PB("ok", true), Jw.P("estresse", Estresse.Json()));
                    case "GET /api/tarefa":
                        return Tarefa.EstadoJson();
                    case "POST /api/tarefa/cancelar":
                        Tarefa.Cancelar();
                        return Ok();
                    case "POST /api/office/listar":
                        return Iniciou(Tarefa.Iniciar("office_listar", "Office: edicoes", Office.Listar));
                    case "POST /api/office/instalar":
                        {
                            string id = Js.S(j, "id"), idioma = Js.S(j, "idioma");
                            bool bits32 = Js.B(j, "bits32");
                            return Iniciou(Tarefa.Iniciar("office_instalar", "Instalar o Office", delegate { Office.Instalar(id, idioma, bits32); }));
                        }
                    case "POST /api/padroes/listar":
                        return Iniciou(Tarefa.Iniciar("padroes_listar", "Programas padrao", Padroes.Listar));
                    case "POST /api/padroes/definir":
                        {
                            string id = Js.S(j, "id"), progId = Js.S(j, "progId");
                            return Iniciou(Tarefa.Iniciar("padroes_definir", "Definir programa padrao", delegate { Padroes.Definir(id, progId); }));
                        }
                    case "POST /api/padroes/tela":
                        return Iniciou(Tarefa.Iniciar("padroes_tela", "Tela de programas padrao", Padroes.AbrirTela));
                    case "POST /api/servicos/desativar":
                    case "POST /api/servicos/atrasar":
                    case "POST /api/servicos/restaurar":
                        {
                            string interno = Js.S(j, "interno");
                            string acao = rota.Substring(rota.LastIndexOf('/') + 1);
                            return Iniciou(Tarefa.Iniciar("servicos_" + acao, "Servico: " + acao + " " + interno, delegate
                            {
                                if (acao == "desativar") ServicosFalhos.Desativar(interno);
                                else if (acao == "atrasar") ServicosFalhos.Atrasar(interno);
                                else ServicosFalhos.Restaurar(interno);
                            }));
                        }
                    case "POST /api/gamer/raiox":
                        return Iniciou(Tarefa.Iniciar("gamer_raiox", "Raio-X da memoria", Gamer.RaioX));
                    case "POST /api/gamer/aplicar":
                        return Iniciou(Tarefa.Iniciar("gamer_aplicar", "Modo Gamer: aplicar perfil", Gamer.Aplicar));
                    case "POST /api/gamer/reverter":
                        return Iniciou(Tarefa.Iniciar("gamer_reverter", "Modo Gamer: reverter", Gamer.Reverter));
                    case "POST /api/bancada-gpu":
                        return Jw.Obj(Jw.PB("ok", true), Jw.PS("n", Bancada.IniciarGpu()));
                    case "GET /api/bancada-gpu":
                        return Bancada.Json();
                    case "GET /bancada-gpu":
                        return BancadaGpuPagina.Html;
                    case "POST /bancada-gpu/fim":
                        {
                            string n;
                            qs.TryGetValue("n", out n);
                            return Jw.Obj(Jw.PB("ok", Bancada.Receber(n, corpo)));
                        }
                    case "GET /api/arquivos":
                        {
                            string c;
                            qs.TryGetValue("caminho", out c);
                            return Explorer.Listar(c);
                        }
                    case "POST /api/elevar":
                        {
                            string erro;
                            bool ok = Program.RelancarElevado(out erro);
                            return Jw.Obj(Jw.PB("ok", ok), Jw.PS("erro", erro), Jw.PB("admin", Program.IsAdmin));
                        }
                }
                status = 404;
                return Erro("Rota desconhecida: " + metodo + " " + caminho);
            }
            catch (Exception ex)
            {
                status = 500;
                return Erro(ex.Message);
            }
        }

        static byte[] Base64(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            int v = s.IndexOf("base64,", StringComparison.Ordinal);
            return Convert.FromBase64String(v >= 0 ? s.Substring(v + 7) : s);
        }
    }
}
