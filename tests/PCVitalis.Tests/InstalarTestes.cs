using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using MonitorPC;
using Xunit;

namespace PCVitalis.Tests
{
    public class InstalarTestes
    {
        [Fact]
        public void MigrarChaveRegistro_copia_subchaves_sem_sobrescrever_e_apaga_a_origem()
        {
            string de = @"SOFTWARE\PCVitalisTeste\De" + Guid.NewGuid().ToString("N"), para = @"SOFTWARE\PCVitalisTeste\Para" + Guid.NewGuid().ToString("N");
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(de))
            {
                k.SetValue("a", "novo");
                k.SetValue("n", 7, RegistryValueKind.DWord);
                using (RegistryKey sub = k.CreateSubKey("sub")) sub.SetValue("c", "x");
            }
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(para)) k.SetValue("a", "antigo");
            try
            {
                Gerenciado.MigrarChaveRegistro(de, para);
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(para))
                using (RegistryKey sub = k.OpenSubKey("sub"))
                {
                    Assert.Equal("antigo", k.GetValue("a"));
                    Assert.Equal(7, k.GetValue("n"));
                    Assert.Equal(RegistryValueKind.DWord, k.GetValueKind("n"));
                    Assert.Equal("x", sub.GetValue("c"));
                }
                Assert.Null(Registry.LocalMachine.OpenSubKey(de));
            }
            finally { Registry.LocalMachine.DeleteSubKeyTree(para, false); }
        }

        [Fact]
        public void CodigoDoArquivo_le_o_codigo_no_nome_do_instalador()
        {
            string pasta = Ambiente.Temp("setup");
            foreach (string dll in Directory.GetFiles(Ambiente.Pasta, "*.dll")) File.Copy(dll, Path.Combine(pasta, Path.GetFileName(dll)));
            string exe = Path.Combine(pasta, "PCVitalis_Setup_XYZ7 (2).exe");
            File.Copy(Path.Combine(Ambiente.Pasta, "PCVitalis.exe"), exe);
            MethodInfo m = Assembly.LoadFile(exe).GetType("MonitorPC.ConfigAgente").GetMethod("CodigoDoArquivo", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
            Assert.Equal("XYZ7", m.Invoke(null, null));
        }

        [Fact]
        public void Desinstalar_silencioso_remove_a_entrada_do_Painel_de_Controle()
        {
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(Gerenciado.RegUninstall))
            {
                k.SetValue("DisplayName", "PCVitalis - Suporte remoto");
                k.Flush();
            }
            using (Process p = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(Ambiente.Pasta, "PCVitalis.exe") + "\" --desinstalar --silencioso")
                { UseShellExecute = false, WorkingDirectory = Ambiente.Temp("desinstalar") }))
            {
                Assert.True(p.WaitForExit(60000));
                Assert.Equal(0, p.ExitCode);
            }
            Assert.Null(Registry.LocalMachine.OpenSubKey(Gerenciado.RegUninstall));
        }
    }
}
