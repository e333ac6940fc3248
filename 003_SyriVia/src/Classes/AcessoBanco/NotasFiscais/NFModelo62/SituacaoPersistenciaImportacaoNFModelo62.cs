/*
 * Result of saving an imported invoice: failed, inserted, existing or processing.
 */
namespace SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo62
{
    public enum SituacaoPersistenciaImportacaoNFModelo62
    {
        Falha = 0,
        Inserida = 1,
        Existente = 2,
        EmProcessamento = 3
    }
}
