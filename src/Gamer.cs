using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;

namespace MonitorPC
{
    /// <summary>
    /// Modo Gamer (roda dentro da Tarefa): aplica e reverte o perfil de desempenho do driver
    /// (PerfilDriver) e mede a banda da memória (Raio-X).
    /// </summary>
    internal static class Gamer
    {
        static readonly List<string> _falhas = new List<string>();

        static string ArqBackup { get { return Program.CaminhoDados("gamer_backup.txt"); } }

        /// <summary>Anota um ajuste que não ficou: vai para o log e para o resultado.</summary>
        public static void Falhou(string titulo, string motivo)
        {
            Tarefa.Log("FALHOU - " + titulo + ": " + motivo);
            lock (_falhas) _falhas.Add(J.Obj(J.PS("titulo", titulo), J.PS("motivo", motivo)));
        }

        static string Falhas()
        {
            lock (_falhas) return J.Arr(_falhas);
        }

        public static void Aplicar()
        {
            lock (_falhas) _falhas.Clear();
            List<string> backup = new List<string>();
            PerfilDriver.Aplicar(backup);

            // o backup que já existe é o estado original: fica; só entram valores que ele ainda não tem
            List<string> linhas = new List<string>();
            HashSet<string> alvos = new HashSet<string>();
            bool lida = true;
            try
            {
                if (File.Exists(ArqBackup))
                    foreach (string l in File.ReadAllLines(ArqBackup))
                        if (l.Trim().Length > 0) { linhas.Add(l); alvos.Add(Alvo(l)); }
            }
            catch (Exception ex) { Falhou("Copia para reverter", ex.Message); lida = false; }
            int novas = 0;
            foreach (string l in backup) if (alvos.Add(Alvo(l))) { linhas.Add(l); novas++; }
            if (novas > 0 && lida)
            {
                try { File.WriteAllLines(ArqBackup, linhas.ToArray()); }
                catch (Exception ex) { Falhou("Copia para reverter", ex.Message); }
            }

            string obs;
            bool aplicado = PerfilDriver.Aplicado(out obs);
            int falhas;
            lock (_falhas) falhas = _falhas.Count;
            Tarefa.Log(aplicado ? "Perfil de desempenho aplicado e conferido." : "Perfil de desempenho nao conferido" + (obs != null ? " (" + obs + ")." : "."));
            Tarefa.Resultado = J.Obj(J.PS("tipo", "gamer_aplicar"), J.PB("ok", falhas == 0), J.PB("aplicado", aplicado),
                J.PS("obs", obs), J.PN("ajustes", backup.Count), J.P("falhas", Falhas()));
        }

        static string Alvo(string linha)
        {
            string[] c = linha.Split('\t');
            return c.Length > 1 ? c[0] + "\t" + c[1] : linha;
        }

