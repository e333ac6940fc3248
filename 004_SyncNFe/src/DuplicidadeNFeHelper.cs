/*
 * Defines the shared duplicate-detection result, and an adapter that asks the NF-e/NFC-e library
 * whether an error text and protocol status signal a duplicate. The flag, key and protocol are
 * then copied into that result.
 */
namespace SyncNFe
{
    /// <summary>
    /// Chave and NumeroProtocolo start as empty strings rather than null.
    /// </summary>
    public class DuplicidadeResult
    {
        public bool EhDuplicidade { get; set; }
        public string Chave { get; set; } = "";
        public string NumeroProtocolo { get; set; } = "";
    }

    public static class DuplicidadeNFeHelper
    {
        public static DuplicidadeResult ObterDadosDuplicidade(string erro, int statusProtocolo)
        {
            var resultado = NFModelo5565_lib.DuplicidadeNFeHelper.ObterDadosDuplicidade(erro, statusProtocolo);
            return new DuplicidadeResult
            {
                EhDuplicidade = resultado.EhDuplicidade,
                Chave = resultado.Chave,
                NumeroProtocolo = resultado.NumeroProtocolo
            };
        }
    }
}
