using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using LibreHardwareMonitor.Hardware;
using Microsoft.Win32;

namespace MonitorPC
{
    /// <summary>
    /// Junta o que o painel mostra: sensores (LibreHardwareMonitor), dados do Windows (WMI),
    /// discos com SMART, memória, carga e os eventos do Windows (serviços que falham e erros agrupados).
    /// </summary>
    internal class Coletor
    {
        public InfoWindows Win = new InfoWindows();
        /// <summary>Última consulta do painel (UTC): sem consulta há 30 s o monitor fica ocioso.</summary>
        public DateTime UltimoAcesso;
        public double? UltimaCpuTemp;
        public double? UltimaGpuNucleo;
        public double? UltimaGpuHotspot;

        Computer _pc;
        readonly object _trava = new object();
        List<string> _sensores = new List<string>();
        List<GrupoEvento> _eventos = new List<GrupoEvento>();
        List<ServicosFalhos.Diag> _servicos = new List<ServicosFalhos.Diag>();

        static readonly HashSet<long> IdsServico = new HashSet<long> { 7000, 7001, 7003, 7009, 7011, 7022, 7023, 7024, 7026, 7031, 7034, 7038 };

        public void Iniciar()
        {
            try
            {
                _pc = new Computer();
                _pc.IsCpuEnabled = true;
                _pc.IsGpuEnabled = true;
                _pc.IsMemoryEnabled = true;
                _pc.Open();
            }
            catch { _pc = null; }
        }

        public void Fechar()
        {
            try { if (_pc != null) _pc.Close(); } catch { }
        }

        // ------------------------------------------------------------------ sensores

        public void Atualizar()
        {
            if (_pc == null) return;
            _pc.Accept(new UpdateVisitor());
            List<string> lista = new List<string>();
            double? cpu = null, cpuPacote = null, gpu = null, hotspot = null;
            foreach (IHardware h in _pc.Hardware)
            {
                List<IHardware> todos = new List<IHardware> { h };
                todos.AddRange(h.SubHardware);
                foreach (IHardware hw in todos)
                    foreach (ISensor s in hw.Sensors)
                    {
                        double? v = s.Value.HasValue ? (double?)Math.Round(s.Value.Value, 1) : null;
                        lista.Add(J.Obj(J.PS("hardware", hw.Name), J.PS("tipoHardware", hw.HardwareType.ToString()),
                            J.PS("tipo", s.SensorType.ToString()), J.PS("nome", s.Name), J.PN("valor", v)));
                        if (s.SensorType != SensorType.Temperature || !v.HasValue || v.Value <= 0) continue;
                        string n = (s.Name ?? string.Empty).ToLowerInvariant();
                        if (hw.HardwareType == HardwareType.Cpu)
                        {
                            if (!cpu.HasValue || v.Value > cpu.Value) cpu = v;
                            if (n.Contains("package") || n.Contains("pkg") || n.Contains("tctl") || n.Contains("tdie")) cpuPacote = v;
                        }
                        else if (hw.HardwareType == HardwareType.GpuNvidia || hw.HardwareType == HardwareType.GpuAmd || hw.HardwareType == HardwareType.GpuIntel)
                        {
                            if (n.Contains("hot spot") || n.Contains("hotspot")) hotspot = v;
                            else if (n.Contains("core") && (!gpu.HasValue || v.Value > gpu.Value)) gpu = v;
                        }
                    }
            }
            lock (_trava) _sensores = lista;
            UltimaCpuTemp = cpuPacote ?? cpu;
            UltimaGpuNucleo = gpu;
            UltimaGpuHotspot = hotspot;
        }

        // ------------------------------------------------------------------ WMI

        static double? N(Dictionary<string, object> d, string nome)
        {
            double v;
            string s = Wmi.S(d, nome);
            return s != null && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? (double?)v : null;
        }

