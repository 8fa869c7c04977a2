using System;
using System.Globalization;
using System.IO;
using Comum;

namespace MonitorPC
{
    internal static class Transfer
    {
        // Envia um arquivo desta máquina para o suporte.
        public static string Baixar(string caminho, string token)
        {
            ConfigAgente cfg = Agente.Cfg;
            if (string.IsNullOrEmpty(caminho) || !File.Exists(caminho))
                return Jw.Obj(Jw.PB("ok", false), Jw.PS("erro", "arquivo nao encontrado"));

            string erro = null;
            try
            {
                FileInfo info = new FileInfo(caminho);
                using (FileStream fs = File.OpenRead(caminho))
                {
                    string url = cfg.Url("/api/agente/fs/push?token=" + Uri.EscapeDataString(token));
                    HttpMini.PostStream(url, fs, info.Length, cfg.Chave, cfg.Token, Path.GetFileName(caminho), out erro);
                }
                return Jw.Obj(
                    Jw.PB("ok", erro == null),
                    Jw.PS("erro", erro),
                    Jw.PS("nome", Path.GetFileName(caminho)));
            }
            catch (Exception ex)
            {
                return Jw.Obj(Jw.PB("ok", false), Jw.PS("erro", ex.Message));
            }
        }

        // Recebe um arquivo enviado pelo suporte e grava nesta máquina.
        public static string Subir(string pasta, string nome, string token)
        {
            ConfigAgente cfg = Agente.Cfg;
            string destino = null;
            try
            {
                string limpo = LimparNome(nome);
                if (string.IsNullOrEmpty(pasta))
                {
                    string recebidos = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "DorlaRel-Recebidos");
                    Directory.CreateDirectory(recebidos);
                    destino = CaminhoLivre(recebidos, limpo);
                }
                else if (Directory.Exists(pasta))
                {
                    destino = CaminhoLivre(pasta, limpo);
                }
                else if (Path.GetExtension(pasta).Length > 0 && Directory.Exists(Path.GetDirectoryName(pasta)))
                {
                    destino = pasta;
                }
                else
                {
                    try { Directory.CreateDirectory(pasta); }
                    catch
                    {
                        return Jw.Obj(Jw.PB("ok", false), Jw.PS("erro", "A pasta \"" + pasta + "\" nao existe nesta maquina."));
                    }
                    destino = CaminhoLivre(pasta, limpo);
                }

                string erro;
                using (FileStream fs = File.Create(destino))
                {
                    string url = cfg.Url("/api/agente/fs/pull?token=" + Uri.EscapeDataString(token));
                    bool ok = HttpMini.GetToStream(url, fs, cfg.Chave, cfg.Token, out erro);
                    if (!ok)
                    {
                        try
                        {
                            fs.Close();
                            File.Delete(destino);
                        }
                        catch { }
                        return Jw.Obj(Jw.PB("ok", false), Jw.PS("erro", erro ?? "falha"));
                    }
                }

                Program.Balao("Arquivo recebido", "O suporte enviou \"" + Path.GetFileName(destino) + "\".");
                return Jw.Obj(Jw.PB("ok", true), Jw.PS("nome", Path.GetFileName(destino)));
            }
            catch (Exception ex)
            {
                return Jw.Obj(Jw.PB("ok", false), Jw.PS("erro", ex.Message));
            }
        }

        // Só o nome do arquivo, sem caracteres inválidos
        static string LimparNome(string nome)
        {
            if (string.IsNullOrEmpty(nome)) return "arquivo";
            nome = Path.GetFileName(nome);
            foreach (char c in Path.GetInvalidFileNameChars())
                nome = nome.Replace(c, '_');
            return nome.Length == 0 ? "arquivo" : nome;
        }

        // Caminho que ainda não existe: "nome (2).ext", "nome (3).ext"...
        static string CaminhoLivre(string pasta, string nome)
        {
            string caminho = Path.Combine(pasta, nome);
            if (!File.Exists(caminho)) return caminho;

            string baseNome = Path.GetFileNameWithoutExtension(nome);
            string ext = Path.GetExtension(nome);
            for (int i = 2; i < 9999; i++)
            {
                string tentativa = Path.Combine(pasta, baseNome + " (" + i.ToString(CultureInfo.InvariantCulture) + ")" + ext);
                if (!File.Exists(tentativa)) return tentativa;
            }
            return caminho;
        }
    }
}
