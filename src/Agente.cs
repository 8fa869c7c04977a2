using System;
using System.Collections.Generic;
using System.Threading;
using System.Web.Script.Serialization;
using Comum;

namespace MonitorPC
{
    /// <summary>
    /// Agente de suporte remoto: registra a máquina no servidor, manda um pulso a cada 5 s, executa
    /// os comandos que o técnico deixou e devolve cada resultado.
    /// </summary>
    internal static class Agente
    {
        public static ConfigAgente Cfg;
        static Thread _laco;
        static volatile bool _conectado;
        static volatile string _erro;

        public static void Iniciar()
        {
            Cfg = ConfigAgente.Carregar();
            if (_laco != null) return;
            _laco = new Thread(delegate ()
            {
                while (true)
                {
                    try { Ciclo(); }
                    catch (Exception ex) { _conectado = false; _erro = ex.Message; }
                    Thread.Sleep(5000);
                }
            });
            _laco.IsBackground = true;
            _laco.Start();
        }

        public static string Descricao()
        {
            ConfigAgente c = Cfg;
            if (c == null || !c.Ativo || string.IsNullOrEmpty(c.Servidor)) return "Suporte remoto desligado.";
            if (_conectado) return "Suporte remoto conectado a " + c.Servidor + ".";
            return "Suporte remoto sem conexao com " + c.Servidor + (string.IsNullOrEmpty(_erro) ? "." : ": " + _erro);
        }

        /// <summary>Grava a configuração nova; servidor, chave, nome, grupo ou o modo sem supervisao diferentes pedem um novo registro.</summary>
        public static void Reconfigurar(ConfigAgente cfg)
        {
            ConfigAgente ant = Cfg;
            if (ant == null || ant.Servidor != cfg.Servidor || ant.Chave != cfg.Chave || ant.Nome != cfg.Nome ||
                ant.Grupo != cfg.Grupo || ant.PermitirNaoSupervisionado != cfg.PermitirNaoSupervisionado)
            {
                cfg.Token = string.Empty;
                _conectado = false;
                _erro = null;
            }
            cfg.Salvar();
            Cfg = cfg;
        }

        static void Ciclo()
        {
            ConfigAgente cfg = Cfg;
            if (cfg == null || !cfg.Ativo || string.IsNullOrEmpty(cfg.Servidor)) { _conectado = false; return; }
            string erro;
            if (string.IsNullOrEmpty(cfg.Token))
            {
                string r = HttpMini.PostJson(cfg.Url("/api/agente/registrar"), Jw.Obj(
                    Jw.PS("id", cfg.Id), Jw.PS("nome", cfg.Nome), Jw.PS("grupo", cfg.Grupo), Jw.PS("chave", cfg.Chave),
                    Jw.PS("slug", cfg.Slug), Jw.PS("versao", Program.Versao), Jw.PB("naoSupervisionado", cfg.PermitirNaoSupervisionado)),
                    cfg.Chave, 15000, out erro);
                if (r == null) { Falhou(erro); return; }
                object j = Js.Parse(r);
                if (!Js.B(j, "ok") || string.IsNullOrEmpty(Js.S(j, "token"))) { Falhou(Js.S(j, "erro") ?? "registro recusado"); return; }
                cfg.Token = Js.S(j, "token");
                if (cfg == Cfg) cfg.Salvar();
            }
            string resp = HttpMini.PostJson(cfg.Url("/api/agente/pulso"), Jw.Obj(
                Jw.PS("id", cfg.Id), Jw.PS("token", cfg.Token), Jw.PB("remoto", Remoto.Ativo)), cfg.Chave, 15000, out erro);
            if (resp == null)
            {
                // token que o servidor não conhece mais: registra de novo no próximo ciclo
                if (erro == "HTTP 401" && cfg == Cfg) { cfg.Token = string.Empty; cfg.Salvar(); }
                Falhou(erro);
                return;
            }
            _conectado = true;
            _erro = null;
            IDictionary<string, object> p = Js.Parse(resp) as IDictionary<string, object>;
            object lista;
            if (p == null || !p.TryGetValue("comandos", out lista) || !(lista is object[])) return;
            foreach (object c in (object[])lista)
            {
                string resultado;
                try { resultado = Executar(c); }
                catch (Exception ex) { resultado = Jw.Obj(Jw.PB("ok", false), Jw.PS("erro", ex.Message)); }
                HttpMini.PostJson(cfg.Url("/api/agente/resposta"), Jw.Obj(
                    Jw.PS("id", cfg.Id), Jw.PS("token", cfg.Token), Jw.PS("comando", Js.S(c, "id")), Jw.P("resultado", resultado)),
                    cfg.Chave, 15000, out erro);
            }
        }

        static void Falhou(string erro)
        {
            _conectado = false;
            _erro = erro ?? "falha";
        }

        /// <summary>Executa um comando do técnico; fora de uma sessão autorizada só "sessao" é aceito.</summary>
        static string Executar(object c)
        {
            string tipo = Js.S(c, "tipo");
            if (tipo == "sessao")
            {
                string recusa = Remoto.Pedir(Js.S(c, "tecnico"));
                return Jw.Obj(Jw.PB("ok", recusa == null), Jw.PS("erro", recusa), recusa == null ? Jw.PS("modo", Remoto.Modo) : null);
            }
            if (!Remoto.Ativo) return Jw.Obj(Jw.PB("ok", false), Jw.PS("erro", "Sem sessao remota autorizada nesta maquina."));
            switch (tipo)
            {
                case "fim":
                    Remoto.Parar("Sessao encerrada pelo tecnico.");
                    return Jw.Obj(Jw.PB("ok", true));
                case "api":
                    {
                        IDictionary<string, object> d = c as IDictionary<string, object>;
                        object corpo = null;
                        if (d != null) d.TryGetValue("corpo", out corpo);
                        string texto = corpo as string ?? (corpo == null ? string.Empty : new JavaScriptSerializer().Serialize(corpo));
                        return Servidor.Despachar(Js.S(c, "metodo") ?? "GET", Js.S(c, "caminho"), texto);
                    }
                case "baixar":
                    return Transfer.Baixar(Js.S(c, "caminho"), Js.S(c, "token"));
                case "subir":
                    return Transfer.Subir(Js.S(c, "pasta"), Js.S(c, "nome"), Js.S(c, "token"));
                case "atualizar":
                    Gerenciado.BaixarEAtualizar(Js.S(c, "url"));
                    return Jw.Obj(Jw.PB("ok", true));
            }
            return Jw.Obj(Jw.PB("ok", false), Jw.PS("erro", "Comando desconhecido: " + tipo));
        }
    }
}
