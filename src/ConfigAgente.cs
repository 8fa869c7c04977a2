using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Comum;

namespace MonitorPC
{
    /// <summary>Configuração do agente de suporte remoto (agente.json).</summary>
    internal class ConfigAgente
    {
        public string Servidor = string.Empty;
        public string Chave = string.Empty;
        public string Nome = string.Empty;
        public string Grupo = string.Empty;
        public bool PermitirNaoSupervisionado;
        public bool Ativo = true;
        public string Id = string.Empty;
        public string Slug = string.Empty;
        public string Token = string.Empty;

        static string Arquivo
        {
            get { return Path.Combine(Gerenciado.EstaInstalado ? Gerenciado.PastaDadosGerenciada : Program.PastaDados, "agente.json"); }
        }

        public static ConfigAgente Carregar()
        {
            ConfigAgente c = new ConfigAgente();
            c.Servidor = Gerenciado.ServidorEmbutido ?? string.Empty;
            c.Chave = Gerenciado.ChaveEmbutida ?? string.Empty;
            c.Slug = Gerenciado.SlugEmbutido ?? string.Empty;
            c.Nome = Environment.MachineName;
            bool lido = true;
            try
            {
                if (File.Exists(Arquivo))
                {
                    object j = Js.Parse(File.ReadAllText(Arquivo, Encoding.UTF8));
                    c.Servidor = Js.S(j, "servidor") ?? c.Servidor;
                    c.Chave = Js.S(j, "chave") ?? c.Chave;
                    c.Nome = Js.S(j, "nome") ?? c.Nome;
                    c.Grupo = Js.S(j, "grupo") ?? c.Grupo;
                    c.PermitirNaoSupervisionado = Js.B(j, "naoSupervisionado");
                    c.Ativo = Js.S(j, "ativo") == null || Js.B(j, "ativo");
                    c.Id = Js.S(j, "id") ?? c.Id;
                    c.Slug = Js.S(j, "slug") ?? c.Slug;
                    c.Token = Js.S(j, "token") ?? c.Token;
                }
            }
            catch { lido = false; }
            if (string.IsNullOrEmpty(c.Id))
            {
                c.Id = Gerenciado.IdEstavel() ?? Guid.NewGuid().ToString("N").Substring(0, 16);
                if (lido) c.Salvar();   // arquivo que nao deu para ler agora fica como esta
            }
            return c;
        }

        public void Salvar()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(Arquivo)));
                File.WriteAllText(Arquivo, Jw.Obj(
                    Jw.PS("servidor", Servidor), Jw.PS("chave", Chave), Jw.PS("nome", Nome), Jw.PS("grupo", Grupo),
                    Jw.PB("naoSupervisionado", PermitirNaoSupervisionado), Jw.PB("ativo", Ativo),
                    Jw.PS("id", Id), Jw.PS("slug", Slug), Jw.PS("token", Token)), new UTF8Encoding(false));
            }
            catch { }
        }

        /// <summary>Endereço completo de uma rota do servidor de suporte.</summary>
        public string Url(string caminho)
        {
            string b = (Servidor ?? string.Empty).Trim().TrimEnd('/');
            if (b.IndexOf("://", StringComparison.Ordinal) < 0) b = "http://" + b;
            return b + caminho;
        }

        /// <summary>Código de empresa no nome do instalador: "PCVitalis_Setup_ABC123 (2).exe" -> "ABC123"; "" sem código.</summary>
        public static string CodigoDoNome(string nome)
        {
            if (string.IsNullOrEmpty(nome)) return string.Empty;
            const string PREFIXO = "PCVitalis_Setup_";
            int i = nome.LastIndexOf(PREFIXO, StringComparison.OrdinalIgnoreCase);
            if (i < 0) return string.Empty;
            string c = nome.Substring(i + PREFIXO.Length).Trim();
            if (c.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) c = c.Substring(0, c.Length - 4);
            c = Regex.Replace(c, @"\s*\(\d+\)$", string.Empty);
            return Regex.IsMatch(c, "^[A-Za-z0-9-]+$") ? c.ToUpperInvariant() : string.Empty;
        }

        public static string CodigoDoArquivo()
        {
            return CodigoDoNome(Path.GetFileName(Gerenciado.ExeAtual));
        }
    }
}
