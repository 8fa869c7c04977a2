using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Management;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

namespace MonitorPC {
    /// <summary>
    /// SMART detalhado do disco (via WMI MSStorageDriver). Os atributos que importam para a
    /// decisão de troca de uma notebook: setores realocados (05), pendentes (C5) e
    /// incorrigíveis (C6). Qualquer contagem de setores problemáticos = disco a substituir.
    /// Também guarda a "soma" entre execuções (registro) para detectar que o disco está
    /// piorando ENQUANTO você testa.
    /// </summary>
    class SmartDisco {
        /// <summary>
        /// -1 means the disk did not report this attribute; it is kept apart from a reported zero,
        /// which Tem and Ruim depend on.
        /// </summary>
        public long Realocados = -1;
        public long Pendentes = -1;
        public long Incorrigiveis = -1;
        public long HorasLigado = -1;
        public bool Crescendo;      // a soma aumentou desde a última execução
        public long CresceuQuanto;

        /// <summary>
        /// True when at least one of the three sector counters was found, even if all of them are
        /// zero.
        /// </summary>
        public bool Tem { get { return Realocados >= 0 || Pendentes >= 0 || Incorrigiveis >= 0; } }
        /// <summary>
        /// Any positive count of reallocated, pending or uncorrectable sectors marks the disk as
        /// bad; -1 never does.
        /// </summary>
        public bool Ruim { get { return Realocados > 0 || Pendentes > 0 || Incorrigiveis > 0; } }
    }

    static class Smart {
        const string BASE = @"SOFTWARE\PCVitalis\Smart";
        static bool _migrou;

        /// <summary>
        /// Keys are the trailing number of each WMI InstanceName. Disks without any of the three
        /// counters are left out. A WMI failure ends the loop and returns the disks read so far,
        /// possibly none.
        /// </summary>
        public static Dictionary<int, SmartDisco> Ler() {
            Dictionary<int, SmartDisco> r = new Dictionary<int, SmartDisco>();
            try {
                foreach (Dictionary<string, object> p in Wmi.Query(@"\\.\root\wmi", "SELECT InstanceName, VendorSpecific FROM MSStorageDriver_ATAPISmartData")) {
                    string inst = Wmi.S(p, "InstanceName");
                    if (inst == null) continue;
                    // Only names ending in "_<digits>" are used; for example "..._0" gives index
                    // 0.
                    Match m = Regex.Match(inst, @"_(\d+)\s*$");
                    if (!m.Success) continue;
                    int idx = int.Parse(m.Groups[1].Value);
                    object vsObj;
                    if (!p.TryGetValue("VendorSpecific", out vsObj)) continue;
                    byte[] vs = vsObj as byte[];
                    // Buffers that are missing, not byte arrays or shorter than 30 bytes are
                    // skipped.
                    if (vs == null || vs.Length < 30) continue;
                    SmartDisco s = new SmartDisco();
                    // atributos de 12 bytes a partir do offset 2
                    for (int o = 2; o + 12 <= vs.Length; o += 12) {
                        // Id 0 marks an unused 12-byte slot.
                        int id = vs[o];
                        if (id == 0) continue;
                        long valor = 0;
                        // The raw value is 6 little-endian bytes starting at o+5. The loop reads
                        // from the highest byte down. For example, bytes 03 01 00 00 00 00 give
                        // 0x0103 = 259.
                        for (int b = 5; b >= 0; b--) valor = (valor << 8) | vs[o + 5 + b];
                        if (id == 0x05) s.Realocados = valor;
                        else if (id == 0xC5) s.Pendentes = valor;
                        else if (id == 0xC6) s.Incorrigiveis = valor;
                        else if (id == 0x09) s.HorasLigado = valor & 0xFFFFFFFF;
                    }
                    // A disk whose buffer held none of the three counters does not enter the
                    // result.
                    if (s.Tem) r[idx] = s;
                }
            } catch {}
            return r;
        }

