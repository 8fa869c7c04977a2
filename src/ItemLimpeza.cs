using System.Collections.Generic;
using Comum;

namespace MonitorPC
{
    internal class ItemLimpeza
    {
        public string Id;
        public string Nome;
        public string Descricao;     // em português simples
        public string Risco;         // "nenhum" | "baixo"
        public long Bytes;           // tamanho total
        public int Arquivos;
        public List<string> Pastas = new List<string>();
        public string Padrao = "*";
        public bool Recursivo = true;
        public bool PadraoMarcado = true;
        public bool Especial;        // lixeira / catálogo: ação própria
        public string Observacao;    // ex.: "recupera até X MB"
    }
}
