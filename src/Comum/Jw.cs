using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Comum
{
    /// <summary>Escreve JSON à mão: objetos, listas, textos e números (cultura invariante).</summary>
    internal class Jw
    {
        public static string Obj(params string[] pares)
        {
            List<string> l = new List<string>();
            foreach (string p in pares) if (p != null) l.Add(p);
            return "{" + string.Join(",", l.ToArray()) + "}";
        }

        public static string Arr(IEnumerable<string> itens)
        {
            List<string> l = new List<string>();
            if (itens != null) foreach (string i in itens) l.Add(i ?? "null");
            return "[" + string.Join(",", l.ToArray()) + "]";
        }

        public static string Str(string s)
        {
            if (s == null) return "null";
            StringBuilder sb = new StringBuilder(s.Length + 2);
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20 || c == '\u2028' || c == '\u2029') sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
            return sb.ToString();
        }

        public static string P(string nome, string jsonCru) { return Str(nome) + ":" + (jsonCru ?? "null"); }
        public static string PS(string nome, string valor) { return P(nome, Str(valor)); }
        public static string PB(string nome, bool valor) { return P(nome, valor ? "true" : "false"); }

        public static string PN(string nome, double? valor)
        {
            if (!valor.HasValue || double.IsNaN(valor.Value) || double.IsInfinity(valor.Value)) return P(nome, "null");
            return P(nome, valor.Value.ToString("R", CultureInfo.InvariantCulture));
        }
    }
}