        /// <summary>Compara com a execução anterior (gravada no registro) e marca se o disco está piorando.</summary>
        public static void Comparar(int indice, string serial, SmartDisco s) {
            // Nothing is stored for disks without counters, so their history is neither created
            // nor overwritten.
            if (s == null || !s.Tem) return;
            // Without a serial the key depends on the WMI index, so it follows the position of the
            // disk, not the disk itself.
            string chave = string.IsNullOrEmpty(serial) ? ("disco" + indice) : Limpar(serial);
            // Unknown (-1) counters count as 0. For example, Realocados 8, Pendentes -1 and
            // Incorrigiveis 2 give soma 10.
            long soma = Math.Max(0, s.Realocados) + Math.Max(0, s.Pendentes) + Math.Max(0, s.Incorrigiveis);
            try {
                // The migration runs at most once per process and always before the first write.
                // The flag is set first, so a failed migration is not retried.
                if (!_migrou) { _migrou = true; Gerenciado.MigrarChaveRegistro(@"SOFTWARE\MonitorPC\Smart", BASE); }
                // This needs write access to HKLM. Any registry failure is swallowed, which leaves
                // Crescendo false.
                using (RegistryKey k = Registry.LocalMachine.CreateSubKey(BASE + "\\" + chave)) {
                    if (k == null) return;
                    object ant = k.GetValue("soma");
                    long anterior;
                    // Only a strict increase over a readable earlier value counts. The first run,
                    // an unparsable value or a lower sum never marks growth.
                    if (ant != null && long.TryParse(Convert.ToString(ant), NumberStyles.Any, CultureInfo.InvariantCulture, out anterior) && soma > anterior) {
                        s.Crescendo = true;
                        s.CresceuQuanto = soma - anterior;
                    }
                    // The sum is written with the invariant culture, matching how it is parsed on
                    // the next run.
                    k.SetValue("soma", soma.ToString(CultureInfo.InvariantCulture), RegistryValueKind.String);
                    k.SetValue("em", DateTime.Now.ToString("o"), RegistryValueKind.String);
                }
            } catch {}
        }

        /// <summary>
        /// Keeps only letters, digits, '-' and '_', so the serial is a single subkey name with no
        /// backslash. For example, " WD-ABC 12/3 " becomes "WD-ABC123". Empty output falls back to
        /// "disco".
        /// </summary>
        static string Limpar(string s) {
            StringBuilder sb = new StringBuilder();
            foreach (char c in s.Trim()) if (char.IsLetterOrDigit(c) || c == '-' || c == '_') sb.Append(c);
            return sb.Length == 0 ? "disco" : sb.ToString();
        }
    }

    /// <summary>
    /// Estado de UMA faixa de ferramenta: o processo em execução, o terminal e a thread.
    /// A Interativa serve aos botões do terminal (testes longos); a Fundo, às varreduras
    /// que rodam sozinhas em segundo plano. São independentes como dois processos de verdade:
    /// quem precisa de responder imediato — o real time, o monitor, os diagnósticos — usa a
    /// Interativa e nunca esbarra no que a Fundo esteja fazendo. Cada thread APONTA para a
    /// sua faixa (Faixa.Corrente): a Tarefa e Diagnostico leem a faixa da thread atual.
    /// </summary>
    class Faixa {
        /// <summary>
        /// Guards _linhas and the Rodando check-and-set in Iniciar.
        /// </summary>
        readonly object _trava = new object();
        readonly List<string> _linhas = new List<string>();
        Process _proc;
        Thread _thread;

        public readonly string Id;
        public volatile string Nome, Titulo = "";
        public volatile bool Rodando, Cancelada;
        public volatile string Erro;
        /// <summary>JSON da ferramenta para a página.</summary>
        public volatile string Resultado = "null";
        public DateTime Inicio, Fim;
        public volatile int Progresso = -1;      // 0-100 quando a ferramenta sabe o quanto falta; -1 toca animado
        /// <summary>Todas as linhas emitidas desde o Iniciar (diferente das 600 em exibição) - o DISM/SFC
        /// trazem o nome do erro exatamente no fim, e isso se perdia na barra de progresso.</summary>
        public readonly StringBuilder UltimaSaida = new StringBuilder();

        public Faixa(string id) { Id = id; }

        // a faixa da thread aponta para uma destas duas; onde nada definiu, vale a interativa (a da tela)
        [ThreadStatic] static Faixa _corrente;
        /// <summary>
        /// The field is ThreadStatic, so every new thread starts with null and falls back to the
        /// interactive lane until it assigns one.
        /// </summary>
        public static Faixa Corrente { get { return _corrente ?? Tarefa.Interativa; } set { _corrente = value; } }

        public bool Ocupado { get { return Rodando; } }

        /// <summary>
        /// Returns an error text when the lane is busy, or null once the work thread has started.
        /// </summary>
        public string Iniciar(string nome, string titulo, Action trabalho) {
            // Checking and setting Rodando under one lock stops two simultaneous calls from both
            // starting work.
            lock (_trava) {
                if (Rodando) return "Já existe uma ferramenta em execução (" + Titulo + "). Espere terminar ou cancele.";
                _linhas.Clear();
                Nome = nome; Titulo = titulo;
                Erro = null; Resultado = "null";
                Cancelada = false; Progresso = -1;
                Inicio = DateTime.Now; Fim = DateTime.MinValue;
                Rodando = true;
            }
            _thread = new Thread(delegate() {
                // This must run inside the new thread, because Corrente is per thread.
                Corrente = this;   // a Tarefa e a Diagnostico passam a escrever na faixa certa
                // Exceptions from the work end here as Erro plus a log line. They never escape the
                // thread.
                try {
                    trabalho();
                } catch (Exception e) {
                    Erro = e.Message;
                    Log("ERRO: " + e.Message);
                } finally { Fim = DateTime.Now; Rodando = false; _proc = null; }
            });
            _thread.IsBackground = true;    // a ferramenta é filha da tela: fechou a tela, acabou
            _thread.Start();
            return null;
        }