        static DateTime? DataWmi(string s)
        {
            DateTime d;
            if (s == null || s.Length < 14) return null;
            return DateTime.TryParseExact(s.Substring(0, 14), "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out d) ? (DateTime?)d : null;
        }

        static Dictionary<string, object> Primeiro(string wql)
        {
            List<Dictionary<string, object>> l = Wmi.Cim(wql);
            return l.Count > 0 ? l[0] : new Dictionary<string, object>();
        }

        public void CarregarInfoWindows()
        {
            InfoWindows w = Win;
            w.PcNome = Environment.MachineName;
            w.Usuario = Environment.UserName;
            w.Arquitetura = Environment.Is64BitOperatingSystem ? "64 bits" : "32 bits";

            Dictionary<string, object> cs = Primeiro("SELECT Manufacturer, Model, PCSystemType, TotalPhysicalMemory FROM Win32_ComputerSystem");
            w.Fabricante = Wmi.S(cs, "Manufacturer");
            w.Modelo = Wmi.S(cs, "Model");
            double? tipo = N(cs, "PCSystemType");
            w.TipoMaquina = tipo == 2 ? "notebook" : tipo == 1 || tipo == 3 ? "desktop" : tipo.HasValue ? "outro" : null;
            double? ram = N(cs, "TotalPhysicalMemory");
            if (ram.HasValue) w.RamTotalGB = Math.Round(ram.Value / 1073741824.0, 1);

            Dictionary<string, object> so = Primeiro("SELECT Caption, Version, OSArchitecture FROM Win32_OperatingSystem");
            w.So = Wmi.S(so, "Caption") ?? Environment.OSVersion.VersionString;
            w.SoVersao = Wmi.S(so, "Version") ?? Environment.OSVersion.Version.ToString();
            w.Arquitetura = Wmi.S(so, "OSArchitecture") ?? w.Arquitetura;

            Dictionary<string, object> bios = Primeiro("SELECT Manufacturer, SMBIOSBIOSVersion, ReleaseDate FROM Win32_BIOS");
            w.Bios = ((Wmi.S(bios, "Manufacturer") ?? string.Empty) + " " + (Wmi.S(bios, "SMBIOSBIOSVersion") ?? string.Empty)).Trim();
            DateTime? bd = DataWmi(Wmi.S(bios, "ReleaseDate"));
            w.BiosData = bd.HasValue ? bd.Value.ToString("dd/MM/yyyy") : null;

            Dictionary<string, object> placa = Primeiro("SELECT Manufacturer, Product FROM Win32_BaseBoard");
            w.PlacaMae = Wmi.S(placa, "Product");
            w.PlacaMaeFabricante = Wmi.S(placa, "Manufacturer");

            Dictionary<string, object> cpu = Primeiro("SELECT Name, SocketDesignation, MaxClockSpeed, NumberOfCores, NumberOfLogicalProcessors FROM Win32_Processor");
            w.CpuNome = (Wmi.S(cpu, "Name") ?? string.Empty).Trim();
            w.CpuSocket = Wmi.S(cpu, "SocketDesignation");
            w.CpuMaxMHz = N(cpu, "MaxClockSpeed");
            w.CpuNucleos = N(cpu, "NumberOfCores");
            w.CpuThreads = N(cpu, "NumberOfLogicalProcessors") ?? Environment.ProcessorCount;

            List<string> gpus = new List<string>();
            foreach (Dictionary<string, object> g in Wmi.Cim("SELECT Name FROM Win32_VideoController"))
                if (Wmi.S(g, "Name") != null) gpus.Add(Wmi.S(g, "Name"));
            w.GpusWmi = gpus;

            List<string> modulos = new List<string>();
            List<Pente> pentes = new List<Pente>();
            foreach (Dictionary<string, object> m in Wmi.Cim("SELECT BankLabel, DeviceLocator, Capacity, Speed, ConfiguredClockSpeed, SMBIOSMemoryType, Manufacturer, PartNumber FROM Win32_PhysicalMemory"))
            {
                Pente p = new Pente();
                p.Slot = Wmi.S(m, "DeviceLocator");
                p.Banco = Wmi.S(m, "BankLabel");
                p.Canal = MemoriaCanais.Canal(p.Banco, p.Slot);
                double? cap = N(m, "Capacity");
                p.CapacidadeGB = cap.HasValue ? (double?)Math.Round(cap.Value / 1073741824.0, 1) : null;
                double? vel = N(m, "ConfiguredClockSpeed");
                p.MTs = vel.HasValue && vel.Value > 0 ? vel : N(m, "Speed");
                p.Tipo = (int)(N(m, "SMBIOSMemoryType") ?? 0);
                pentes.Add(p);
                modulos.Add(((p.Slot ?? "?") + ": " + (p.CapacidadeGB.HasValue ? p.CapacidadeGB.Value.ToString("0.#", CultureInfo.InvariantCulture) + " GB " : string.Empty)
                    + (p.MTs.HasValue ? p.MTs.Value + " MT/s " : string.Empty)
                    + ((Wmi.S(m, "Manufacturer") ?? string.Empty) + " " + (Wmi.S(m, "PartNumber") ?? string.Empty)).Trim()).Trim());
            }
            w.ModulosRam = modulos;
            w.Pentes = pentes;
        }

        public void AtualizarLentoWmi()
        {
            InfoWindows w = Win;
            try
            {
                Dictionary<string, object> so = Primeiro("SELECT FreePhysicalMemory, LastBootUpTime FROM Win32_OperatingSystem");
                double? livre = N(so, "FreePhysicalMemory");
                if (livre.HasValue) w.RamLivreGB = Math.Round(livre.Value / 1048576.0, 1);
                DateTime? boot = DataWmi(Wmi.S(so, "LastBootUpTime"));
                if (boot.HasValue) w.UptimeHoras = Math.Round((DateTime.Now - boot.Value).TotalHours, 1);

                foreach (Dictionary<string, object> t in Wmi.Query(@"\\.\root\wmi", "SELECT CurrentTemperature FROM MSAcpi_ThermalZoneTemperature"))
                {
                    double? k = N(t, "CurrentTemperature");
                    if (k.HasValue && k.Value > 0) { w.AcpiTempC = Math.Round(k.Value / 10.0 - 273.15, 1); break; }
                }
            }
            catch { }

            try
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\DeviceGuard\Scenarios\HypervisorEnforcedCodeIntegrity", false))
                    w.IntegridadeMemoria = k != null && Convert.ToInt32(k.GetValue("Enabled") ?? 0) == 1;
            }
            catch { }

            string pasta;
            w.DriverSensores = PawnIOPresente(out pasta);
            w.PastaPawnIO = pasta;

            try { w.Discos = LerDiscos(); } catch { }
        }

