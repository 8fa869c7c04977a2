// Substituto da LibreHardwareMonitorLib (que o registro de pacotes não serve): só os membros que o
// PCVitalis chama (UpdateVisitor e Coletor). Lê o Linux de verdade: carga do processador em /proc/stat
// (total e por núcleo), temperaturas em <SENSORES_DIR>/thermal_zone*/temp (miligraus; padrão
// /sys/class/thermal) e a memória em /proc/meminfo. Não há placa de vídeo aqui.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace LibreHardwareMonitor.Hardware
{
    public enum HardwareType { Motherboard, Cpu, Memory, GpuNvidia, GpuAmd, GpuIntel, Storage }

    public enum SensorType { Voltage, Clock, Temperature, Load, Fan, Power, Data }

    public interface IVisitor
    {
        void VisitComputer(IComputer computer);
        void VisitHardware(IHardware hardware);
        void VisitSensor(ISensor sensor);
        void VisitParameter(IParameter parameter);
    }

    public interface IComputer
    {
        void Traverse(IVisitor visitor);
    }

    public interface IHardware
    {
        string Name { get; }
        HardwareType HardwareType { get; }
        IHardware[] SubHardware { get; }
        ISensor[] Sensors { get; }
        void Update();
        void Accept(IVisitor visitor);
    }

    public interface ISensor
    {
        string Name { get; }
        SensorType SensorType { get; }
        float? Value { get; }
        IHardware Hardware { get; }
    }

    public interface IParameter { }

    public class Computer : IComputer
    {
        readonly List<IHardware> _hardware = new List<IHardware>();

        public bool IsCpuEnabled { get; set; }
        public bool IsGpuEnabled { get; set; }
        public bool IsMemoryEnabled { get; set; }

        public IList<IHardware> Hardware { get { return _hardware; } }

        public void Open()
        {
            _hardware.Clear();
            if (IsCpuEnabled) _hardware.Add(new Cpu());
            if (IsMemoryEnabled) _hardware.Add(new Memoria());
        }

        public void Close() { _hardware.Clear(); }

        public void Accept(IVisitor visitor) { visitor.VisitComputer(this); }

        public void Traverse(IVisitor visitor)
        {
            foreach (IHardware h in _hardware.ToArray()) h.Accept(visitor);
        }
    }

    class Sensor : ISensor
    {
        public Sensor(string nome, SensorType tipo, IHardware hw) { Name = nome; SensorType = tipo; Hardware = hw; }
        public string Name { get; private set; }
        public SensorType SensorType { get; private set; }
        public float? Value { get; set; }
        public IHardware Hardware { get; private set; }
    }

    abstract class Hw : IHardware
    {
        protected readonly List<Sensor> Lista = new List<Sensor>();
        public abstract string Name { get; }
        public abstract HardwareType HardwareType { get; }
        public IHardware[] SubHardware { get { return new IHardware[0]; } }
        public ISensor[] Sensors { get { lock (Lista) return Lista.ToArray(); } }
        public abstract void Update();
        public void Accept(IVisitor visitor) { visitor.VisitHardware(this); }

        protected Sensor Pegar(string nome, SensorType tipo)
        {
            lock (Lista)
            {
                foreach (Sensor s in Lista) if (s.Name == nome && s.SensorType == tipo) return s;
                Sensor n = new Sensor(nome, tipo, this);
                Lista.Add(n);
                return n;
            }
        }
    }

    class Cpu : Hw
    {
        readonly Dictionary<string, long[]> _anterior = new Dictionary<string, long[]>();
        string _nome;

        public override HardwareType HardwareType { get { return HardwareType.Cpu; } }

        public override string Name
        {
            get
            {
                if (_nome != null) return _nome;
                _nome = "CPU";
                try
                {
                    foreach (string l in File.ReadAllLines("/proc/cpuinfo"))
                        if (l.StartsWith("model name")) { _nome = l.Substring(l.IndexOf(':') + 1).Trim(); break; }
                }
                catch { }
                return _nome;
            }
        }

        public override void Update()
        {
            try
            {
                foreach (string l in File.ReadAllLines("/proc/stat"))
                {
                    if (!l.StartsWith("cpu")) continue;
                    string[] c = l.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    long total = 0, ocioso = 0;
                    for (int i = 1; i < c.Length; i++)
                    {
                        long v = long.Parse(c[i], CultureInfo.InvariantCulture);
                        total += v;
                        if (i == 4 || i == 5) ocioso += v;     // idle + iowait
                    }
                    long[] ant;
                    _anterior.TryGetValue(c[0], out ant);
                    _anterior[c[0]] = new[] { total, ocioso };
                    if (ant == null || total <= ant[0]) continue;
                    float carga = 100f * (1f - (float)(ocioso - ant[1]) / (total - ant[0]));
                    string nome = c[0] == "cpu" ? "CPU Total" : "CPU Core #" + (int.Parse(c[0].Substring(3), CultureInfo.InvariantCulture) + 1);
                    Pegar(nome, SensorType.Load).Value = Math.Max(0f, Math.Min(100f, carga));
                }
            }
            catch { }

            string dir = Environment.GetEnvironmentVariable("SENSORES_DIR");
            if (string.IsNullOrEmpty(dir)) dir = "/sys/class/thermal";
            try
            {
                foreach (string z in Directory.GetDirectories(dir, "thermal_zone*"))
                {
                    try
                    {
                        double mili = double.Parse(File.ReadAllText(Path.Combine(z, "temp")).Trim(), CultureInfo.InvariantCulture);
                        string tipo = Path.Combine(z, "type");
                        string nome = File.Exists(tipo) ? File.ReadAllText(tipo).Trim() : Path.GetFileName(z);
                        Pegar(nome, SensorType.Temperature).Value = (float)(mili / 1000.0);
                    }
                    catch { }
                }
            }
            catch { }
        }
    }

    class Memoria : Hw
    {
        public override string Name { get { return "Generic Memory"; } }
        public override HardwareType HardwareType { get { return HardwareType.Memory; } }

        public override void Update()
        {
            try
            {
                double total = 0, livre = 0;
                foreach (string l in File.ReadAllLines("/proc/meminfo"))
                {
                    string[] c = l.Split(new[] { ' ', ':' }, StringSplitOptions.RemoveEmptyEntries);
                    if (c.Length < 2) continue;
                    if (c[0] == "MemTotal") total = double.Parse(c[1], CultureInfo.InvariantCulture) / 1048576.0;
                    else if (c[0] == "MemAvailable") livre = double.Parse(c[1], CultureInfo.InvariantCulture) / 1048576.0;
                }
                if (total <= 0) return;
                Pegar("Memory", SensorType.Load).Value = (float)(100.0 * (total - livre) / total);
                Pegar("Memory Used", SensorType.Data).Value = (float)(total - livre);
                Pegar("Memory Available", SensorType.Data).Value = (float)livre;
            }
            catch { }
        }
    }
}
