using System;
using System.Collections.Generic;
using System.Threading;
using Comum;

namespace MonitorPC
{
    /// <summary>
    /// Teste de estresse do computador.
    /// SEGURO POR DESENHO: tem tempo fixo e o agente o corta sozinho ao atingir a
    /// temperatura máxima, mesmo se o navegador cair.
    /// Escreve só na memória RAM — nunca grava no disco nem no SSD.
    /// </summary>
    internal static class Estresse
    {
        static readonly object _trava = new object();
        static volatile bool _rodando;
        static volatile int _geracao;   // cada teste tem a sua: um trabalho de teste anterior não segue no novo
        public static volatile string Tipo;
        public static DateTime Inicio, Fim;
        public static volatile string Mensagem = "";
        public static volatile string MotivoFim = "";
        public static int Threads;

        public static bool Ativo { get { return _rodando; } }

        public static string Iniciar(string tipo, int segundos, int intensidade)
        {
            lock (_trava)
            {
                if (_rodando) return "Já existe um teste em andamento.";
                if (segundos < 10) segundos = 10;
                if (segundos > 3600) segundos = 3600;
                if (intensidade <= 0 || intensidade > 100) intensidade = 100;

                Tipo = tipo;
                Inicio = DateTime.Now;
                Fim = Inicio.AddSeconds(segundos);
                Mensagem = "";
                MotivoFim = "";
                ErrosMemoria = 0;
                MBAlocados = 0;
                MBTestados = 0;
                CiclosMemoria = 0;
                Threads = 0;
                _threads = new List<Thread>();
                _rodando = true;
                int g = ++_geracao;

                if (tipo == "cpu")
                {
                    int qtd = Environment.ProcessorCount * intensidade / 100;
                    if (qtd < 1) qtd = 1;
                    Threads = qtd;
                    for (int i = 0; i < qtd; i++)
                    {
                        var t = new Thread(delegate () { TrabalhoCpu(g); });
                        t.IsBackground = true;
                        t.Priority = ThreadPriority.Normal;
                        t.Start();
                        _threads.Add(t);
                    }
                    Mensagem = "Todos os " + qtd + " núcleos lógicos em carga total.";
                }
                else if (tipo == "memoria")
                {
                    var t = new Thread(delegate (object i) { TrabalhoMemoria(i, g); });
                    t.IsBackground = true;
                    t.Start(intensidade);
                    _threads.Add(t);
                    Threads = 1;
                    Mensagem = "Reservando memória e gravando padrões de teste...";
                }
                else if (tipo == "gpu")
                {
                    // O teste da placa roda no NAVEGADOR, com WebGL, para usar a GPU de
                    // verdade. O agente não tem como mandar a GPU trabalhar daqui.
                    Mensagem = "Carga aplicada pelo navegador. Mantenha esta janela visível.";
                    var t = new Thread(delegate () { TrabalhoRelogio(g); });
                    t.IsBackground = true;
                    t.Start();
                    _threads.Add(t);
                }
                else
                {
                    _rodando = false;
                    return "Tipo de teste desconhecido.";
                }
                return null;
            }
        }

        public static void Parar(string motivo)
        {
            lock (_trava)
            {
                if (!_rodando) return;
                _rodando = false;
                MotivoFim = motivo;
                Fim = DateTime.Now;
            }
        }

        /// <summary>Limites de temperatura (°C) para parar o teste por segurança.</summary>
        public static double TempCorte = 95;
        public const double CORTE_GPU_NUCLEO = 95;
        public const double CORTE_GPU_HOTSPOT = 110;

        /// <summary>Motivo para cortar o teste, ou null; se não der pra ler, não corta.</summary>
        public static string MotivoCorte(double? cpuTemp, double? gpuNucleo, double? gpuHotspot)
        {
            if (cpuTemp.HasValue && cpuTemp.Value >= TempCorte)
                return "o processador chegou a " + cpuTemp.Value.ToString("0") + " °C";
            if (gpuNucleo.HasValue && gpuNucleo.Value >= CORTE_GPU_NUCLEO)
                return "o núcleo da placa de vídeo chegou a " + gpuNucleo.Value.ToString("0") + " °C";
            if (gpuHotspot.HasValue && gpuHotspot.Value >= CORTE_GPU_HOTSPOT)
                return "o hotspot da placa de vídeo chegou a " + gpuHotspot.Value.ToString("0") + " °C";
            return null;
        }

        /// <summary>Chamado pelo monitor a cada leitura: corta o teste se passar do tempo ou esquentar demais.</summary>
        public static void VerificarSeguranca(double? cpuTemp, double? gpuNucleo, double? gpuHotspot)
        {
            if (!_rodando) return;
            if (DateTime.Now >= Fim) { Parar("Tempo do teste concluído."); return; }
            string corte = MotivoCorte(cpuTemp, gpuNucleo, gpuHotspot);
            if (corte != null)
                Parar("PARADO POR SEGURANÇA: " + corte + ".");
        }

        // Carga de GPU: nada para o processador fazer além de esperar o tempo acabar.
        static void TrabalhoRelogio(int g)
        {
            while (_rodando && g == _geracao && DateTime.Now < Fim)
                Thread.Sleep(200);
            lock (_trava) if (g == _geracao) Parar("Tempo do teste concluído.");
        }