        List<DiscoWmi> LerDiscos()
        {
            const string STORAGE = @"\\.\root\microsoft\windows\storage";
            Dictionary<string, Dictionary<string, object>> fisicos = new Dictionary<string, Dictionary<string, object>>();
            foreach (Dictionary<string, object> f in Wmi.Query(STORAGE, "SELECT DeviceId, MediaType, HealthStatus, SpindleSpeed, BusType FROM MSFT_PhysicalDisk"))
                if (Wmi.S(f, "DeviceId") != null) fisicos[Wmi.S(f, "DeviceId")] = f;

            Dictionary<string, Dictionary<string, object>> logicos = new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);
            foreach (Dictionary<string, object> l in Wmi.Cim("SELECT DeviceID, Size, FreeSpace, VolumeName FROM Win32_LogicalDisk"))
                if (Wmi.S(l, "DeviceID") != null) logicos[Wmi.S(l, "DeviceID").TrimEnd(':')] = l;

            List<Dictionary<string, object>> particoes = Wmi.Query(STORAGE, "SELECT DiskNumber, DriveLetter FROM MSFT_Partition");

            Dictionary<int, bool> falha = new Dictionary<int, bool>();
            foreach (Dictionary<string, object> f in Wmi.Query(@"\\.\root\wmi", "SELECT InstanceName, PredictFailure FROM MSStorageDriver_FailurePredictStatus"))
            {
                Match m = Regex.Match(Wmi.S(f, "InstanceName") ?? string.Empty, @"_(\d+)\s*$");
                if (m.Success) falha[int.Parse(m.Groups[1].Value)] = string.Equals(Wmi.S(f, "PredictFailure"), "true", StringComparison.OrdinalIgnoreCase);
            }
            Dictionary<int, SmartDisco> smart = Smart.Ler();

