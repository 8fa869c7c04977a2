using System;

namespace MonitorPC
{
    internal class GrupoEvento
    {
        public string Fonte;
        public long Id;
        public string Categoria;
        public string Nivel;
        public int Qtd;
        public DateTime Ultimo;
        public string Mensagem;
        public string Explicacao;
        public string Log;
    }
}
