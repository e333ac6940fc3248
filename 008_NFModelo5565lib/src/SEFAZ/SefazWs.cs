/*
 * Static factory: the private constructor blocks instances, each call returns a new
 * IntegracaoSefazWs, and GetWSAN also passes ufparaAN.
 */
using System;

namespace NFModelo5565_lib.SEFAZ
{
    public class SefazWs
    {
        private SefazWs() { }

        public static ISefazWS GetWS(eAmbiente ambiente, String versao, string uf, eFormaEmissao emissao)
        {
            return new IntegracaoSefazWs(ambiente, versao, uf);
        }

        public static ISefazWS GetWSAN(eAmbiente ambiente, String versao, string uf, eFormaEmissao emissao,string ufparaAN)
        {
            return new IntegracaoSefazWs(ambiente, versao, uf, ufparaAN);
        }
    }
}
