using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace MonitorPC {
    // Manda o driver da placa de video processar como se fosse pra maximo desempenho (configuracao de
    // DRIVER, nao de jogo - vale para qualquer jogo).
    //
    //   NVIDIA - pela API oficial do driver (nvapi64.dll, NvAPI_DRS_*): gerenciamento de energia "preferir
    //     desempenho maximo", threads, filtragem de textura em "alto desempenho", cache de shader,
    //     quadros pre-renderizados = 1 (menor atraso entre o comando da CPU e a imagem), vsync e FXAA
    //     desligados. Gravado nos perfis global e base - vale no proximo jogo aberto.
    //
    //   AMD - pelo registro que o driver le ao iniciar (FlipQueueSize, TFQ, Tessellation,
    //     Tessellation_OPTION, VSyncControl): fila de quadros = 1, tesselacao em "desligado", vsync do
    //     driver desligado. Vale depois de reiniciar (o driver AMD le isso na carga).
    //
    // E, em qualquer placa: "preferencia de GPU" dos executaveis de jogo em
    // HKCU\...\DirectX\UserGpuPreferences = GpuPreference=2 (alto desempenho) - faz o Windows mandar o jogo
    // pra placa de video dedicada e nao pra integrada.
    internal static class PerfilDriver {
        // ids de configuracao da API NvAPI (DRS)
        private const uint PREFERRED_PSTATE = 0x1057EB71;    // preferir nivel maximo de energia
        private const uint PRERENDERLIMIT = 0x007BA09E;      // quadros pre-renderizados
        private const uint OGL_THREAD_CONTROL = 0x20C1221E;  // otimizacao de threads
        private const uint QUALITY_ENHANCEMENTS = 0x00CE2691;// filtragem de textura
        private const uint PS_SHADERDISKCACHE = 0x00198FFF;  // cache de shader em disco
        private const uint ANISO_OPTS2 = 0x00E73211;         // otimizacao anisotropica avancada
        private const uint VSYNCMODE = 0x00A879CF;           // sincronizacao vertical
        private const uint FXAA_ENABLE = 0x1074C972;         // FXAA do driver (pos-processo)
        // valores
        private const uint PSTATE_PREFER_MAX = 1;            // "preferir desempenho maximo"
        private const uint THREAD_CONTROL_ENABLE = 1;
        private const uint QUALIDADE_DESEMPENHO = 20;        // perfil "alto desempenho"
        private const uint SHADERCACHE_ON = 1;
        private const uint ANISO_OPTS2_ON = 1;
        private const uint VSYNC_FORCEOFF = 0x08416747;      // "forcado desligado"
        private const uint FXAA_OFF = 0;

        /// <summary>
        /// Display adapter class key. Only subkeys with four-character names are taken as adapter
        /// instances.
        /// </summary>
        private const string CLASSE_VIDEO =
            @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";

        /// <summary>
        /// Both vendors can apply on the same machine. The Windows GPU preference always runs, even
        /// when no card matches.
        /// </summary>
        public static void Aplicar(List<string> backup) {
            bool placa = false;
            if (TemPlaca("nvidia", "geforce", "quadro", "rtx", "gtx")) { Nvidia(backup); placa = true; }
            // The trailing space in "ati " keeps words such as "corporation" from counting as AMD.
            if (TemPlaca("amd", "radeon", "ati ")) { Amd(backup); placa = true; }
            if (!placa) Tarefa.Log("Nenhuma placa NVIDIA ou AMD dedicada encontrada - fica so a preferencia do Windows.");
            PreferenciaWindows(backup);
        }

        // Confere direto no driver (NVIDIA) e no registro (AMD) se o perfil de desempenho esta aplicado.
        public static bool Aplicado(out string obs) {
            obs = null;
            bool nvidia = TemPlaca("nvidia", "geforce", "quadro", "rtx", "gtx");
            bool amd = TemPlaca("amd", "radeon", "ati ");
            if (!nvidia && !amd) { obs = "sem placa NVIDIA/AMD"; return false; }
            if (nvidia) {
                uint pstate, prerender, vsync;
                if (!Nvapi.Ler(PREFERRED_PSTATE, out pstate) || !Nvapi.Ler(PRERENDERLIMIT, out prerender)) {
                    obs = "não consegui ler o driver NVIDIA";
                    return false;
                }
                // Only 4 of the 8 NVIDIA settings are checked here, and only FlipQueueSize for
                // AMD.
                if (pstate != PSTATE_PREFER_MAX || prerender != 1) return false;
                uint quality;
                if (!Nvapi.Ler(QUALITY_ENHANCEMENTS, out quality) || quality != QUALIDADE_DESEMPENHO) return false;
                if (!Nvapi.Ler(VSYNCMODE, out vsync) || vsync != VSYNC_FORCEOFF) return false;
            }
            if (amd && !AmdTemFlipQueue1()) return false;
            return true;
        }

        /// <summary>
        /// True only if every AMD adapter in the registry has FlipQueueSize starting with ASCII
        /// '1', the format Bin writes. With no AMD adapter listed it returns true. Any exception
        /// gives false.
        /// </summary>
        private static bool AmdTemFlipQueue1() {
            try {
                using (RegistryKey classe = Registry.LocalMachine.OpenSubKey(CLASSE_VIDEO, false)) {
                    if (classe == null) return false;
                    foreach (string sub in classe.GetSubKeyNames()) {
                        if (sub.Length != 4) continue;
                        using (RegistryKey k = Registry.LocalMachine.OpenSubKey(CLASSE_VIDEO + @"\" + sub, false)) {
                            if (k == null) continue;
                            string nome = (Convert.ToString(k.GetValue("DriverDesc") ?? "") ?? "").ToLowerInvariant();
                            if (!nome.Contains("amd") && !nome.Contains("radeon") && !nome.Contains("ati ")) continue;
                            using (RegistryKey umd = k.OpenSubKey("UMD", false)) {
                                byte[] q = umd == null ? null : umd.GetValue("FlipQueueSize") as byte[];
                                if (q == null || q.Length == 0 || q[0] != (byte)'1') return false;
                            }
                        }
                    }
                }
                return true;
            } catch { return false; }
        }

        /// <summary>
        /// Matches substrings of the lowercase WMI adapter names. A WMI error counts as "no card".
        /// </summary>
        private static bool TemPlaca(params string[] marcas) {
            try {
                foreach (Dictionary<string, object> o in Wmi.Cim("SELECT Name FROM Win32_VideoController")) {
                    string nome = (Wmi.S(o, "Name") ?? "").ToLowerInvariant();
                    foreach (string m in marcas) if (nome.Contains(m)) return true;
                }
            } catch { }
            return false;
        }

        // ---- NVIDIA ----
        private static void Nvidia(List<string> backup) {
            // Pronto() must come first because Definir does not load the API itself.
            if (!Nvapi.Pronto()) {
                Gamer.Falhou("Perfil de desempenho no driver (NVIDIA)",
                    "placa NVIDIA encontrada, mas não consegui falar com o driver (nvapi64.dll)");
                return;
            }
            // feitas is only a count. Success is decided by the re-read below.
            int feitas = 0;
            feitas += Nv(backup, PREFERRED_PSTATE, PSTATE_PREFER_MAX, "Gerenciamento de energia: preferir desempenho maximo");
            feitas += Nv(backup, PRERENDERLIMIT, 1, "Quadros pre-renderizados: 1 (menor latencia entre o clique e a tela)");
            feitas += Nv(backup, OGL_THREAD_CONTROL, THREAD_CONTROL_ENABLE, "Otimizacao de threads ligada");
            feitas += Nv(backup, QUALITY_ENHANCEMENTS, QUALIDADE_DESEMPENHO, "Filtragem de textura: alto desempenho");
            feitas += Nv(backup, PS_SHADERDISKCACHE, SHADERCACHE_ON, "Cache de shader em disco ligado (menos engasgo na primeira vez que a cena aparece)");
            feitas += Nv(backup, ANISO_OPTS2, ANISO_OPTS2_ON, "Otimizacao de amostra anisotropica ligada");
            feitas += Nv(backup, VSYNCMODE, VSYNC_FORCEOFF, "Sincronizacao vertical desligada (quadros acima da taxa do monitor)");
            feitas += Nv(backup, FXAA_ENABLE, FXAA_OFF, "FXAA do driver desligado");
            // Relê as 8 configuracoes no driver para conferir se ficaram com o valor pedido
            // (nao basta o SetSetting ter respondido sem erro).
            uint[,] ids = {
                {PREFERRED_PSTATE, PSTATE_PREFER_MAX}, {PRERENDERLIMIT, 1}, {OGL_THREAD_CONTROL, THREAD_CONTROL_ENABLE},
                {QUALITY_ENHANCEMENTS, QUALIDADE_DESEMPENHO}, {PS_SHADERDISKCACHE, SHADERCACHE_ON},
                {ANISO_OPTS2, ANISO_OPTS2_ON}, {VSYNCMODE, VSYNC_FORCEOFF}, {FXAA_ENABLE, FXAA_OFF}
            };
            // Must stay in the same order and the same length as ids; the loop walks nomes.Length
            // rows of ids.
            string[] nomes = {
                "energia (desempenho máximo)", "quadros pré-renderizados", "otimização de threads",
                "filtragem de textura (alto desempenho)", "cache de shader", "otimização anisotrópica",
                "sincronização vertical desligada", "FXAA desligado"
            };
            int ok = 0; List<string> falta = new List<string>();
            for (int i = 0; i < nomes.Length; i++) {
                uint lido;
                if (!Nvapi.Ler(ids[i, 0], out lido)) { falta.Add(nomes[i] + " (não consegui reler: " + Nvapi.UltimoErro + ")"); continue; }
                if (lido == ids[i, 1]) ok++; else falta.Add(nomes[i] + " (driver está com " + lido + ", pedido " + ids[i, 1] + ")");
            }
            if (falta.Count == 0)
                Tarefa.Log("Perfil NVIDIA conferido no driver: " + ok + " de " + nomes.Length + " ajustes com o valor pedido. " +
                    "Vale no proximo jogo aberto (feche e abra o Painel NVIDIA para ver).");
            else
                Gamer.Falhou("Perfil de desempenho no driver (NVIDIA)", ok + " de " + nomes.Length + " conferidos; não ficaram: " + string.Join("; ", falta.ToArray()));
        }
        // Grava com a API NvAPI e anota no backup o valor anterior (para reverter)
        private static int Nv(List<string> backup, uint id, uint valor, string texto) {
            uint anterior; bool tinha;
            if (!Nvapi.Definir(id, valor, out anterior, out tinha)) { Tarefa.Log("  (falhou: " + texto + " - " + Nvapi.UltimoErro + ")"); return 0; }
            // Format is "nvdrs<TAB>id as 8 hex digits<TAB>previous value". For example,
            // PRERENDERLIMIT gives "007BA09E". The last field is empty when there was no user
            // value, which matches Restaurar's delete path.
            backup.Add("nvdrs\t" + id.ToString("X8") + "\t" + (tinha ? anterior.ToString() : ""));
            Tarefa.Log("  " + texto);
            return 1;
        }

        // ---- AMD ----
        private static void Amd(List<string> backup) {
            // Grava os valores em HKLM\SYSTEM\...\Class\{4d36e968-...}\NNNN\UMD (subchave do adaptador de video)
            int feitas = 0;
            try {
                using (RegistryKey classe = Registry.LocalMachine.OpenSubKey(CLASSE_VIDEO, false)) {
                    if (classe == null) { Tarefa.Log("Nao encontrei os adaptadores de video no registro."); return; }
                    foreach (string sub in classe.GetSubKeyNames()) {
                        if (sub.Length != 4) continue;
                        // Writes to every AMD adapter found. feitas counts adapters, not values.
                        string caminho = CLASSE_VIDEO + @"\" + sub;
                        string nome = "";
                        try {
                            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(caminho, false))
                                if (k != null) nome = Convert.ToString(k.GetValue("DriverDesc") ?? "");
                        } catch {}
                        string nl = (nome ?? "").ToLowerInvariant();
                        if (!nl.Contains("amd") && !nl.Contains("radeon") && !nl.Contains("ati ")) continue;
                        // Todos os valores sao caracteres de texto no registro (REG_BINARY com conteudo texto).
                        string umd = caminho + @"\UMD";
                        // FlipQueueSize = 1: fila de pedidos da CPU ate o driver = 1 (menor atraso entre o
                        // comando do jogo e a imagem)
                        Bin(backup, umd, "FlipQueueSize", "1");
                        // TFQ = 2: fila de pedidos da GPU = 2
                        Bin(backup, umd, "TFQ", "2");
                        // Tesselacao: 2 = controle forcado pelo driver - "desligado"
                        Bin(backup, umd, "Tessellation_OPTION", "2");
                        // Each Bin call writes its own backup entry before writing the value.
                        Bin(backup, umd, "Tessellation", "0");
                        // VSyncControl = 0: vsync do driver desligado
                        Bin(backup, umd, "VSyncControl", "0");
                        Tarefa.Log("AMD (" + nome + "): perfil de desempenho gravado no driver.");
                        feitas++;
                    }
                }
            } catch (Exception e) { Tarefa.Log("Falha no perfil AMD: " + e.Message); }
            if (feitas > 0) Tarefa.Log("O driver AMD le esses valores ao iniciar: REINICIE para valerem.");
        }
        /// <summary>
        /// Previous value is stored as uppercase hex bytes. It is also empty when the value exists
        /// but is not binary.
        /// </summary>
        private static void Bin(List<string> backup, string caminho, string valor, string texto) {
            // Anota o valor anterior (hex) - vazio se nao existia (no Revert vira DeleteValue)
            string antigo = "";
            try {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(caminho, false)) {
                    if (k != null) {
                        object cur = k.GetValue(valor);
                        byte[] ab = cur as byte[];
                        if (ab != null) { var sb = new System.Text.StringBuilder(); foreach (byte x in ab) sb.Append(x.ToString("X2")); antigo = sb.ToString(); }
                    }
                }
            } catch {}
            // The backup entry is added before the write, so it is there even when the write then
            // fails.
            backup.Add("regbin\tHKLM|" + caminho + "|" + valor + "\t" + antigo);
            // Texto em ASCII seguido de um byte nulo
            var b = new byte[texto.Length + 1]; System.Text.Encoding.ASCII.GetBytes(texto, 0, texto.Length, b, 0);
            // This write is outside any try. An exception here (for example, no write access to
            // HKLM) goes up to Amd's catch and stops the remaining values and adapters.
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(caminho)) if (k != null) k.SetValue(valor, b, RegistryValueKind.Binary);
        }

        // ---- alto desempenho no nivel do Windows, em qualquer placa ----
        private static void PreferenciaWindows(List<string> backup) {
            List<string> exes = ExecutaveisDeJogo();
            if (exes.Count == 0) { Tarefa.Log("Nenhum jogo instalado encontrado para marcar como alto desempenho."); return; }
            // Value names are full .exe paths. An existing preference is overwritten, but its old
            // text is backed up first.
            const string chave = @"Software\Microsoft\DirectX\UserGpuPreferences";
            int n = 0;
            foreach (string exe in exes) {
                // Backup: valor anterior desse exe (vazio se nao existia - o revert apaga)
                string atual = "";
                try { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(chave, false)) if (k != null) atual = Convert.ToString(k.GetValue(exe) ?? ""); } catch {}
                backup.Add("regtxt\tHKCU|" + chave + "|" + exe + "\t" + atual);
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(chave))
                    if (k != null) k.SetValue(exe, "GpuPreference=2;", RegistryValueKind.String);
                n++;
            }
            Tarefa.Log(n + " jogo(s) marcados no Windows como \"alto desempenho\" (usam a placa dedicada, nunca a integrada).");
        }

        /// <summary>
        /// Looks only on fixed drives that are ready, under a fixed list of library folders
        /// relative to each drive root.
        /// </summary>
        private static List<string> ExecutaveisDeJogo() {
            List<string> r = new List<string>();
            List<string> pastas = new List<string>();
            try {
                foreach (DriveInfo d in DriveInfo.GetDrives()) {
                    if (d.DriveType != DriveType.Fixed || !d.IsReady) continue;
                    string raiz = d.RootDirectory.FullName;
                    foreach (string rel in new[] {
                        @"SteamLibrary\steamapps\common", "Games", "Jogos",
                        @"Program Files (x86)\Steam\steamapps\common",
                        @"Program Files\Epic Games", @"Program Files (x86)\Epic Games",
                        @"Riot Games", @"Program Files (x86)\Riot Games"
                    }) {
                        string p = Path.Combine(raiz, rel);
                        try { if (Directory.Exists(p)) pastas.Add(p); } catch {}
                    }
                }
            } catch {}
            foreach (string lib in pastas) {
                string[] jogos;
                try { jogos = Directory.GetDirectories(lib); } catch { continue; }
                foreach (string g in jogos) {
                    // The limit is checked before each game folder, and each folder adds at most
                    // one .exe, so the list never exceeds 60.
                    if (r.Count >= 60) return r;
                    try {
                        // Only the top level of each game folder is searched. A game whose .exe
                        // sits in a subfolder gets no entry.
                        foreach (string exe in Directory.GetFiles(g, "*.exe", SearchOption.TopDirectoryOnly)) {
                            string n = Path.GetFileName(exe).ToLowerInvariant();
                            if (n.Contains("setup") || n.Contains("install") || n.Contains("unins") ||
                                n.Contains("crash") || n.Contains("redist") || n.Contains("launcher") || n.Contains("update")) continue;
                            // Files under 400 * 1024 = 409600 bytes are skipped, and so are files
                            // whose size cannot be read.
                            try { if (new FileInfo(exe).Length < 400 * 1024) continue; } catch { continue; }
                            // The duplicate check is case-sensitive on the full path.
                            if (!r.Contains(exe)) r.Add(exe);
                            break; // o .exe principal da pasta (raiz), um so basta
                        }
                    } catch {}
                }
            }
            return r;
        }
    }
}
