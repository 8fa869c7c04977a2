namespace MonitorPC
{
    /// <summary>Atalho de Comum.Jw para os arquivos que escrevem J.Obj, J.PS...</summary>
    internal class J : Comum.Jw { }
}
