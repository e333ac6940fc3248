/*
 * Wraps the NFCom library's duplicate detection. It copies the duplicate flag, access key and
 * protocol number, derived from the error text and lot status, into the application's
 * DuplicidadeResult.
 */
namespace SyncNFe
{
    public static class DuplicidadeNFComHelper
    {
        public static DuplicidadeResult ObterDadosDuplicidade(string erro, int statusLote)
        {
            var resultado = NFModelo62_lib.DuplicidadeNFComHelper.ObterDadosDuplicidade(erro, statusLote);
            return new DuplicidadeResult
            {
                EhDuplicidade = resultado.EhDuplicidade,
                Chave = resultado.Chave,
                NumeroProtocolo = resultado.NumeroProtocolo
            };
        }
    }
}