            List<DiscoWmi> discos = new List<DiscoWmi>();
            foreach (Dictionary<string, object> d in Wmi.Cim("SELECT Index, Model, SerialNumber, FirmwareRevision, InterfaceType, Size, Partitions FROM Win32_DiskDrive"))
            {
                DiscoWmi x = new DiscoWmi();
                x.Indice = (int)(N(d, "Index") ?? -1);
                x.Modelo = (Wmi.S(d, "Model") ?? string.Empty).Trim();
                x.Serial = (Wmi.S(d, "SerialNumber") ?? string.Empty).Trim();
                x.Firmware = Wmi.S(d, "FirmwareRevision");
                x.Interface = Wmi.S(d, "InterfaceType");
                x.Particoes = Wmi.S(d, "Partitions");
                double? tam = N(d, "Size");
                x.TamanhoGB = tam.HasValue ? (double?)Math.Round(tam.Value / 1e9, 1) : null;

                Dictionary<string, object> f;
                if (fisicos.TryGetValue(x.Indice.ToString(CultureInfo.InvariantCulture), out f))
                {
                    double? midia = N(f, "MediaType"), saude = N(f, "HealthStatus"), rpm = N(f, "SpindleSpeed"), bus = N(f, "BusType");
                    x.Midia = bus == 17 ? "NVMe" : midia == 4 ? "SSD" : midia == 3 ? "HD" : midia == 5 ? "SCM" : null;
                    x.Saude = saude == 0 ? "saudavel" : saude == 1 ? "atencao" : saude == 2 ? "ruim" : null;
                    if (rpm.HasValue && rpm.Value > 0 && rpm.Value < 100000) x.RpmRotacao = rpm;
                }
                foreach (Dictionary<string, object> p in particoes)
                {
                    string letra = (Wmi.S(p, "DriveLetter") ?? string.Empty).Trim('\0', ' ');
                    if (letra.Length == 0 || N(p, "DiskNumber") != x.Indice) continue;
                    x.Volumes.Add(letra + ":");
                    Dictionary<string, object> l;
                    logicos.TryGetValue(letra, out l);
                    double? total = l == null ? null : N(l, "Size"), livre = l == null ? null : N(l, "FreeSpace");
                    x.VolumesJson.Add(J.Obj(J.PS("letra", letra + ":"), J.PS("nome", l == null ? null : Wmi.S(l, "VolumeName")),
                        J.PN("totalGB", total.HasValue ? (double?)Math.Round(total.Value / 1e9, 1) : null),
                        J.PN("livreGB", livre.HasValue ? (double?)Math.Round(livre.Value / 1e9, 1) : null)));
                }
                bool fp;
                if (falha.TryGetValue(x.Indice, out fp)) x.FalhaPrevista = fp;
                SmartDisco s;
                if (smart.TryGetValue(x.Indice, out s)) { Smart.Comparar(x.Indice, x.Serial, s); x.Smart = s; }
                discos.Add(x);
            }
            return discos;
        }

        public void AtualizarRapidoWmi()
        {
            try
            {
                double? total = null, maximo = null;
                foreach (Dictionary<string, object> p in Wmi.Cim("SELECT Name, PercentProcessorTime FROM Win32_PerfFormattedData_PerfOS_Processor"))
                {
                    double? v = N(p, "PercentProcessorTime");
                    if (!v.HasValue) continue;
                    if (Wmi.S(p, "Name") == "_Total") total = v;
                    else if (!maximo.HasValue || v.Value > maximo.Value) maximo = v;
                }
                Win.CargaTotalPct = total;
                Win.CargaNucleoMaxPct = maximo;
                Win.ClockAtualMHz = N(Primeiro("SELECT CurrentClockSpeed FROM Win32_Processor"), "CurrentClockSpeed");
            }
            catch { }
        }