        public void Log(string linha) {
            if (linha == null) return;
            // Only the latest 600 lines are kept for display.
            lock (_trava) { _linhas.Add(linha); if (_linhas.Count > 600) _linhas.RemoveAt(0); }
        }

        public void RegistrarProcesso(Process p) { _proc = p; }

        /// <summary>
        /// This only sets the flag and kills the registered external process. The work itself must
        /// poll Cancelada to stop.
        /// </summary>
        public void Cancelar() {
            if (!Rodando) return;
            Cancelada = true;
            Log("--- cancelado por você ---");
            // _proc is copied first because the work thread may clear it at any moment.
            try { Process p = _proc; if (p != null && !p.HasExited) p.Kill(); } catch {}
        }

        public string EstadoJson() { return EstadoJson(null); }

        /// <summary>
        /// Estado da faixa: linhas, progresso e o JSON da ferramenta. Quando outra faixa é passada,
        /// o estado dela vai junto em "fundo".
        /// </summary>
        public string EstadoJson(Faixa outra) {
            List<string> l = new List<string>();
            // Lines are copied under the lock; the JSON is built afterwards without holding it.
            lock (_trava) foreach (string s in _linhas) l.Add(J.Str(s));
            List<string> campos = new List<string>();
            campos.Add(J.PS("faixa", Id));
            campos.Add(J.PS("nome", Nome));
            campos.Add(J.PS("titulo", Titulo));
            campos.Add(J.PB("rodando", Rodando));
            campos.Add(J.PB("cancelada", Cancelada));
            campos.Add(J.PN("progresso", Progresso));
            campos.Add(J.PS("erro", Erro));
            // A null Nome means the lane was never started, so the start time and the seconds are
            // sent as null.
            campos.Add(J.PS("inicio", Nome == null ? null : Inicio.ToString("o")));
            // While running, this counts up to now, otherwise up to Fim. For example, a start at
            // 10:00:00 read at 10:01:30.4 gives 90.
            campos.Add(J.PN("segundos", Nome == null ? (double?)null : Math.Round((Rodando ? DateTime.Now : Fim).Subtract(Inicio).TotalSeconds)));
            campos.Add(J.P("resultado", string.IsNullOrEmpty(Resultado) ? "null" : Resultado));
            campos.Add(J.P("linhas", J.Arr(l)));
            // The other lane is serialized without its own "fundo", so nesting stays one level
            // deep.
            if (outra != null) campos.Add(J.P("fundo", outra.EstadoJson(null)));
            return J.Obj(campos.ToArray());
        }

        public int Executar(string exe, string args, bool ocultarErros) { return Executar(exe, args, ocultarErros, null); }

        /// <summary>
        /// Blocks until the process exits. Returns its exit code, or -1 when it could not be
        /// started.
        /// </summary>
        public int Executar(string exe, string args, bool ocultarErros, Encoding cod) {
            Log("> " + exe + " " + args);
            try {
                ProcessStartInfo si = new ProcessStartInfo(exe, args);
                si.UseShellExecute = false;
                si.CreateNoWindow = true;
                si.RedirectStandardOutput = true;
                si.RedirectStandardError = true;
                // SFC imprime em UTF-16; o resto do Windows usa a página OEM
                bool isSfc = exe.IndexOf("sfc", StringComparison.OrdinalIgnoreCase) >= 0;
                si.StandardOutputEncoding = cod ?? (isSfc ? Encoding.Unicode : Encoding.GetEncoding(GetOemCP()));
                si.StandardErrorEncoding = si.StandardOutputEncoding;
                Process p = new Process();
                p.StartInfo = si;
                // Cleared on every run, so it holds only the output of the latest process.
                lock (UltimaSaida) UltimaSaida.Length = 0;
                // SFC/DISM mandam barras de progresso — compactamos para não poluir o log.
                // A % também vai para Progresso, que a tela usa para desenhar uma barra de verdade.
                int ultimoPct = -1;
                p.OutputDataReceived += delegate(object s, DataReceivedEventArgs e) {
                    if (string.IsNullOrEmpty(e.Data) || e.Data.Trim().Length == 0) return;
                    string l = e.Data.Replace("\0", "").TrimEnd();
                    // Só trata como progresso a linha CURTA de porcentagem com uma palavra de conclusão;
                    // "100,00% gravados no arquivo" (exportação de logs) tem porcentagem e não é progresso.
                    Match mp = Regex.Match(l, @"(\d{1,3})(?:[.,]\d+)?\s*%");
                    string ls = l.ToLowerInvariant();
                    bool conclusao = ls.Contains("conclu") || ls.Contains("complete") ||
                        (l.TrimStart().StartsWith("[") && l.Contains("="));
                    // Progress lines are never added to UltimaSaida; only the sampled percentages
                    // are logged.
                    if (mp.Success && l.Length < 90 && conclusao) {
                        int pct = int.Parse(mp.Groups[1].Value);
                        // Capped because \d{1,3} can capture up to 999.
                        Progresso = Math.Min(100, pct);
                        // Logs when the tens digit changes, or at 100, and never the same value
                        // twice in a row. For example, 3, 7, 12, 18, 20, 100 logs 12, 20 and 100,
                        // because -1/10 and 3/10 both truncate to 0.
                        if (pct / 10 != ultimoPct / 10 || pct == 100) { if (pct == ultimoPct) return; ultimoPct = pct; Log("  " + pct + "%"); }
                        return;
                    }
                    lock (UltimaSaida) UltimaSaida.AppendLine(l);
                    Log(l);
                };
                p.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e) {
                    // Stderr goes only to the display log, never to UltimaSaida.
                    if (!ocultarErros && !string.IsNullOrEmpty(e.Data) && e.Data.Trim().Length > 0) Log(e.Data.TrimEnd());
                };
                p.Start();
                // Registered right after Start so Cancelar can kill it during the wait.
                _proc = p;
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                // With redirected async reading, the no-argument WaitForExit also waits for both
                // streams to drain, so the last lines are logged before the exit code.
                p.WaitForExit();
                int code = p.ExitCode;
                _proc = null;
                p.Dispose();
                Log("(terminou com código " + code + ")");
                return code;
            } catch (Exception e) {
                Log("Não foi possível executar: " + e.Message);
                return -1;
            }
        }