        public static void Reverter()
        {
            lock (_falhas) _falhas.Clear();
            string[] linhas;
            string vazio = "Nada a desfazer: o Modo Gamer nao foi aplicado nesta maquina.";
            try { linhas = File.Exists(ArqBackup) ? File.ReadAllLines(ArqBackup) : new string[0]; }
            catch (Exception ex) { linhas = new string[0]; vazio = "Nao consegui ler a copia para reverter: " + ex.Message; }
            if (linhas.Length == 0)
            {
                Tarefa.Log(vazio);
                Tarefa.Resultado = J.Obj(J.PS("tipo", "gamer_reverter"), J.PB("ok", false), J.PS("resumo", vazio));
                return;
            }
            int desfeitos = 0;
            List<string> ficam = new List<string>();
            foreach (string linha in linhas)
            {
                string[] c = linha.Split('\t');
                if (c.Length < 3) continue;
                try
                {
                    if (c[0] == "nvdrs")
                    {
                        uint id = Convert.ToUInt32(c[1], 16);
                        bool tinha = c[2].Length > 0;
                        if (Nvapi.Pronto() && Nvapi.Restaurar(id, tinha, tinha ? uint.Parse(c[2]) : 0)) desfeitos++;
                        else { Falhou("Driver NVIDIA " + c[1], "nao consegui restaurar (" + Nvapi.UltimoErro + ")"); ficam.Add(linha); }
                        continue;
                    }
                    string[] alvo = c[1].Split('|');
                    if (alvo.Length < 3 || (c[0] != "regbin" && c[0] != "regtxt")) continue;
                    RegistryKey raiz = alvo[0] == "HKLM" ? Registry.LocalMachine : Registry.CurrentUser;
                    using (RegistryKey k = raiz.CreateSubKey(alvo[1]))
                    {
                        if (k == null) { Falhou(alvo[1], "chave nao encontrada"); ficam.Add(linha); continue; }
                        if (c[2].Length == 0) k.DeleteValue(alvo[2], false);
                        else if (c[0] == "regtxt") k.SetValue(alvo[2], c[2], RegistryValueKind.String);
                        else
                        {
                            byte[] b = new byte[c[2].Length / 2];
                            for (int i = 0; i < b.Length; i++) b[i] = Convert.ToByte(c[2].Substring(i * 2, 2), 16);
                            k.SetValue(alvo[2], b, RegistryValueKind.Binary);
                        }
                    }
                    desfeitos++;
                }
                catch (Exception ex) { Falhou(c[1], ex.Message); ficam.Add(linha); }
            }
            // o que nao voltou fica na copia, para tentar de novo
            try { if (ficam.Count == 0) File.Delete(ArqBackup); else File.WriteAllLines(ArqBackup, ficam.ToArray()); } catch { }
            int falhas;
            lock (_falhas) falhas = _falhas.Count;
            string resumo = desfeitos + " ajuste(s) voltaram ao que eram antes do Modo Gamer.";
            Tarefa.Log(resumo);
            Tarefa.Resultado = J.Obj(J.PS("tipo", "gamer_reverter"), J.PB("ok", falhas == 0), J.PN("desfeitos", desfeitos),
                J.PS("resumo", resumo), J.P("falhas", Falhas()));
        }

        /// <summary>Mede a banda de cópia da memória com uma thread por núcleo (~2 s) e registra a medição.</summary>
        public static void RaioX()
        {
            int threads = Environment.ProcessorCount;
            const int TAM = 32 * 1024 * 1024;
            long[] copiados = new long[threads];
            Tarefa.Log("Medindo a banda da memoria com " + threads + " threads...");
            Stopwatch relogio = Stopwatch.StartNew();
            List<Thread> lista = new List<Thread>();
            for (int t = 0; t < threads; t++)
            {
                int eu = t;
                Thread th = new Thread(delegate ()
                {
                    byte[] de = new byte[TAM], para = new byte[TAM];
                    for (int i = 0; i < TAM; i += 4096) de[i] = (byte)i;
                    while (relogio.ElapsedMilliseconds < 2000)
                    {
                        Buffer.BlockCopy(de, 0, para, 0, TAM);
                        copiados[eu] += TAM;
                    }
                });
                th.IsBackground = true;
                lista.Add(th);
            }
            foreach (Thread th in lista) th.Start();
            foreach (Thread th in lista) th.Join();
            double segundos = relogio.Elapsed.TotalSeconds;
            long total = 0;
            foreach (long c in copiados) total += c;
            double gbs = total / segundos / 1e9;
            List<Pente> pentes = Program.Col != null ? Program.Col.Win.Pentes : new List<Pente>();
            MemoriaCanais.RegistrarMedicao(gbs, pentes);
            Tarefa.Log("Copia: " + Math.Round(gbs, 1) + " GB/s.");
            Tarefa.Resultado = J.Obj(J.PS("tipo", "gamer_raiox"), J.PB("ok", true), J.PN("copiaGBs", Math.Round(gbs, 1)),
                J.PN("threads", threads), J.P("memoria", MemoriaCanais.Json(pentes)));
        }
    }
}