        // Uma carga decente: operações de ponto flutuante sem parar
        static void TrabalhoCpu(int g)
        {
            double x = 1.0001, y = 3.14159;
            while (_rodando && g == _geracao && DateTime.Now < Fim)
            {
                for (int i = 0; i < 2000000; i++)
                {
                    x = Math.Sqrt(x * x + 1.0000001) + y * 0.5;
                    y = x - Math.Floor(x);
                    if (x > 1e12) x = 1.0001;
                }
            }
        }

        /// <summary>
        /// Reserva blocos de memória até a fração pedida da RAM livre, grava um padrão
        /// calculado, depois lê e confere, varrendo sem parar. Tudo na RAM.
        ///
        /// Num processo de 32 bits o teste fica limitado a 1100 MB.
        /// </summary>
        public static long ErrosMemoria, MBAlocados, MBTestados;
        public static int CiclosMemoria;

        static void TrabalhoMemoria(object intensidadeObj, int g)
        {
            int intensidade = (int)intensidadeObj;
            var blocos = new List<long[]>();
            try
            {
                // Fração da RAM LIVRE na proporção da intensidade; sem leitura, supõe 2 GB.
                double ramLivreGB = 2;
                try
                {
                    if (Program.Col != null && Program.Col.Win.RamLivreGB.HasValue)
                        ramLivreGB = Program.Col.Win.RamLivreGB.Value;
                }
                catch { }
                long teto = (long)(ramLivreGB * 1024 * intensidade / 100.0);
                if (IntPtr.Size == 4 && teto > 1100) teto = 1100;   // limite do processo de 32 bits
                if (teto < 64) teto = 64;

                while (_rodando && g == _geracao && MBAlocados < teto && DateTime.Now < Fim)
                {
                    try
                    {
                        var b = new long[32L * 1024 * 1024 / 8];   // 32 MB por bloco
                        blocos.Add(b);
                        MBAlocados += 32;
                    }
                    catch (OutOfMemoryException)
                    {
                        Mensagem = "Memória disponível menor que o pedido: testando " + MBAlocados + " MB.";
                        break;
                    }
                }

                // Padrão inicial, e a cada passada o padrão é invertido — assim até memória
                // que falha só depois de gravada é pega.
                long semente = 0x5DEECE66DL;
                if (g != _geracao) return;
                foreach (var b in blocos) Gravar(b, semente);
                Mensagem = "Testando " + MBAlocados + " MB de memória...";

                while (_rodando && g == _geracao && DateTime.Now < Fim)
                {
                    long proximo = ~semente;
                    foreach (var b in blocos)
                    {
                        if (!_rodando || g != _geracao || DateTime.Now >= Fim) break;
                        ErrosMemoria += Conferir(b, semente);
                        Gravar(b, proximo);      // grava o padrão já invertido, fica pronto pra próxima volta
                        MBTestados += 32;
                    }
                    semente = proximo;
                    CiclosMemoria++;
                }
            }
            catch (Exception ex) { Mensagem = "Erro no teste de memória: " + ex.Message; }
            finally
            {
                // Solta as referências e deixa o GC (Coletor de Lixo) liberar os blocos.
                blocos.Clear();
                blocos = null;
                GC.Collect();
                lock (_trava) if (g == _geracao) Parar(MotivoFim == "" ? "Tempo do teste concluído." : MotivoFim);
            }
        }

        static void Gravar(long[] b, long semente)
        {
            for (int i = 0; i < b.Length; i++)
                b[i] = ((long)i * 2654435761L) ^ semente;   // hash simples: difícil de "coincidir" por acaso
        }

        static long Conferir(long[] b, long semente)
        {
            long erros = 0;
            for (int i = 0; i < b.Length; i++)
                if (b[i] != ((long)i * 2654435761L ^ semente)) erros++;
            return erros;
        }

        public static string Json()
        {
            bool ativo = _rodando;
            DateTime fim = Fim;
            double restante = ativo ? Math.Max(0, (fim - DateTime.Now).TotalSeconds) : 0;
            DateTime fimEfetivo = ativo ? DateTime.Now : fim;
            double decorrido = fimEfetivo - Inicio > TimeSpan.Zero ? (fimEfetivo - Inicio).TotalSeconds : 0;
            if (Tipo == null) return "null";
            return J.Obj(
                J.PB("ativo", ativo),
                J.PS("tipo", Tipo),
                J.PN("segundosRestantes", Math.Round(restante)),
                J.PN("segundosDecorridos", Math.Round(decorrido)),
                J.PN("threads", Threads),
                J.PN("errosMemoria", ErrosMemoria),
                J.PN("mbAlocados", MBAlocados),
                J.PN("mbTestados", MBTestados),
                J.PN("ciclosMemoria", CiclosMemoria),
                J.PS("mensagem", Mensagem),
                J.PS("motivoFim", MotivoFim),
                J.PS("inicio", Inicio.ToString("o"))
            );
        }

        static List<Thread> _threads = new List<Thread>();
    }
}
