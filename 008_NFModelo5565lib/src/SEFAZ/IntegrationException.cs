/*
 * Wraps a WebException when the SEFAZ servers cannot be reached.
 */
using System;
using System.Net;

namespace NFModelo5565_lib.SEFAZ
{
    public class IntegrationException : Exception
    {
        public IntegrationException(WebException e) : base("Foi impossível se conectar com os servidores do SEFAZ!", e)
        {
        }
    }
}
