/*
 * Plain data holders for a guided optimizer tweak. An Ajuste groups the descriptive texts, flags,
 * an optional command, a package list and a minimum build with a list of OpReg registry writes.
 * Each OpReg names a root, key path, value name, value and value kind.
 */
using System.Collections.Generic;
using Microsoft.Win32;

namespace MonitorPC
{
    /// <summary>Uma chave de registro de um ajuste guiado.</summary>
    class OpReg
    {
        public string Raiz;                  // HKLM ou HKCU
        public string Caminho;
        public string Nome;
        public object Valor;
        public bool Opcional;
        /// <summary>
        /// DWord is the default kind, so the four-argument constructor always produces a DWord
        /// write.
        /// </summary>
        public RegistryValueKind Tipo = RegistryValueKind.DWord;
        public OpReg(string raiz, string caminho, string nome, object valor)
        { Raiz = raiz; Caminho = caminho; Nome = nome; Valor = valor; }
        /// <summary>
        /// Use this overload for any other kind, such as String, so that Valor matches the declared
        /// kind.
        /// </summary>
        public OpReg(string raiz, string caminho, string nome, object valor, RegistryValueKind tipo)
            : this(raiz, caminho, nome, valor)
        { Tipo = tipo; }

        /// <summary>
        /// Only the exact string "HKLM" selects LocalMachine. Any other value, including "hklm" or
        /// null, falls back to CurrentUser.
        /// </summary>
        public RegistryKey Base { get { return Raiz == "HKLM" ? Registry.LocalMachine : Registry.CurrentUser; } }
    }

    /// <summary>
    /// Um ajuste guiado do otimizador.
    /// </summary>
    class Ajuste
    {
        public string Id;
        public string Nome;
        public string Categoria;
        public string Explicacao;
        public string Aviso;
        public bool Sensivel;
        public bool SemVolta;
        public bool Explorer;
        public string Comando;
        public string[] Pacotes;
        public int BuildMin;
        /// <summary>
        /// Starts as an empty list rather than null, so operations can be added right after
        /// construction.
        /// </summary>
        public List<OpReg> Ops = new List<OpReg>();
    }
}
