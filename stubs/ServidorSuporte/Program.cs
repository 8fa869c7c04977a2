// Stand-in do servidor de suporte remoto do PCVitalis: console simples, so para testes locais.
// Nao e o servidor real; guarda tudo em memoria e atende as rotas do agente e do tecnico.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace ServidorSuporte
{
    static class Program
    {
        class Agente
        {
            public string Token, Nome, Grupo;
            public DateTime Visto;
        }

        class Arquivo
        {
            public string Nome;
            public byte[] Dados;
        }

        static readonly object trava = new object();
        static readonly Dictionary<string, Agente> agentes = new Dictionary<string, Agente>();
        static readonly Dictionary<string, List<string>> filas = new Dictionary<string, List<string>>();
        static readonly Dictionary<string, string> respostas = new Dictionary<string, string>();
        static readonly Dictionary<string, Arquivo> doAgente = new Dictionary<string, Arquivo>();
        static readonly Dictionary<string, byte[]> doTecnico = new Dictionary<string, byte[]>();
        static readonly Dictionary<string, string> empresas = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        static int proximoComando;

        static int Main(string[] args)
        {
            int porta;
            if (args.Length < 1 || !int.TryParse(args[0], out porta))
            {
                Console.Error.WriteLine("Uso: ServidorSuporte.exe PORTA [--empresa CODIGO=Nome]...");
                return 2;
            }
            for (int i = 1; i < args.Length; i++)
            {
                int igual = i + 1 < args.Length ? args[i + 1].IndexOf('=') : -1;
                if (args[i] != "--empresa" || igual <= 0)
                {
                    Console.Error.WriteLine("Argumento invalido: " + args[i]);
                    return 2;
                }
                empresas[args[i + 1].Substring(0, igual)] = args[i + 1].Substring(igual + 1);
                i++;
            }

            string prefixo = "http://127.0.0.1:" + porta + "/";
            HttpListener ouvinte = new HttpListener();
            ouvinte.Prefixes.Add(prefixo);
            ouvinte.Start();
            Console.WriteLine("Servidor de suporte (stand-in) em " + prefixo);
            Console.Out.Flush();
            while (true)
            {
                HttpListenerContext ctx = ouvinte.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Atender(ctx));
            }
        }

        static void Atender(HttpListenerContext ctx)
        {
            HttpListenerRequest req = ctx.Request;
            HttpListenerResponse resp = ctx.Response;
            try
            {
                Console.WriteLine(req.HttpMethod + " " + req.Url.AbsolutePath);
                Console.Out.Flush();
                byte[] corpo;
                using (MemoryStream ms = new MemoryStream())
                {
                    req.InputStream.CopyTo(ms);
                    corpo = ms.ToArray();
                }
                lock (trava)
                {
                    Rotear(req, resp, corpo);
                }
            }
            catch (Exception ex)
            {
                try { Responder(resp, 500, Obj("ok", false, "erro", ex.Message)); }
                catch { }
            }
            finally
            {
                try { resp.Close(); }
                catch { }
            }
        }

        static void Rotear(HttpListenerRequest req, HttpListenerResponse resp, byte[] corpo)
        {
            string rota = req.HttpMethod + " " + req.Url.AbsolutePath.TrimEnd('/');
            string token = req.QueryString["token"];
            Dictionary<string, object> j = null;
            if (req.HttpMethod == "POST" && rota.StartsWith("POST /api/agente/", StringComparison.Ordinal) && !rota.Contains("/fs/"))
                j = Ler(corpo);

            if (rota == "POST /api/agente/registrar")
            {
                string id = Texto(j, "id");
                if (string.IsNullOrEmpty(id)) { Responder(resp, 200, Obj("ok", false, "erro", "id ausente")); return; }
                Agente a = new Agente { Token = NovoToken(), Nome = Texto(j, "nome"), Grupo = Texto(j, "grupo"), Visto = DateTime.UtcNow };
                agentes[id] = a;
                Responder(resp, 200, Obj("ok", true, "token", a.Token));
            }
            else if (rota == "POST /api/agente/pulso" || rota == "POST /api/agente/resposta")
            {
                Agente a;
                string id = Texto(j, "id");
                if (id == null || !agentes.TryGetValue(id, out a) || a.Token != Texto(j, "token"))
                {
                    Responder(resp, 401, Obj("ok", false, "erro", "token invalido"));
                    return;
                }
                a.Visto = DateTime.UtcNow;
                if (rota.EndsWith("/resposta", StringComparison.Ordinal))
                {
                    object resultado;
                    string comando = Texto(j, "comando");
                    if (comando == null) { Responder(resp, 200, Obj("ok", false, "erro", "comando ausente")); return; }
                    j.TryGetValue("resultado", out resultado);
                    respostas[comando] = Serializador().Serialize(resultado);
                    Responder(resp, 200, Obj("ok", true));
                    return;
                }
                List<string> fila;
                string lista = filas.TryGetValue(id, out fila) ? string.Join(",", fila) : "";
                filas.Remove(id);
                Responder(resp, 200, "{\"ok\":true,\"comandos\":[" + lista + "]}");
            }
            else if (rota == "POST /api/agente/adesao")
            {
                string nome;
                string codigo = Texto(j, "codigo");
                if (codigo != null && empresas.TryGetValue(codigo.Trim(), out nome))
                    Responder(resp, 200, Obj("ok", true, "empresa", nome));
                else
                    Responder(resp, 200, Obj("ok", false, "erro", "codigo nao encontrado"));
            }
            else if (rota == "POST /api/agente/fs/push" && token != null)
            {
                string nome = req.Headers["X-Nome"];
                doAgente[token] = new Arquivo { Nome = nome == null ? null : Uri.UnescapeDataString(nome), Dados = corpo };
                Responder(resp, 200, Obj("ok", true));
            }
            else if ((rota == "GET /api/agente/fs/pull" || rota == "POST /api/agente/fs/pull") && token != null)
            {
                byte[] dados;
                if (doTecnico.TryGetValue(token, out dados)) EnviarArquivo(resp, dados, null);
                else Responder(resp, 404, Obj("ok", false, "erro", "arquivo nao encontrado"));
            }
            else if (rota == "POST /tecnico/comando" && req.QueryString["agente"] != null)
            {
                string texto = Encoding.UTF8.GetString(corpo).Trim();
                if (!(Serializador().DeserializeObject(texto) is Dictionary<string, object>))
                {
                    Responder(resp, 400, Obj("ok", false, "erro", "o comando deve ser um objeto JSON"));
                    return;
                }
                string idComando = "c" + (++proximoComando);
                string resto = texto.Substring(1).TrimStart();
                string comando = "{\"id\":" + Json(idComando) + (resto.StartsWith("}", StringComparison.Ordinal) ? "" : ",") + resto;
                string agente = req.QueryString["agente"];
                List<string> fila;
                if (!filas.TryGetValue(agente, out fila)) filas[agente] = fila = new List<string>();
                fila.Add(comando);
                Responder(resp, 200, Obj("ok", true, "id", idComando));
            }
            else if (rota == "GET /tecnico/resposta")
            {
                string resultado;
                bool pronto = respostas.TryGetValue(req.QueryString["id"] ?? "", out resultado);
                Responder(resp, 200, pronto ? "{\"ok\":true,\"pronto\":true,\"resultado\":" + resultado + "}" : Obj("ok", true, "pronto", false));
            }
            else if (rota == "POST /tecnico/arquivo" && token != null)
            {
                doTecnico[token] = corpo;
                Responder(resp, 200, "{\"ok\":true,\"bytes\":" + corpo.Length + "}");
            }
            else if (rota == "GET /tecnico/arquivo" && token != null)
            {
                Arquivo arq;
                if (doAgente.TryGetValue(token, out arq)) EnviarArquivo(resp, arq.Dados, arq.Nome);
                else Responder(resp, 404, Obj("ok", false, "erro", "arquivo nao encontrado"));
            }
            else if (rota == "GET /tecnico/agentes")
            {
                List<string> itens = new List<string>();
                foreach (KeyValuePair<string, Agente> par in agentes)
                    itens.Add(Obj("id", par.Key, "nome", par.Value.Nome, "grupo", par.Value.Grupo, "visto", par.Value.Visto.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture)));
                Responder(resp, 200, "{\"ok\":true,\"agentes\":[" + string.Join(",", itens) + "]}");
            }
            else
            {
                Responder(resp, 404, Obj("ok", false, "erro", "rota desconhecida"));
            }
        }

        static JavaScriptSerializer Serializador()
        {
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        }

        static Dictionary<string, object> Ler(byte[] corpo)
        {
            string texto = Encoding.UTF8.GetString(corpo).Trim();
            Dictionary<string, object> j = texto.Length == 0 ? null : Serializador().DeserializeObject(texto) as Dictionary<string, object>;
            return j ?? new Dictionary<string, object>();
        }

        static string Texto(Dictionary<string, object> j, string chave)
        {
            object v;
            return j != null && j.TryGetValue(chave, out v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : null;
        }

        static string NovoToken()
        {
            byte[] b = new byte[16];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();
        }

        // Objeto JSON a partir de pares chave, valor (string, bool, int ou null).
        static string Obj(params object[] pares)
        {
            StringBuilder sb = new StringBuilder("{");
            for (int i = 0; i + 1 < pares.Length; i += 2)
            {
                object v = pares[i + 1];
                string valor = v == null ? "null" : v is bool ? ((bool)v ? "true" : "false") : v is int ? v.ToString() : Json((string)v);
                sb.Append(i == 0 ? "" : ",").Append(Json((string)pares[i])).Append(':').Append(valor);
            }
            return sb.Append('}').ToString();
        }

        static string Json(string s)
        {
            StringBuilder sb = new StringBuilder("\"");
            foreach (char c in s)
            {
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c == '\n') sb.Append("\\n");
                else if (c == '\r') sb.Append("\\r");
                else if (c == '\t') sb.Append("\\t");
                else if (c < 0x20 || c == '\u2028' || c == '\u2029') sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            }
            return sb.Append('"').ToString();
        }

        static void Responder(HttpListenerResponse resp, int status, string json)
        {
            byte[] b = Encoding.UTF8.GetBytes(json);
            resp.StatusCode = status;
            resp.ContentType = "application/json; charset=utf-8";
            resp.ContentLength64 = b.Length;
            resp.OutputStream.Write(b, 0, b.Length);
        }

        static void EnviarArquivo(HttpListenerResponse resp, byte[] dados, string nome)
        {
            resp.StatusCode = 200;
            resp.ContentType = "application/octet-stream";
            if (nome != null) resp.Headers["X-Nome"] = Uri.EscapeDataString(nome);
            resp.ContentLength64 = dados.Length;
            resp.OutputStream.Write(dados, 0, dados.Length);
        }
    }
}
