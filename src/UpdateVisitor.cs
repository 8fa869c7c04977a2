/*
 * Holds a hardware-refresh visitor and plain data records for disk and system information.
 * UpdateVisitor walks the computer tree, calling Update on each hardware node and recursing into
 * its sub-hardware. DiscoWmi and InfoWindows carry values filled in elsewhere, using nullable
 * fields for values that may be unavailable.
 */
using LibreHardwareMonitor.Hardware;

namespace MonitorPC {

/// Varre a estrutura de hardware e vai lendo os sensores.
internal class UpdateVisitor : IVisitor {

	public void VisitComputer(IComputer computer) {
		computer.Traverse(this);
	}

	public void VisitHardware(IHardware hardware) {
		// Update refreshes this node only, so each sub-hardware entry must be visited separately,
		// which the loop does.
		hardware.Update();
		foreach (IHardware sub in hardware.SubHardware) {
			sub.Accept(this);
		}
	}

	/// <summary>
	/// Nothing to do per sensor, because the readings were already refreshed by the parent
	/// hardware's Update.
	/// </summary>
	public void VisitSensor(ISensor sensor) {
	}

	public void VisitParameter(IParameter parameter) {
	}
}

/// Disco visto pelo Windows.
internal class DiscoWmi {
	/// <summary>
	/// Starts at -1 until an index is assigned.
	/// </summary>
	public int Indice = -1;
	public string Modelo;
	public string Serial;
	public string Firmware;
	public string Interface;
	public string Midia;
	public string Saude;
	public string Particoes;
	/// <summary>
	/// The lists are created up front so callers can append without checking for null.
	/// </summary>
	public System.Collections.Generic.List<string> Volumes = new System.Collections.Generic.List<string>();
	public System.Collections.Generic.List<string> VolumesJson = new System.Collections.Generic.List<string>();
	public double? TamanhoGB;
	public double? RpmRotacao;
	public bool? FalhaPrevista;
	public SmartDisco Smart;
}

internal class InfoWindows {
	public string PcNome;
	public string Usuario;
	public string So;
	public string SoVersao;
	public string Arquitetura;
	public string Fabricante;
	public string Modelo;
	public string TipoMaquina;
	public string Bios;
	public string BiosData;
	public string PlacaMae;
	public string PlacaMaeFabricante;
	public string CpuNome;
	public string CpuSocket;
	public double? CpuMaxMHz;
	public double? CpuNucleos;
	public double? CpuThreads;
	public double? RamTotalGB;
	public double? RamLivreGB;
	public System.Collections.Generic.List<string> GpusWmi = new System.Collections.Generic.List<string>();
	public System.Collections.Generic.List<string> ModulosRam = new System.Collections.Generic.List<string>();
	public System.Collections.Generic.List<Pente> Pentes = new System.Collections.Generic.List<Pente>();
	public System.Collections.Generic.List<DiscoWmi> Discos = new System.Collections.Generic.List<DiscoWmi>();
	/// <summary>
	/// Defaults to empty rather than null.
	/// </summary>
	public string PastaDados = string.Empty;
	// diagnóstico
	public double? UptimeHoras;
	public double? AcpiTempC;
	public bool DriverSensores;
	public bool IntegridadeMemoria;
	public string PastaPawnIO;
	public double? CargaTotalPct;
	public double? CargaNucleoMaxPct;
	public double? ClockAtualMHz;
}
}
