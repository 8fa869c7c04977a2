/*
 * Imports PKCS#12 (.pfx/.p12) certificate files into the Windows certificate stores, previews
 * their contents as JSON without installing them, and lists the certificates in the personal
 * stores. Instalar and Espiar share the same import step and the same translation of errors into
 * messages. Instalar then writes each certificate to the store chosen by LojaDe, while Espiar
 * turns each certificate into a JSON object. Listar gathers Instalado records through Coletar, and
 * EstadoJson serializes those records with the admin flag and the current time.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace MonitorPC {

/// Instalação de certificados digitais na confiança do Windows.
static class Certificados {

	/// <summary>
	/// Flat record of one installed certificate as gathered by Coletar. Date fields are
	/// preformatted local-time strings, Dias is whole days until expiry rounded down, and Escopo
	/// holds the label of the store location it came from.
	/// </summary>
	public class Instalado {
		public string Nome = string.Empty;
		public string Emissor = string.Empty;
		public string Ate = string.Empty;
		public string AteHora = string.Empty;
		public string De = string.Empty;
		public bool Vencido;
		public bool AindaNao;
		public int Dias;
		public bool ComChave;
		public string Escopo = string.Empty;
		public string Serie = string.Empty;
	}

	// instala o certificado (.pfx/.p12) nas pastas de certificados do Windows.
	public static string Instalar(byte[] arquivo, string senha, bool maquinaToda, out int quantos) {
		// Result contract: null means every certificate was stored and any string is a message for
		// the user. quantos counts the certificates actually written, even when a message is
		// returned.
		quantos = 0;
		if (arquivo == null || arquivo.Length == 0) {
			return "Escolha o arquivo do certificado.";
		}
		// Rejects anything above 8 MiB (8,388,608 bytes) before parsing.
		if (arquivo.Length > 8 * 1024 * 1024) {
			return "Arquivo grande demais para ser um certificado.";
		}
		// Writing to the machine-wide stores needs an elevated process, so this refuses early
		// instead of failing once per certificate.
		if (maquinaToda && !Program.IsAdmin) {
			return "Instalar para todos os usuarios precisa de permissao de administrador. Feche o DorlaRel pelo icone perto do relogio, abra de novo e clique em Sim - ou instale somente para o seu usuario.";
		}
		var loja = maquinaToda ? StoreLocation.LocalMachine : StoreLocation.CurrentUser;
		// Keeps the private keys in the same scope as the target store so they remain usable after
		// this process ends.
		var opcoes = X509KeyStorageFlags.PersistKeySet | (maquinaToda ? X509KeyStorageFlags.MachineKeySet : X509KeyStorageFlags.UserKeySet);
		var certs = new X509Certificate2Collection();
		try {
			certs.Import(arquivo, senha ?? string.Empty, opcoes);
		} catch (Exception ex) {
			// The header check runs only after import fails, to tell a wrong file from a wrong
			// password. Keywords in the message then choose the password wording; otherwise the
			// raw exception text is appended.
			if (!ParecePkcs12(arquivo)) {
				return "Este arquivo nao parece um certificado .pfx ou .p12. Confira se escolheu o arquivo certo.";
			}
			string msg = (ex.Message ?? string.Empty).ToLowerInvariant();
			if (msg.Contains("password") || msg.Contains("senha") || msg.Contains("incorrect") || msg.Contains("nao e correto") || msg.Contains("80070056")) {
				return "Senha do certificado incorreta.";
			}
			return "Senha do certificado incorreta - ou o arquivo esta danificado. (" + ex.Message + ")";
		}
		if (certs.Count == 0) {
			return "O arquivo nao contem nenhum certificado.";
		}
		int gravados = 0;
		var falhas = new List<string>();
		// Each certificate in the file goes to its own store. A failure is recorded and the
		// remaining certificates are still tried.
		foreach (var c in certs) {
			string pasta = LojaDe(c);
			try {
				var store = new X509Store(pasta, loja);
				try {
					store.Open(OpenFlags.ReadWrite);
					store.Add(c);
				} finally {
					// Errors from Close are swallowed so they cannot hide the outcome of Add.
					try { store.Close(); } catch { }
				}
				gravados++;
			} catch (Exception ex) {
				falhas.Add(Curto(c) + ": " + ex.Message);
			}
		}
		quantos = gravados;
		if (gravados == 0) {
			// With nothing stored, only the first failure is shown. With partial success all
			// failures are joined, so a non-null result can come back with quantos above zero.
			return "Nao foi possivel gravar no Windows" + (falhas.Count > 0 ? " (" + falhas[0] + ")" : ".");
		}
		return falhas.Count > 0 ? "Nao foi possivel gravar no Windows: " + string.Join("; ", falhas.ToArray()) : null;
	}

	// lê o conteúdo do certificado sem instalá-lo.
	public static string Espiar(byte[] arquivo, string senha, out string json) {
		// json stays the literal "null" on every error path.
		json = "null";
		if (arquivo == null || arquivo.Length == 0) {
			return "Escolha o arquivo do certificado.";
		}
		var certs = new X509Certificate2Collection();
		try {
			// The file is only inspected here and is not added to any store.
			certs.Import(arquivo, senha ?? string.Empty, X509KeyStorageFlags.DefaultKeySet);
		} catch (Exception ex) {
			if (!ParecePkcs12(arquivo)) {
				return "Este arquivo nao parece um certificado .pfx ou .p12. Confira se escolheu o arquivo certo.";
			}
			string msg = (ex.Message ?? string.Empty).ToLowerInvariant();
			if (msg.Contains("password") || msg.Contains("senha") || msg.Contains("incorrect") || msg.Contains("nao e correto") || msg.Contains("80070056")) {
				return "Senha do certificado incorreta.";
			}
			return "Senha do certificado incorreta - ou o arquivo esta danificado. (" + ex.Message + ")";
		}
		if (certs.Count == 0) {
			return "O arquivo nao contem nenhum certificado.";
		}
		var itens = new List<string>();
		foreach (var c in certs) {
			// Only UTC-kind dates are converted, so a date that is already local is formatted as
			// it is.
			var venc = c.NotAfter.Kind == DateTimeKind.Utc ? c.NotAfter.ToLocalTime() : c.NotAfter;
			var comeca = c.NotBefore.Kind == DateTimeKind.Utc ? c.NotBefore.ToLocalTime() : c.NotBefore;
			string emissor;
			try {
				emissor = c.GetNameInfo(X509NameType.SimpleName, true);
			} catch {
				emissor = string.Empty;
			}
			// dias is floored: an expiry 36 hours ahead gives 1.5 and then 1, and one 12 hours ago
			// gives -0.5 and then -1, so any negative value means expired. loja reports the store
			// Instalar would pick.
			itens.Add(J.Obj(
				J.PS("nome", NomeAmigavel(c)),
				J.PS("emissor", emissor),
				J.PS("de", comeca.ToString("dd/MM/yyyy")),
				J.PS("ate", venc.ToString("dd/MM/yyyy")),
				J.PS("ateHora", venc.ToString("HH:mm")),
				J.PB("vencido", venc < DateTime.Now),
				J.PB("aindaNao", comeca > DateTime.Now),
				J.PN("dias", Math.Floor((venc - DateTime.Now).TotalDays)),
				J.PB("comChave", c.HasPrivateKey),
				J.PS("loja", LojaDe(c))));
		}
		json = J.Arr(itens);
		return null;
	}

	// arquivo .pfx/.p12 começa sempre com o byte 0x30 (DER)
	private static bool ParecePkcs12(byte[] a) {
		// Requires more than 32 bytes and a first byte of 0x30, the DER SEQUENCE tag. This only
		// screens out files that are plainly not certificates.
		return a != null && a.Length > 32 && a[0] == 0x30;
	}

	// com chave privada vai para "Pessoal"; sem, emissor vai para "Inter. Certificadoras" (intermediários), auto-assinado vai para "Autoridades de Certificacao Raiz Confiaveis"
	private static string LojaDe(X509Certificate2 c) {
		// A certificate that carries its private key goes to the personal store.
		if (c.HasPrivateKey) {
			return "My";
		}
		// A subject equal to the issuer, ignoring case, is treated as self-signed and goes to
		// Root. For example, subject "CN=X" with issuer "CN=Y" goes to CA.
		bool auto = string.Equals(c.Subject, c.Issuer, StringComparison.OrdinalIgnoreCase);
		return auto ? "Root" : "CA";
	}

	private static string Curto(X509Certificate2 c) {
		string n = NomeAmigavel(c);
		// Caps names at 40 characters to keep the joined failure messages short.
		return n.Length > 40 ? n.Substring(0, 40) : n;
	}

	public static string NomeAmigavel(X509Certificate2 c) {
		try {
			// Falls back to the full Subject when the simple name is empty or the lookup throws.
			string n = c.GetNameInfo(X509NameType.SimpleName, false);
			if (!string.IsNullOrEmpty(n)) {
				return n;
			}
		} catch { }
		return c.Subject ?? string.Empty;
	}

	// === lista certificados instalados =============

	public static List<Instalado> Listar() {
		List<Instalado> r = new List<Instalado>();
		Coletar(r, StoreLocation.CurrentUser, "seu usuario");
		// LocalMachine is read only when the process is elevated; otherwise only the current
		// user's certificates are listed.
		if (Program.IsAdmin) {
			Coletar(r, StoreLocation.LocalMachine, "todos os usuarios");
		}
		return r;
	}

	private static void Coletar(List<Instalado> saida, StoreLocation onde, string rotulo) {
		// Only the personal store is read, so root and intermediate certificates installed by
		// Instalar do not appear here.
		var store = new X509Store(StoreName.My, onde);
		// Any exception silently ends the scan, and items added before it stay in saida.
		try {
			store.Open(OpenFlags.ReadOnly);
			foreach (X509Certificate2 c in store.Certificates) {
				var it = new Instalado();
				it.Nome = NomeAmigavel(c);
				try { it.Emissor = c.GetNameInfo(X509NameType.SimpleName, true); } catch { it.Emissor = string.Empty; }
				var venc = c.NotAfter.Kind == DateTimeKind.Utc ? c.NotAfter.ToLocalTime() : c.NotAfter;
				var comeca = c.NotBefore.Kind == DateTimeKind.Utc ? c.NotBefore.ToLocalTime() : c.NotBefore;
				it.Ate = venc.ToString("dd/MM/yyyy");
				it.AteHora = venc.ToString("HH:mm");
				it.De = comeca.ToString("dd/MM/yyyy");
				it.Vencido = venc < DateTime.Now;
				it.AindaNao = comeca > DateTime.Now;
				// Same floor rule as in Espiar: 2.9 remaining days become 2.
				it.Dias = (int)Math.Floor((venc - DateTime.Now).TotalDays);
				it.ComChave = c.HasPrivateKey;
				it.Serie = c.SerialNumber ?? string.Empty;
				it.Escopo = rotulo;
				saida.Add(it);
			}
		} catch {
		} finally {
			try { store.Close(); } catch { }
		}
	}

	public static string EstadoJson() {
		var itens = new List<string>();
		foreach (var it in Listar()) {
			itens.Add(J.Obj(
				J.PS("nome", it.Nome),
				J.PS("emissor", it.Emissor),
				J.PS("ate", it.Ate),
				J.PS("ateHora", it.AteHora),
				J.PS("de", it.De),
				J.PB("vencido", it.Vencido),
				J.PB("aindaNao", it.AindaNao),
				J.PN("dias", it.Dias),
				J.PB("comChave", it.ComChave),
				J.PS("escopo", it.Escopo),
				J.PS("serie", it.Serie)));
		}
		// Wraps the list with the admin flag, which tells the caller whether machine-wide
		// certificates were included, and with the current local time.
		return J.Obj(
			J.PB("ok", true),
			J.PB("admin", Program.IsAdmin),
			J.PS("agora", DateTime.Now.ToString("dd/MM/yyyy HH:mm")),
			J.P("itens", J.Arr(itens)));
	}
}
}
