namespace MonitorPC
{
    /// <summary>Um pente de memória como o WMI descreve (Win32_PhysicalMemory).</summary>
    internal class Pente
    {
        public string Slot;
        public string Banco;
        public string Canal;
        public double? CapacidadeGB;
        public double? MTs;
        public int Tipo;            // SMBIOSMemoryType
    }
}