        static int GetOemCP() {
            // 850 is used only when the culture cannot supply an OEM code page.
            try { return CultureInfo.CurrentCulture.TextInfo.OEMCodePage; } catch { return 850; }
        }
    }

    static class Tarefa {
        /// <summary>Faixa da tela (a que os botões movem).</summary>
        public static readonly Faixa Interativa = new Faixa("interativa");
        /// <summary>Faixa da varredura de segundo plano.</summary>
        public static readonly Faixa Fundo = new Faixa("fundo");

        /// <summary>
        /// Every member here forwards to the lane of the calling thread, except Ocupado, Iniciar,
        /// Cancelar and EstadoJson, which always use the interactive lane.
        /// </summary>
        public static string Nome { get { return Faixa.Corrente.Nome; } }
        public static string Titulo { get { return Faixa.Corrente.Titulo; } }
        /// <summary>Busy da faixa da thread atual — dentro de uma etapa manual vale a tela; na varredura, a fundo.</summary>
        public static bool Rodando { get { return Faixa.Corrente.Rodando; } }
        /// <summary>A faixa interativa está rodando (a mensagem de "já existe outra em execução" usa isto).</summary>
        public static bool Ocupado { get { return Interativa.Rodando; } }
        public static bool Cancelada { get { return Faixa.Corrente.Cancelada; } }
        public static string Erro { get { return Faixa.Corrente.Erro; } set { Faixa.Corrente.Erro = value; } }
        /// <summary>JSON da ferramenta para a página.</summary>
        public static string Resultado { get { return Faixa.Corrente.Resultado; } set { Faixa.Corrente.Resultado = value; } }
        public static int Progresso { get { return Faixa.Corrente.Progresso; } set { Faixa.Corrente.Progresso = value; } }
        /// <summary>Todas as linhas desde o Iniciar (as da exibição são só as últimas 600).</summary>
        public static string UltimaSaida {
            get { StringBuilder a = Faixa.Corrente.UltimaSaida; lock (a) return a.ToString(); }
        }

        /// <summary>
        /// Only the interactive lane is started through here.
        /// </summary>
        public static string Iniciar(string nome, string titulo, Action trabalho) { return Interativa.Iniciar(nome, titulo, trabalho); }
        public static void Log(string linha) { Faixa.Corrente.Log(linha); }
        public static void RegistrarProcesso(Process p) { Faixa.Corrente.RegistrarProcesso(p); }
        /// <summary>Cancela a faixa interativa (a da tela).</summary>
        public static void Cancelar() { Interativa.Cancelar(); }
        /// <summary>Estado da faixa interativa (a que a página consulta) com a outra faixa dentro de "fundo".</summary>
        public static string EstadoJson() { return Interativa.EstadoJson(Fundo); }
        /// <summary>
        /// Uses the encoding chosen from the executable name.
        /// </summary>
        public static int Executar(string exe, string args, bool ocultarErros) { return Faixa.Corrente.Executar(exe, args, ocultarErros); }
    }
} // namespace
