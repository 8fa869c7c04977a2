using System;
using System.Collections.Generic;
using System.IO;
using Comum;

namespace MonitorPC
{
    internal static class Explorer
    {
        // Limite de itens por pasta pra uma listagem enorme não segurar o agente.
        private const int MaxItens = 5000;

        // Lista uma pasta. Sem caminho lista as unidades.
        // Nunca trava nem derruba o agente — qualquer erro vira {"ok":false,...}.
        public static string Listar(string caminho)
        {
            try
            {
                if (string.IsNullOrEmpty(caminho))
                    return ListarDrives();

                DirectoryInfo dir = new DirectoryInfo(caminho);
                if (!dir.Exists)
                    return Jw.Obj(Jw.PB("ok", false), Jw.PS("erro", "Pasta nao encontrada."));

                List<string> dirs = new List<string>();
                List<string> files = new List<string>();

                // Subpastas primeiro
                try
                {
                    foreach (DirectoryInfo d in dir.GetDirectories())
                    {
                        if (dirs.Count >= MaxItens) break;
                        try
                        {
                            bool oc = (d.Attributes & FileAttributes.Hidden) != 0;
                            dirs.Add(Jw.Obj(
                                Jw.PS("nome", d.Name),
                                Jw.PS("caminho", d.FullName),
                                Jw.PS("tipo", "dir"),
                                Jw.PB("oculto", oc),
                                Jw.PS("mod", Data(d.LastWriteTime))));
                        }
                        catch { /* uma subpasta ilegível não pode matar a listagem inteira */ }
                    }
                }
                catch { /* leitura incompleta de subpastas: segue com os arquivos */ }

                // Depois os arquivos
                try
                {
                    foreach (FileInfo f in dir.GetFiles())
                    {
                        if (files.Count >= MaxItens) break;
                        try
                        {
                            bool oc = (f.Attributes & FileAttributes.Hidden) != 0;
                            files.Add(Jw.Obj(
                                Jw.PS("nome", f.Name),
                                Jw.PS("caminho", f.FullName),
                                Jw.PS("tipo", "file"),
                                Jw.PN("tam", f.Length),
                                Jw.PB("oculto", oc),
                                Jw.PS("mod", Data(f.LastWriteTime))));
                        }
                        catch { /* um arquivo ilegível não pode matar a listagem inteira */ }
                    }
                }
                catch { /* leitura incompleta de arquivos: segue com o que foi possível */ }

                List<string> itens = new List<string>();
                itens.AddRange(dirs);
                itens.AddRange(files);

                string pai = dir.Parent != null ? dir.Parent.FullName : "";   // "" na raiz da unidade

                return Jw.Obj(
                    Jw.PB("ok", true),
                    Jw.PS("caminho", dir.FullName),
                    Jw.PS("pai", pai),
                    Jw.P("itens", Jw.Arr(itens)));
            }
            catch (UnauthorizedAccessException)
            {
                return Jw.Obj(Jw.PB("ok", false), Jw.PS("erro", "Sem permissao para abrir esta pasta."));
            }
            catch (Exception ex)
            {
                return Jw.Obj(Jw.PB("ok", false), Jw.PS("erro", ex.Message));
            }
        }

        // Raiz: atalhos para pastas do usuário, seguidos das unidades.
        static string ListarDrives()
        {
            List<string> itens = new List<string>();

            AdicionarAtalho(itens, "Area de Trabalho", Environment.SpecialFolder.DesktopDirectory);
            AdicionarAtalho(itens, "Documentos",       Environment.SpecialFolder.Personal);
            AdicionarAtalho(itens, "Downloads",        Baixados());

            // Unidades reais
            try
            {
                foreach (DriveInfo d in DriveInfo.GetDrives())
                {
                    try
                    {
                        string nome = d.Name;
                        try
                        {
                            if (d.IsReady && !string.IsNullOrEmpty(d.VolumeLabel))
                                nome = d.VolumeLabel + " (" + d.Name + ")";
                        }
                        catch { /* unidade sem volume legível segue com a letra mesmo */ }
                        itens.Add(Jw.Obj(
                            Jw.PS("nome", nome),
                            Jw.PS("caminho", d.Name),
                            Jw.PS("tipo", "drive")));
                    }
                    catch { }
                }
            }
            catch { /* leitura das unidades incompleta: devolve o que tem */ }

            return Jw.Obj(Jw.PB("ok", true), Jw.PS("caminho", ""), Jw.PS("pai", ""), Jw.P("itens", Jw.Arr(itens)));
        }

        // Adiciona um atalho para a pasta se ela existir
        static void AdicionarAtalho(List<string> itens, string nome, Environment.SpecialFolder f)
        {
            try
            {
                string p = Environment.GetFolderPath(f);
                if (!string.IsNullOrEmpty(p) && Directory.Exists(p))
                    itens.Add(Jw.Obj(
                        Jw.PS("nome", nome),
                        Jw.PS("caminho", p),
                        Jw.PS("tipo", "dir")));
            }
            catch { }
        }

        // Downloads não tem SpecialFolder — monta a partir de UserProfile (padrão no Windows)
        static void AdicionarAtalho(List<string> itens, string nome, string caminho)
        {
            try
            {
                if (!string.IsNullOrEmpty(caminho) && Directory.Exists(caminho))
                    itens.Add(Jw.Obj(
                        Jw.PS("nome", nome),
                        Jw.PS("caminho", caminho),
                        Jw.PS("tipo", "dir")));
            }
            catch { }
        }

        static string Baixados()
        {
            try { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"); }
            catch { return null; }  // sem perfil de usuário resolvido o explorador simplesmente não oferece esse atalho
        }

        static string Data(DateTime d)
        {
            try { return d.ToString("dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture); }
            catch { return ""; }  // formatar data nunca derruba o explorador — devolve vazio
        }
    }
}
