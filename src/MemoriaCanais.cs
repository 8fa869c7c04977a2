/*
 * Decides whether installed memory modules run in single, dual or multi-channel, or are soldered
 * LPDDR, and builds a verdict with title, detail, fix and flags that Json serializes. Concluir
 * combines three clues: each module's channel letter in Pente.Canal, the module count, and an
 * optional bandwidth measurement. The measurement lives in the static fields and a text file.
 * RegistrarMedicao stores it together with a signature of the modules it was taken on, and
 * LerMedicao loads the file at most once. A measurement only counts while that signature still
 * matches the modules passed to Concluir.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Linq;

namespace MonitorPC
{
    internal static class MemoriaCanais
    {
        /// <summary>
        /// Set once the file has been read or a measurement registered, so the file is never read
        /// again and cannot overwrite a fresh value.
        /// </summary>
        private static bool _lido;
        /// <summary>
        /// Measured copy bandwidth in GB/s, rounded to one decimal; null until measured or loaded.
        /// </summary>
        private static double? _copiaGBs;
        /// <summary>
        /// Measurement time as an ISO 8601 round-trip string, shortened for display by DataCurta.
        /// </summary>
        private static string _quando;
        /// <summary>
        /// Module signature (see Assinatura) taken when the measurement was made.
        /// </summary>
        private static string _assinatura;

        // Canal a partir do nome gravado no banco/slot; null quando o nome não indica o canal.
        public static string Canal(string banco, string slot)
        {
            // Bank and slot are joined and uppercased so every pattern is case-insensitive.
            // Patterns are tried in order and the first match wins: "ChannelB-DIMM0" gives "B" by
            // the first, "CHANNEL 1" gives "B" by the third ('A' + 1), and slot "DIMM_A2" or "B1"
            // gives the letter by the slot-only patterns.
            string x = ((banco ?? "") + " | " + (slot ?? "")).ToUpperInvariant();
            Match m = Regex.Match(x, @"CHANNEL\s*[-_]?\s*([A-H])\b"); if (m.Success) return m.Groups[1].Value;
            m = Regex.Match(x, @"\bCH(?:ANNEL)?[-_ ]?([A-H])\b"); if (m.Success) return m.Groups[1].Value;
            m = Regex.Match(x, @"CHANNEL\s*[-_]?\s*(\d)(?!\d)"); if (m.Success) return ((char)('A' + int.Parse(m.Groups[1].Value))).ToString();
            m = Regex.Match((slot ?? "").ToUpperInvariant(), @"(?:DIMM|DDR\d?)[\s_-]?([A-H])[\s_-]?\d"); if (m.Success) return m.Groups[1].Value;
            m = Regex.Match((slot ?? "").ToUpperInvariant(), @"^\s*([A-H])[\s_-]?\d(?!\d)"); if (m.Success) return m.Groups[1].Value;
            return null;
        }

        /// <summary>
        /// Type codes treated as soldered LPDDR; Concluir checks only the first module's type.
        /// </summary>
        private static bool Lpddr(int tipo) { return tipo == 0x1D || tipo == 0x1E || tipo == 0x23 || tipo == 0x24; }

        /// <summary>
        /// Display name for a memory type code; unknown codes give null, and callers leave the name
        /// out.
        /// </summary>
        private static string NomeTipo(int tipo)
        {
            switch (tipo)
            {
                case 0x18: return "DDR3";
                case 0x1A: return "DDR4";
                case 0x22: return "DDR5";
                case 0x1D: return "LPDDR3";
                case 0x1E: return "LPDDR4";
                case 0x23: return "LPDDR5";
                default: return null;
            }
        }

        // Valor abaixo do mínimo do tipo é o clock real (metade da taxa): dobra para obter MT/s.
        private static double? Mts(Pente p)
        {
            // Returns null for a missing or nonpositive rate. The threshold is 4000 for DDR5, 1600
            // for DDR4 and 800 for DDR3. For example, DDR4 reported as 1200 is below 1440 (90%)
            // and becomes 2400, while 1600 stays. Other types have threshold 0 and are never
            // doubled.
            if (!p.MTs.HasValue || p.MTs.Value <= 0) return null;
            double v = p.MTs.Value;
            double baixo = p.Tipo == 0x22 ? 4000 : p.Tipo == 0x1A ? 1600 : p.Tipo == 0x18 ? 800 : 0;
            if (baixo > 0 && v < baixo * 0.9) v *= 2;
            return v;
        }

        /// <summary>
        /// Uses the slowest module's rate times 8 bytes per transfer, divided by 1000. DDR4 at 3200
        /// MT/s gives 25.6 GB/s. Returns null when no module has a usable rate.
        /// </summary>
        public static double? TetoCanalGBs(List<Pente> ps)
        {
            double? t = null;
            foreach (Pente p in ps)
            {
                double? m = Mts(p);
                if (m.HasValue && (!t.HasValue || m.Value < t.Value)) t = m;
            }
            return t.HasValue ? (double?)Math.Round(t.Value * 8.0 / 1000.0, 1) : null;
        }

        /// <summary>
        /// Measurement file, located via Program.CaminhoDados.
        /// </summary>
        private static string Arq { get { return Program.CaminhoDados("memoria_canais.txt"); } }

        private static string Assinatura(List<Pente> ps)
        {
            // Slot=capacity@rate per module, in list order, so the same modules listed in another
            // order give a different signature; missing values become empty or 0.
            return string.Join(";", ps.Select(p => (p.Slot ?? "") + "=" + (p.CapacidadeGB ?? 0) + "@" + (p.MTs ?? 0)).ToArray());
        }

        public static void RegistrarMedicao(double copiaGBs, List<Pente> ps)
        {
            // The value is kept in memory even if the file write below fails, since write errors
            // are swallowed.
            _copiaGBs = Math.Round(copiaGBs, 1);
            _quando = DateTime.Now.ToString("o");
            _assinatura = Assinatura(ps);
            // Marking as read stops a later LerMedicao from replacing this measurement with the
            // file's older one.
            _lido = true;
            // Three lines: value, time, signature. Invariant culture lets LerMedicao parse the
            // value back under any locale.
            try { File.WriteAllText(Arq, _copiaGBs.Value.ToString(CultureInfo.InvariantCulture) + "\n" + _quando + "\n" + _assinatura); } catch { }
        }

        private static void LerMedicao()
        {
            // Runs at most once. Any error leaves the fields as they were. A file with fewer than
            // three lines is ignored, and an unparseable first line leaves _copiaGBs null so the
            // measurement never counts.
            if (_lido) return;
            _lido = true;
            try
            {
                if (!File.Exists(Arq)) return;
                string[] l = File.ReadAllLines(Arq);
                if (l.Length < 3) return;
                double g;
                if (double.TryParse(l[0], NumberStyles.Float, CultureInfo.InvariantCulture, out g)) _copiaGBs = g;
                _quando = l[1]; _assinatura = l[2];
            }
            catch { }
        }

        /// <summary>
        /// Checks run in a fixed order, and the first that applies returns: no modules, LPDDR, one
        /// module, all modules on one channel, two or more channels, measurement proving dual, and
        /// finally undetermined.
        /// </summary>
        public static Conclusao Concluir(List<Pente> ps)
        {
            Conclusao c = new Conclusao();
            LerMedicao();
            if (ps == null || ps.Count == 0)
            {
                c.Modo = "indefinido"; c.Titulo = "Não foi possível ler os pentes de memória"; c.Fonte = "nenhuma";
                c.Detalhe = "O Windows não informou os módulos (WMI sem resposta). Confira na BIOS ou no CPU-Z (aba Memory, campo Channel).";
                return c;
            }
            int tipo = ps[0].Tipo; string nomeTipo = NomeTipo(tipo);

            if (Lpddr(tipo))
            {
                c.Modo = "soldada"; c.Fonte = "tipo de memória"; c.Titulo = "Memória " + nomeTipo + " soldada na placa";
                c.Detalhe = "Memória LPDDR vem soldada e organizada pelo fabricante em vários canais estreitos. Não existe single/dual para o técnico ajustar aqui.";
                return c;
            }

            double? teto = TetoCanalGBs(ps);
            // A medição só conta se corresponde aos pentes de hoje (troca de pente = medição antiga inválida)
            bool medido = _copiaGBs.HasValue && _assinatura == Assinatura(ps) && teto.HasValue;
            // The copy figure is doubled into total traffic. With a 25.6 GB/s ceiling, copy 15
            // gives 30 > 26.88 (ceiling +5%), which proves dual. Copy 6 gives 18 < 20.48 (80% of
            // ceiling), which suggests single.
            double? quad = medido ? (double?)(_copiaGBs.Value * 2.0) : null;
            bool provaDual = quad.HasValue && quad.Value > teto.Value * 1.05;
            bool provaSingle = medido && _copiaGBs.Value * 3.0 < teto.Value * 0.8;
            // Only built when measured, which also guarantees quad and teto have values here.
            string provaTxt = medido ? "Medido no Raio-X de " + DataCurta(_quando) + ": " + Math.Round(quad.Value, 1) + " GB/s de tráfego com várias threads; o teto de UM canal desta memória é " + teto.Value + " GB/s." : null;

            int n = ps.Count;
            List<string> canais = ps.Where(p => p.Canal != null).Select(p => p.Canal).Distinct().OrderBy(x => x).ToList();
            bool todosComCanal = ps.All(p => p.Canal != null);
            string slotsTxt = string.Join(", ", ps.Select(p => (p.Slot ?? "?") + (p.CapacidadeGB.HasValue ? " (" + p.CapacidadeGB.Value.ToString("0.#") + " GB)" : "")).ToArray());

            // Checked before channel names, so a lone module is single even when its channel is
            // unknown.
            if (n == 1)
            {
                c.Modo = "single"; c.Fonte = "quantidade de pentes"; c.Problema = true;
                c.Titulo = "Memória em single channel (1 pente só)";
                c.Detalhe = "Só há um pente (" + slotsTxt + "). Com um pente a memória trabalha em um canal: metade da banda que a placa oferece. Pesa em jogo, em vídeo integrado e em multitarefa.";
                c.Solucao = "Coloque um segundo pente igual (mesma capacidade e velocidade" + (nomeTipo != null ? ", " + nomeTipo : "") + ") no slot do OUTRO canal - o manual da placa indica qual (normalmente A2 + B2).";
                if (provaDual) { c.Suspeita = true; c.Detalhe += " Estranho: a medição passou do teto de um canal - confira se há pente que o Windows não listou."; }
                if (provaTxt != null) c.Detalhe += " " + provaTxt;
                return c;
            }

            // Applies only when every module has a channel; one unnamed module makes this fall
            // through to the later checks.
            if (todosComCanal && canais.Count == 1)
            {
                c.Modo = "single"; c.Fonte = "slots"; c.Problema = true;
                c.Titulo = "Memória em single channel: os " + n + " pentes estão no canal " + canais[0];
                c.Detalhe = "Pentes em " + slotsTxt + " - todos no mesmo canal. Assim a placa usa só um canal e a memória rende metade.";
                // Suggests channel B when the modules sit on A, otherwise A.
                string outro = canais[0] == "A" ? "B" : "A";
                c.Solucao = "Desligue o PC e mova um dos pentes para um slot do canal " + outro + " (ex.: " + outro + "2). Não custa nada e dobra a banda de memória.";
                // When the measurement contradicts the slots, only the warning is appended, not
                // the measurement text.
                if (provaDual) { c.Suspeita = true; c.Detalhe += " A medição, porém, passou do teto de um canal: o nome dos slots desta placa pode não seguir o padrão - confira no CPU-Z (Memory > Channel)."; }
                else if (provaTxt != null) c.Detalhe += " " + provaTxt;
                return c;
            }

            // Four or more letters count as multi, two or three as dual; modules without a channel
            // are ignored here.
            if (canais.Count >= 2)
            {
                c.Modo = canais.Count >= 4 ? "multi" : "dual";
                c.Fonte = provaDual ? "slots e medição" : "slots";
                c.Titulo = (canais.Count >= 4 ? "Memória em quad channel" : "Memória em dual channel") + (provaDual ? " (confirmado pela medição)" : "");
                c.Detalhe = "Pentes em " + slotsTxt + " - canais " + string.Join(" e ", canais.ToArray()) + ".";
                var soma = new Dictionary<string, double>();
                // Capacity summed per channel, with missing capacity counted as 0. A=8+8 and B=16
                // are equal, but A=16 and B=8 mark a partial dual.
                foreach (Pente p in ps) if (p.Canal != null) soma[p.Canal] = (soma.ContainsKey(p.Canal) ? soma[p.Canal] : 0) + (p.CapacidadeGB ?? 0);
                if (soma.Values.Distinct().Count() > 1)
                {
                    c.Detalhe += " Os canais têm capacidades diferentes (" + string.Join(" x ", soma.OrderBy(k => k.Key).Select(k => k.Key + " " + k.Value.ToString("0.#") + " GB").ToArray()) + "): só a parte igual trabalha em dual; o que sobra roda em single.";
                    c.Solucao = "Para dual completo, use pentes de mesma capacidade nos dois canais.";
                    c.Problema = true; c.Titulo = "Memória em dual channel parcial (capacidades diferentes)";
                }
                if (provaTxt != null) c.Detalhe += " " + provaTxt;
                // A single-channel measurement overrides the dual title, including a partial-dual
                // title set above, unless the measurement also proved dual.
                if (!provaDual && provaSingle)
                {
                    // Slots em canais distintos, mas a banda medida é de um canal só: mau contato ou defeito
                    c.Suspeita = true; c.Problema = true; c.Titulo = "Slots dizem dual channel, mas a banda medida é de canal único";
                    c.Solucao = "Desligue, retire e reencaixe os pentes (com o PC fora da tomada), limpe os contatos e confira na BIOS/CPU-Z se aparece Dual. Se continuar, teste cada pente sozinho em cada slot: um canal da placa ou um pente pode estar com defeito.";
                }
                return c;
            }

            // Slots sem canal no nome e medição provando dual = ainda é dual
            if (provaDual)
            {
                c.Modo = "dual"; c.Fonte = "medição";
                c.Titulo = "Memória em dual channel (confirmado pela medição)";
                c.Detalhe = "Esta placa não informa o canal no nome dos slots (" + slotsTxt + "), mas a banda medida passou do máximo físico de um canal - só é possível com dois ou mais trabalhando. " + provaTxt;
                return c;
            }

            // Flagged as a problem only when a matching measurement points to single channel.
            c.Modo = "indefinido"; c.Fonte = medido ? "medição inconclusiva" : "slots sem canal";
            c.Titulo = "Não dá para afirmar se está em dual channel";
            c.Detalhe = "Esta placa grava nomes genéricos nos slots (" + slotsTxt + "), que não dizem o canal. " + (medido ? (provaSingle ? "E a banda medida ficou bem abaixo do teto de UM canal - forte sinal de single channel. " : "A banda medida não passou do teto de um canal, então não prova dual. ") + provaTxt : "Rode o Raio-X (Modo Gamer): ele mede a banda com várias threads e, se passar do teto de um canal, confirma o dual.");
            c.Solucao = "Confira no CPU-Z (Memory > Channel) ou na BIOS. Pela regra geral, com 2 pentes eles devem ficar em A2 e B2.";
            if (medido && provaSingle) c.Problema = true;
            return c;
        }

        private static string DataCurta(string iso)
        {
            DateTime d;
            // Gives "?" when the stored time is missing or unparseable.
            return DateTime.TryParse(iso, null, DateTimeStyles.RoundtripKind, out d) ? d.ToString("dd/MM HH:mm") : "?";
        }

        public static string Json(List<Pente> ps)
        {
            // Concluir handles a null list, so a null input still yields a verdict, an empty
            // module array and a null ceiling.
            Conclusao c = Concluir(ps);
            var itens = new List<string>();
            if (ps != null) foreach (Pente p in ps)
                    itens.Add(J.Obj(J.PS("slot", p.Slot), J.PS("banco", p.Banco), J.PS("canal", p.Canal), J.PN("capacidadeGB", p.CapacidadeGB)));
            return J.Obj(J.PS("modo", c.Modo), J.PS("titulo", c.Titulo), J.PS("detalhe", c.Detalhe), J.PS("solucao", c.Solucao), J.PS("fonte", c.Fonte), J.PB("problema", c.Problema), J.PB("suspeita", c.Suspeita), J.PN("tetoCanalGBs", ps != null ? TetoCanalGBs(ps) : null), J.P("pentes", J.Arr(itens)));
        }

        /// <summary>
        /// Verdict fields. Modo is one of indefinido, soldada, single, dual or multi. Problema
        /// means something to fix. Suspeita means the measurement and the module data disagree.
        /// </summary>
        public class Conclusao
        {
            public string Modo;
            public string Titulo;
            public string Detalhe;
            public string Solucao;
            public string Fonte;
            public bool Problema;
            public bool Suspeita;
        }
    }
}
