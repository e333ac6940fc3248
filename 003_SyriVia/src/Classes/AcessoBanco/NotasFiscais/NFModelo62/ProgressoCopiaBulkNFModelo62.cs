/*
 * Immutable progress snapshot for a bulk copy; values are set only through the constructor, which
 * neither clamps Percentual nor checks Processadas against Total.
 */
namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo62
{
    public sealed class ProgressoCopiaBulkNFModelo62
    {
        public ProgressoCopiaBulkNFModelo62(int percentual, string etapa, int processadas, int total)
        {
            Percentual = percentual;
            Etapa = etapa;
            Processadas = processadas;
            Total = total;
        }

        public int Percentual { get; }
        public string Etapa { get; }
        public int Processadas { get; }
        public int Total { get; }
    }
}
