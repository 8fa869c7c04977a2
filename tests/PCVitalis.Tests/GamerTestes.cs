using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Comum;
using Microsoft.Win32;
using MonitorPC;
using Xunit;

namespace PCVitalis.Tests
{
    public class GamerTestes
    {
        const string Umd = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}\0000\UMD";

        static string Backup { get { return Program.CaminhoDados("gamer_backup.txt"); } }

        static byte[] Texto(char c) { return new byte[] { (byte)c, 0 }; }

        static object ValorUmd(string nome)
        {
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(Umd)) return k.GetValue(nome);
        }

        static Pente P(string slot, double gb, string canal, int tipo = 0x1A)
        {
            return new Pente { Slot = slot, Banco = "BANK 0", Canal = canal, CapacidadeGB = gb, MTs = 3200, Tipo = tipo };
        }

        [Fact]
        public void RaioX_mede_a_banda_e_registra_a_medicao()
        {
            var r = Ambiente.Resultado(Ambiente.Ferramenta("/api/gamer/raiox", "{}"));
            Assert.Equal("gamer_raiox", Js.S(r, "tipo"));
            Assert.True(double.Parse(Js.S(r, "copiaGBs"), CultureInfo.InvariantCulture) > 0);
            Assert.True(File.Exists(Path.Combine(Program.PastaDados, "memoria_canais.txt")));
            Assert.Contains("Medido no Raio-X", Js.S(r["memoria"], "detalhe"));
        }

        [Fact]
        public void Aplicar_na_AMD_grava_o_perfil_e_reverter_desfaz()
        {
            Ambiente.Preparar();
            File.Delete(Backup);
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(Umd.Substring(0, Umd.Length - 4)))
                k.SetValue("DriverDesc", "AMD Radeon RX 6600");
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(Umd))
            {
                k.SetValue("TFQ", Texto('3'), RegistryValueKind.Binary);
                k.DeleteValue("FlipQueueSize", false);
            }

            var r = Ambiente.Resultado(Ambiente.Ferramenta("/api/gamer/aplicar", "{}"));
            Assert.True(Js.B(r, "aplicado"));
            Assert.Equal(Texto('1'), ValorUmd("FlipQueueSize"));
            Assert.Equal(Texto('2'), ValorUmd("TFQ"));
            Assert.Contains("|TFQ\t3300", File.ReadAllText(Backup));

            r = Ambiente.Resultado(Ambiente.Ferramenta("/api/gamer/reverter", "{}"));
            Assert.True(Js.B(r, "ok"));
            Assert.Equal(Texto('3'), ValorUmd("TFQ"));
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(Umd)) Assert.DoesNotContain("FlipQueueSize", k.GetValueNames());
            Assert.False(File.Exists(Backup));

            r = Ambiente.Resultado(Ambiente.Ferramenta("/api/gamer/reverter", "{}"));
            Assert.Contains("Nada a desfazer", Js.S(r, "resumo"));
        }

        [Fact]
        public void Aplicar_na_NVIDIA_sem_nvapi_anota_a_falha()
        {
            Ambiente.Preparar();
            string wmi = Ambiente.Temp("wmi"), orig = Path.Combine(Ambiente.Pasta, "wmi");
            foreach (string f in Directory.GetFiles(orig, "*", SearchOption.AllDirectories))
            {
                string d = wmi + f.Substring(orig.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(d));
                File.Copy(f, d);
            }
            File.WriteAllText(Path.Combine(wmi, "cimv2", "Win32_VideoController.json"), "[{\"Name\": \"NVIDIA GeForce RTX 3060\"}]");
            try
            {
                Environment.SetEnvironmentVariable("WMI_DADOS", wmi);
                var r = Ambiente.Resultado(Ambiente.Ferramenta("/api/gamer/aplicar", "{}"));
                Assert.False(Js.B(r, "ok"));
                Assert.Contains((object[])r["falhas"], f => Js.S(f, "motivo").Contains("nvapi64.dll"));

                File.WriteAllText(Backup, "nvdrs\t1057EB71\t5\nregtxt\tHKCU|Software\\PCVTeste|Valor\tantigo\n");
                r = Ambiente.Resultado(Ambiente.Ferramenta("/api/gamer/reverter", "{}"));
                Assert.Equal("1", Js.S(r, "desfeitos"));
                Assert.Equal("nvdrs\t1057EB71\t5", File.ReadAllText(Backup).Trim());
            }
            finally { Environment.SetEnvironmentVariable("WMI_DADOS", orig); File.Delete(Backup); }
        }

        [Fact]
        public void Concluir_pela_quantidade_tipo_e_canais_dos_pentes()
        {
            Ambiente.Preparar();
            Assert.Equal("indefinido", MemoriaCanais.Concluir(new List<Pente>()).Modo);
            Assert.Equal("soldada", MemoriaCanais.Concluir(new List<Pente> { P("lp", 8, null, 0x1E), P("lp2", 8, null, 0x1E) }).Modo);

            var casos = new Dictionary<string, List<Pente>> {
                { "single|quantidade de pentes|True", new List<Pente> { P("so", 8, "A") } },
                { "single|slots|True", new List<Pente> { P("a1", 8, "A"), P("a2", 8, "A") } },
                { "dual|slots|False", new List<Pente> { P("da", 8, "A"), P("db", 8, "B") } },
                { "dual|slots|True", new List<Pente> { P("pa", 8, "A"), P("pb", 16, "B") } } };
            foreach (var c in casos)
            {
                var r = MemoriaCanais.Concluir(c.Value);
                Assert.Equal(c.Key, r.Modo + "|" + r.Fonte + "|" + r.Problema);
            }
        }

        [Fact]
        public void Concluir_usa_a_medicao_contra_o_teto_de_um_canal()
        {
            Ambiente.Preparar();
            var slotsDual = new List<Pente> { P("ma", 8, "A"), P("mb", 8, "B") };
            MemoriaCanais.RegistrarMedicao(5, slotsDual);
            var c = MemoriaCanais.Concluir(slotsDual);
            Assert.True(c.Suspeita && c.Problema);
            Assert.Contains("canal único", c.Titulo);

            var genericos = new List<Pente> { P("DIMM 0", 8, null), P("DIMM 1", 8, null) };
            MemoriaCanais.RegistrarMedicao(20, genericos);
            c = MemoriaCanais.Concluir(genericos);
            Assert.Equal("dual", c.Modo);
            Assert.Equal("medição", c.Fonte);
        }

        [Fact]
        public void Canal_le_o_canal_do_banco_ou_do_slot()
        {
            Assert.Equal("A", MemoriaCanais.Canal("P0 CHANNEL A", "DIMM 1"));
            Assert.Equal("B", MemoriaCanais.Canal("BANK 0", "ChannelB-DIMM0"));
            Assert.Equal("A", MemoriaCanais.Canal("CH-A", null));
            Assert.Equal("B", MemoriaCanais.Canal("Channel 1", "DIMM 0"));
            Assert.Equal("A", MemoriaCanais.Canal("BANK 0", "DIMM_A1"));
            Assert.Equal("B", MemoriaCanais.Canal(null, "B2"));
            Assert.Null(MemoriaCanais.Canal("BANK 0", "DIMM 0"));
        }
    }
}
