using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using MonitorPC;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PCVitalis.Tests
{
    /// <summary>O que o Program.Iniciar prepararia: pasta de dados temporária e o coletor carregado do stand-in de WMI.</summary>
    static class Ambiente
    {
        public static readonly string Pasta = Path.GetDirectoryName(typeof(Ambiente).Assembly.Location);
        static readonly object _trava = new object();
        static bool _pronto;

        public static void Preparar()
        {
            lock (_trava)
            {
                if (_pronto) return;
                _pronto = true;
                Program.IsAdmin = true;
                Program.PastaDados = Temp("dados");
                Environment.SetEnvironmentVariable("WMI_DADOS", Path.Combine(Pasta, "wmi"));
                Program.Col = new Coletor();
                Program.Col.Win.PastaDados = Program.PastaDados;
                Program.Col.Iniciar();
                Program.Col.CarregarInfoWindows();
                Program.Col.AtualizarLentoWmi();
            }
        }

        public static string Temp(string nome)
        {
            string d = Path.Combine(Path.GetTempPath(), "pcv_teste_" + nome + "_" + Guid.NewGuid().ToString("N").Substring(0, 6));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>Roda uma ferramenta pela rota do painel e espera o fim; devolve o GET /api/tarefa final.</summary>
        public static object Ferramenta(string caminho, string corpo)
        {
            Preparar();
            string r = Servidor.Despachar("POST", caminho, corpo ?? "{}");
            Assert.True(Comum.Js.B(Comum.Js.Parse(r), "ok"), r);
            for (int i = 0; i < 600 && Tarefa.Interativa.Rodando; i++) Thread.Sleep(100);
            Assert.False(Tarefa.Interativa.Rodando, "a ferramenta nao terminou");
            return Comum.Js.Parse(Servidor.Despachar("GET", "/api/tarefa", ""));
        }

        public static IDictionary<string, object> Resultado(object tarefa)
        {
            return (IDictionary<string, object>)((IDictionary<string, object>)tarefa)["resultado"];
        }

        public static string Linhas(object tarefa)
        {
            return string.Join("\n", Array.ConvertAll((object[])((IDictionary<string, object>)tarefa)["linhas"], o => (string)o));
        }

        public static bool Esperar(Func<bool> condicao, int segundos)
        {
            for (int i = 0; i < segundos * 10; i++) { if (condicao()) return true; Thread.Sleep(100); }
            return condicao();
        }
    }
}
