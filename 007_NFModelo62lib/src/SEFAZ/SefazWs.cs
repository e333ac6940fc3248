/*
 * Private-constructor factory; each GetWS call builds a new IntegracaoSefazWs from environment,
 * version and UF.
 */
namespace NFModelo62_lib.SEFAZ
{
    public class SefazWs
    {
        private SefazWs()
        {
        }

        public static ISefazWS GetWS(eAmbienteNFCom ambiente, string versao, string uf)
        {
            return new IntegracaoSefazWs(ambiente, versao, uf);
        }
    }
}