        /// <summary>Driver de sensores PawnIO: cadastrado como serviço e com o arquivo no disco.</summary>
        public static bool PawnIOPresente(out string info)
        {
            info = null;
            try
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\PawnIO", false))
                {
                    if (k == null) return false;
                    string arq = ServicosFalhos.Arquivo(Convert.ToString(k.GetValue("ImagePath")));
                    if (string.IsNullOrEmpty(arq)) return false;
                    info = Path.GetDirectoryName(arq);
                    return File.Exists(arq);
                }
            }
            catch { return false; }
        }

        // ------------------------------------------------------------------ eventos

        /// <summary>Sistema e Aplicativo dos últimos 7 dias: falhas de serviço vão para o diagnóstico;
        /// erros e avisos ficam agrupados por log, fonte e id.</summary>
        public void LerEventos()
        {
            DateTime desde = DateTime.Now.AddDays(-7);
            Dictionary<string, ServicosFalhos.Falha> falhas = new Dictionary<string, ServicosFalhos.Falha>(StringComparer.OrdinalIgnoreCase);
            List<KeyValuePair<DateTime, string>> ordem = new List<KeyValuePair<DateTime, string>>();
            Dictionary<string, GrupoEvento> grupos = new Dictionary<string, GrupoEvento>();
            foreach (string log in new[] { "System", "Application" })
            {
                try
                {
                    using (EventLog el = new EventLog(log))
                    {
                        EventLogEntryCollection col = el.Entries;
                        for (int i = col.Count - 1; i >= 0; i--)
                        {
                            EventLogEntry e;
                            try { e = col[i]; } catch { continue; }
                            if (e.TimeGenerated < desde) continue;
                            long id = e.InstanceId & 0xFFFF;
                            if (log == "System" && e.Source == "Service Control Manager" && IdsServico.Contains(id))
                                ServicosFalhos.Registrar(falhas, ordem, e, id);
                            if (e.EntryType != EventLogEntryType.Error && e.EntryType != EventLogEntryType.Warning) continue;
                            string chave = log + "|" + e.Source + "|" + id;
                            GrupoEvento g;
                            if (!grupos.TryGetValue(chave, out g))
                            {
                                g = new GrupoEvento();
                                g.Log = log; g.Fonte = e.Source; g.Id = id; g.Categoria = e.Category;
                                g.Nivel = e.EntryType == EventLogEntryType.Error ? "erro" : "aviso";
                                grupos[chave] = g;
                            }
                            g.Qtd++;
                            if (e.TimeGenerated > g.Ultimo)
                            {
                                g.Ultimo = e.TimeGenerated;
                                string msg = e.Message ?? string.Empty;
                                g.Mensagem = msg.Length > 400 ? msg.Substring(0, 400) : msg;
                            }
                        }
                    }
                }
                catch { }
            }
            List<GrupoEvento> lista = new List<GrupoEvento>(grupos.Values);
            lista.Sort(delegate (GrupoEvento a, GrupoEvento b) { return b.Ultimo.CompareTo(a.Ultimo); });
            List<ServicosFalhos.Diag> diag;
            try { diag = ServicosFalhos.Diagnosticar(falhas, ordem); } catch { diag = new List<ServicosFalhos.Diag>(); }
            lock (_trava) { _eventos = lista; _servicos = diag; }
        }

        // ------------------------------------------------------------------ JSON do painel

        public string Json()
        {
            InfoWindows w = Win;
            List<string> sensores, eventos = new List<string>(), servicos = new List<string>();
            List<GrupoEvento> ev;
            List<ServicosFalhos.Diag> sv;
            lock (_trava) { sensores = _sensores; ev = _eventos; sv = _servicos; }
            foreach (GrupoEvento g in ev)
                eventos.Add(J.Obj(J.PS("log", g.Log), J.PS("fonte", g.Fonte), J.PN("id", g.Id), J.PS("categoria", g.Categoria),
                    J.PS("nivel", g.Nivel), J.PN("qtd", g.Qtd), J.PS("ultimo", g.Ultimo.ToString("o")),
                    J.PS("mensagem", g.Mensagem), J.PS("explicacao", g.Explicacao)));
            foreach (ServicosFalhos.Diag d in sv) servicos.Add(d.Json());

            List<string> discos = new List<string>();
            foreach (DiscoWmi d in w.Discos)
            {
                SmartDisco s = d.Smart;
                discos.Add(J.Obj(J.PN("indice", d.Indice), J.PS("modelo", d.Modelo), J.PS("serial", d.Serial), J.PS("firmware", d.Firmware),
                    J.PS("interface", d.Interface), J.PS("midia", d.Midia), J.PS("saude", d.Saude), J.PS("particoes", d.Particoes),
                    J.PN("tamanhoGB", d.TamanhoGB), J.PN("rpm", d.RpmRotacao),
                    J.P("falhaPrevista", d.FalhaPrevista.HasValue ? (d.FalhaPrevista.Value ? "true" : "false") : "null"),
                    J.P("volumes", J.Arr(d.VolumesJson)),
                    J.P("smart", s == null ? "null" : J.Obj(J.PN("realocados", s.Realocados), J.PN("pendentes", s.Pendentes),
                        J.PN("incorrigiveis", s.Incorrigiveis), J.PN("horasLigado", s.HorasLigado), J.PB("ruim", s.Ruim),
                        J.PB("crescendo", s.Crescendo), J.PN("cresceuQuanto", s.CresceuQuanto)))));
            }
            List<string> gpus = new List<string>(), modulos = new List<string>();
            foreach (string g in w.GpusWmi) gpus.Add(J.Str(g));
            foreach (string m in w.ModulosRam) modulos.Add(J.Str(m));

            return J.Obj(
                J.PB("ok", true),
                J.PS("versao", Program.Versao),
                J.PB("admin", Program.IsAdmin),
                J.PS("pastaDados", w.PastaDados),
                J.P("pc", J.Obj(J.PS("nome", w.PcNome), J.PS("usuario", w.Usuario), J.PS("so", w.So), J.PS("soVersao", w.SoVersao),
                    J.PS("arquitetura", w.Arquitetura), J.PS("fabricante", w.Fabricante), J.PS("modelo", w.Modelo), J.PS("tipo", w.TipoMaquina),
                    J.PS("bios", w.Bios), J.PS("biosData", w.BiosData), J.PS("placaMae", w.PlacaMae), J.PS("placaMaeFabricante", w.PlacaMaeFabricante),
                    J.PN("uptimeHoras", w.UptimeHoras))),
                J.P("cpu", J.Obj(J.PS("nome", w.CpuNome), J.PS("socket", w.CpuSocket), J.PN("maxMHz", w.CpuMaxMHz), J.PN("nucleos", w.CpuNucleos),
                    J.PN("threads", w.CpuThreads), J.PN("cargaTotalPct", w.CargaTotalPct), J.PN("cargaNucleoMaxPct", w.CargaNucleoMaxPct),
                    J.PN("clockAtualMHz", w.ClockAtualMHz))),
                J.P("ram", J.Obj(J.PN("totalGB", w.RamTotalGB), J.PN("livreGB", w.RamLivreGB), J.P("modulos", J.Arr(modulos)))),
                J.P("memoria", MemoriaCanais.Json(w.Pentes)),
                J.P("gpus", J.Arr(gpus)),
                J.P("discos", J.Arr(discos)),
                J.P("temperaturas", J.Obj(J.PN("cpu", UltimaCpuTemp), J.PN("gpuNucleo", UltimaGpuNucleo), J.PN("gpuHotspot", UltimaGpuHotspot),
                    J.PN("acpi", w.AcpiTempC), J.PN("corte", Estresse.TempCorte))),
                J.P("sensores", J.Arr(sensores)),
                J.P("diagnostico", J.Obj(J.PB("driverSensores", w.DriverSensores), J.PS("pastaPawnIO", w.PastaPawnIO),
                    J.PB("integridadeMemoria", w.IntegridadeMemoria))),
                J.P("servicos", J.Arr(servicos)),
                J.P("eventos", J.Arr(eventos)),
                J.P("estresse", Estresse.Json()),
                J.P("remoto", J.Obj(J.PB("ativo", Remoto.Ativo), J.PS("modo", Remoto.Modo), J.PS("tecnico", Remoto.Tecnico))),
                J.PS("agente", Agente.Descricao()));
        }
    }
}
