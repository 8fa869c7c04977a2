using System;
using System.Collections.Generic;
using System.Management;

namespace MonitorPC
{
    /// <summary>Consultas WMI que devolvem uma lista de dicionários (vazia em qualquer erro).</summary>
    internal static class Wmi
    {
        public static List<Dictionary<string, object>> Query(string escopo, string wql)
        {
            List<Dictionary<string, object>> r = new List<Dictionary<string, object>>();
            try
            {
                using (ManagementObjectSearcher s = new ManagementObjectSearcher(escopo, wql))
                using (ManagementObjectCollection col = s.Get())
                {
                    foreach (ManagementBaseObject o in col)
                    {
                        Dictionary<string, object> d = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                        try { foreach (PropertyData p in o.Properties) d[p.Name] = p.Value; } catch { }
                        r.Add(d);
                        o.Dispose();
                    }
                }
            }
            catch { }
            return r;
        }

        public static List<Dictionary<string, object>> Cim(string wql)
        {
            return Query(@"\\.\root\cimv2", wql);
        }

        public static string S(Dictionary<string, object> d, string nome)
        {
            object v;
            if (d == null || !d.TryGetValue(nome, out v) || v == null) return null;
            return Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
