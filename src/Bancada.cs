using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;

namespace MonitorPC
{
    /// <summary>
    /// Bancada da placa de vídeo: abre a página /bancada-gpu no navegador, que roda a cena em WebGL2
    /// e devolve as rodadas por POST em /bancada-gpu/fim; aqui ficam o pedido em curso e o último resultado.
    /// </summary>
    internal static class Bancada
    {
        static readonly object _trava = new object();
        static string _nonce;
        static DateTime _inicio;
        static string _resultado = "null";

        /// <summary>Uma medição espera a página (vale por 3 minutos).</summary>
        public static bool Ativo
        {
            get { lock (_trava) return _nonce != null && (DateTime.Now - _inicio).TotalMinutes < 3; }
        }

        public static string IniciarGpu()
        {
            string n = Guid.NewGuid().ToString("N").Substring(0, 12);
            lock (_trava) { _nonce = n; _inicio = DateTime.Now; }
            try { Process.Start("http://127.0.0.1:" + Program.Port + "/bancada-gpu?n=" + n + "&w=1920&h=1080"); } catch { }
            return n;
        }

        /// <summary>Linhas da página: renderizador=, largura=, altura=, lote=, rodada=fps;p1;quadros, erro=.</summary>
        public static bool Receber(string n, string corpo)
        {
            lock (_trava)
            {
                if (_nonce == null || n != _nonce) return false;
                _nonce = null;
            }
            string renderizador = null, erro = null;
            double? largura = null, altura = null, lote = null;
            List<string> rodadas = new List<string>();
            double somaFps = 0, somaP1 = 0;
            foreach (string linha in (corpo ?? string.Empty).Split('\n'))
            {
                int i = linha.IndexOf('=');
                if (i <= 0) continue;
                string k = linha.Substring(0, i).Trim(), v = linha.Substring(i + 1).Trim();
                switch (k)
                {
                    case "renderizador": renderizador = v; break;
                    case "erro": erro = v; break;
                    case "largura": largura = Num(v); break;
                    case "altura": altura = Num(v); break;
                    case "lote": lote = Num(v); break;
                    case "rodada":
                        string[] p = v.Split(';');
                        if (p.Length < 3) break;
                        double fps = Num(p[0]) ?? 0, p1 = Num(p[1]) ?? 0;
                        somaFps += fps; somaP1 += p1;
                        rodadas.Add(J.Obj(J.PN("fps", fps), J.PN("p1", p1), J.PN("quadros", Num(p[2]))));
                        break;
                }
            }
            int qtd = rodadas.Count;
            _resultado = J.Obj(
                J.PS("quando", DateTime.Now.ToString("o")),
                J.PS("renderizador", renderizador),
                J.PN("largura", largura), J.PN("altura", altura), J.PN("lote", lote),
                J.P("rodadas", J.Arr(rodadas)),
                J.PN("fpsMedio", qtd > 0 ? (double?)Math.Round(somaFps / qtd, 1) : null),
                J.PN("p1Medio", qtd > 0 ? (double?)Math.Round(somaP1 / qtd, 1) : null),
                J.PS("erro", erro));
            return true;
        }

        static double? Num(string s)
        {
            double v;
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? (double?)v : null;
        }

        public static string Json()
        {
            return J.Obj(J.PB("ok", true), J.PB("ativo", Ativo), J.P("resultado", _resultado));
        }
    }
}
