// Stand-in for System.Management (Windows WMI) used when PCVitalis Remoto is built and run
// off Windows (Linux + mono). It does not talk to any service: a WQL query
// "SELECT a, b FROM Classe [WHERE Prop = 'valor' | numero]" is answered from the JSON file
// <dados>/<namespace>/<Classe>.json, where <dados> is the env var WMI_DADOS (default: folder
// "wmi" beside this dll) and <namespace> is the last part of the scope (root\wmi -> wmi).
// Each file holds a JSON array of objects (one per WMI instance). Numbers come back as long
// or double, arrays of bytes (0..255) as byte[] (like SMART VendorSpecific), arrays of strings as string[].
// Missing file/folder or bad JSON -> empty collection. Only the members the program uses exist.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string escopo, consulta;

        public ManagementObjectSearcher(string query) : this(@"root\cimv2", query) { }
        public ManagementObjectSearcher(string scope, string query) { escopo = scope ?? @"root\cimv2"; consulta = query ?? ""; }

        public ManagementObjectCollection Get()
        {
            List<ManagementBaseObject> r = new List<ManagementBaseObject>();
            Match m = Regex.Match(consulta, @"^\s*SELECT\s+(.+?)\s+FROM\s+(\w+)(?:\s+WHERE\s+(.*?))?\s*;?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!m.Success) return new ManagementObjectCollection(r);
            string[] campos = m.Groups[1].Value.Trim() == "*" ? null
                : m.Groups[1].Value.Split(',').Select(c => c.Trim()).Where(c => c.Length > 0).ToArray();
            Match w = Regex.Match(m.Groups[3].Value, @"^\s*(\w+)\s*=\s*(?:'([^']*)'|""([^""]*)""|(\S+))\s*$");
            foreach (Dictionary<string, object> linha in Ler(ArquivoDe(m.Groups[2].Value)))
            {
                if (w.Success && !Igual(linha, w)) continue;
                List<PropertyData> ps = new List<PropertyData>();
                if (campos == null) foreach (KeyValuePair<string, object> kv in linha) ps.Add(new PropertyData(kv.Key, Valor(kv.Value)));
                else foreach (string c in campos)
                {
                    string chave = linha.Keys.FirstOrDefault(k => string.Equals(k, c, StringComparison.OrdinalIgnoreCase));
                    ps.Add(new PropertyData(chave ?? c, chave == null ? null : Valor(linha[chave])));
                }
                r.Add(new ManagementObject(ps));
            }
            return new ManagementObjectCollection(r);
        }

        private string ArquivoDe(string classe)
        {
            string dados = Environment.GetEnvironmentVariable("WMI_DADOS");
            if (string.IsNullOrEmpty(dados)) dados = Path.Combine(Path.GetDirectoryName(typeof(ManagementObjectSearcher).Assembly.Location) ?? ".", "wmi");
            string ns = escopo.TrimEnd('\\', '/');
            ns = ns.Substring(ns.LastIndexOfAny(new[] { '\\', '/' }) + 1).ToLowerInvariant();
            string pasta = Path.Combine(dados, ns), arq = Path.Combine(pasta, classe + ".json");
            if (File.Exists(arq) || !Directory.Exists(pasta)) return arq;
            return Directory.GetFiles(pasta, "*.json").FirstOrDefault(f =>
                string.Equals(Path.GetFileNameWithoutExtension(f), classe, StringComparison.OrdinalIgnoreCase)) ?? arq;
        }

        private static IEnumerable<Dictionary<string, object>> Ler(string arq)
        {
            try
            {
                if (!File.Exists(arq)) return new Dictionary<string, object>[0];
                JavaScriptSerializer js = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                object[] lista = js.DeserializeObject(File.ReadAllText(arq)) as object[];
                return lista == null ? new Dictionary<string, object>[0] : lista.OfType<Dictionary<string, object>>().ToArray();
            }
            catch { return new Dictionary<string, object>[0]; }
        }

        private static bool Igual(Dictionary<string, object> linha, Match w)
        {
            string chave = linha.Keys.FirstOrDefault(k => string.Equals(k, w.Groups[1].Value, StringComparison.OrdinalIgnoreCase));
            object v = chave == null ? null : Valor(linha[chave]);
            if (v == null) return false;
            if (!w.Groups[4].Success) return string.Equals(Convert.ToString(v, CultureInfo.InvariantCulture), w.Groups[2].Success ? w.Groups[2].Value : w.Groups[3].Value, StringComparison.OrdinalIgnoreCase);
            double n;
            if (v is bool) return string.Equals(v.ToString(), w.Groups[4].Value, StringComparison.OrdinalIgnoreCase);
            return (v is long || v is double) && double.TryParse(w.Groups[4].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out n) && Convert.ToDouble(v, CultureInfo.InvariantCulture) == n;
        }

        // JavaScriptSerializer gives int/long/decimal/bool/string/object[]/Dictionary.
        private static object Valor(object v)
        {
            if (v is int) return (long)(int)v;
            if (v is long) return v;
            if (v is decimal) { decimal d = (decimal)v; return d == decimal.Truncate(d) && d >= long.MinValue && d <= long.MaxValue ? (object)(long)d : (double)d; }
            object[] a = v as object[];
            if (a == null) return v;
            if (a.Length > 0 && a.All(x => x is string)) return a.Cast<string>().ToArray();
            if (a.All(x => (x is int || x is long || x is decimal) && Convert.ToDecimal(x) >= 0 && Convert.ToDecimal(x) <= 255 && Convert.ToDecimal(x) % 1 == 0))
                return a.Select(x => Convert.ToByte(x, CultureInfo.InvariantCulture)).ToArray();
            return a.Select(Valor).ToArray();
        }

        public void Dispose() { }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementBaseObject> itens;
        internal ManagementObjectCollection(List<ManagementBaseObject> l) { itens = l; }
        public int Count { get { return itens.Count; } }
        public IEnumerator GetEnumerator() { return itens.GetEnumerator(); }
        public void Dispose() { }
    }

    public class ManagementBaseObject : IDisposable
    {
        private readonly PropertyDataCollection props;
        internal ManagementBaseObject(List<PropertyData> ps) { props = new PropertyDataCollection(ps); }
        public PropertyDataCollection Properties { get { return props; } }
        public object this[string propertyName] { get { PropertyData p = props.Achar(propertyName); return p == null ? null : p.Value; } }
        public void Dispose() { }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(List<PropertyData> ps) : base(ps) { }
    }

    public class PropertyDataCollection : IEnumerable
    {
        private readonly List<PropertyData> ps;
        internal PropertyDataCollection(List<PropertyData> l) { ps = l; }
        internal PropertyData Achar(string nome) { return ps.FirstOrDefault(p => string.Equals(p.Name, nome, StringComparison.OrdinalIgnoreCase)); }
        public int Count { get { return ps.Count; } }
        public IEnumerator GetEnumerator() { return ps.GetEnumerator(); }
    }

    public class PropertyData
    {
        internal PropertyData(string nome, object valor) { Name = nome; Value = valor; }
        public string Name { get; private set; }
        public object Value { get; private set; }
    }
}
