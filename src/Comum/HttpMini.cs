using System;
using System.IO;
using System.Net;
using System.Text;

namespace Comum
{
    /// <summary>HTTP mínimo do agente (HttpWebRequest), com os cabeçalhos X-Chave, X-Token e X-Nome.</summary>
    internal static class HttpMini
    {
        static HttpWebRequest Novo(string url, string metodo, string chave, string token, string nome, int timeoutMs)
        {
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
            r.Method = metodo;
            r.Timeout = timeoutMs;
            r.ReadWriteTimeout = timeoutMs;
            if (!string.IsNullOrEmpty(chave)) r.Headers["X-Chave"] = chave;
            if (!string.IsNullOrEmpty(token)) r.Headers["X-Token"] = token;
            if (!string.IsNullOrEmpty(nome)) r.Headers["X-Nome"] = Uri.EscapeDataString(nome);
            return r;
        }

        static string Erro(Exception ex)
        {
            WebException we = ex as WebException;
            if (we != null && we.Response is HttpWebResponse)
                using (we.Response) return "HTTP " + (int)((HttpWebResponse)we.Response).StatusCode;
            return ex.Message;
        }

        public static bool PostStream(string url, Stream dados, long tamanho, string chave, string token, string nome, out string erro)
        {
            erro = null;
            try
            {
                HttpWebRequest r = Novo(url, "POST", chave, token, nome, 600000);
                r.ContentType = "application/octet-stream";
                r.ContentLength = tamanho;
                r.AllowWriteStreamBuffering = false;
                using (Stream s = r.GetRequestStream()) dados.CopyTo(s);
                using (HttpWebResponse resp = (HttpWebResponse)r.GetResponse()) { }
                return true;
            }
            catch (Exception ex) { erro = Erro(ex); return false; }
        }

        public static bool GetToStream(string url, Stream destino, string chave, string token, out string erro)
        {
            erro = null;
            try
            {
                HttpWebRequest r = Novo(url, "GET", chave, token, null, 600000);
                using (HttpWebResponse resp = (HttpWebResponse)r.GetResponse())
                using (Stream s = resp.GetResponseStream()) s.CopyTo(destino);
                return true;
            }
            catch (Exception ex) { erro = Erro(ex); return false; }
        }

        public static string PostJson(string url, string json, string chave, int timeoutMs, out string erro)
        {
            byte[] r = Post(url, Encoding.UTF8.GetBytes(json ?? string.Empty), "application/json; charset=utf-8", chave, timeoutMs, out erro);
            return r == null ? null : Encoding.UTF8.GetString(r);
        }

        public static byte[] Post(string url, byte[] corpo, string contentType, string chave, int timeoutMs, out string erro)
        {
            erro = null;
            try
            {
                HttpWebRequest r = Novo(url, "POST", chave, null, null, timeoutMs);
                r.ContentType = contentType;
                r.ContentLength = corpo.Length;
                using (Stream s = r.GetRequestStream()) s.Write(corpo, 0, corpo.Length);
                using (HttpWebResponse resp = (HttpWebResponse)r.GetResponse())
                using (Stream s = resp.GetResponseStream())
                using (MemoryStream ms = new MemoryStream())
                {
                    s.CopyTo(ms);
                    return ms.ToArray();
                }
            }
            catch (Exception ex) { erro = Erro(ex); return null; }
        }
    }
}
