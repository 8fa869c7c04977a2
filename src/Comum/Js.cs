using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace Comum
{
    /// <summary>Lê JSON (JavaScriptSerializer): objeto vira Dictionary, lista vira object[].</summary>
    internal static class Js
    {
        public static object Parse(string json)
        {
            JavaScriptSerializer s = new JavaScriptSerializer();
            s.MaxJsonLength = int.MaxValue;
            return s.DeserializeObject(json);
        }

        static object Valor(object obj, string chave)
        {
            IDictionary<string, object> d = obj as IDictionary<string, object>;
            object v;
            if (d == null || chave == null || !d.TryGetValue(chave, out v)) return null;
            return v;
        }

        public static string S(object obj, string chave)
        {
            object v = Valor(obj, chave);
            if (v == null) return null;
            if (v is string) return (string)v;
            if (v is bool) return (bool)v ? "true" : "false";
            return Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
        }

        public static bool B(object obj, string chave)
        {
            object v = Valor(obj, chave);
            if (v is bool) return (bool)v;
            string s = v as string;
            return s != null && (s == "true" || s == "1");
        }
    }
}
