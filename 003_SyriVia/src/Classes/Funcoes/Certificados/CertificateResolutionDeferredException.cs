/*
 * Exception signalling that certificate resolution was deferred to the next normal load.
 */
using System;

namespace SyriVia.Classes.Funcoes.Certificados
{
    public sealed class CertificateResolutionDeferredException : Exception
    {
        public CertificateResolutionDeferredException()
            : base("Resolução do certificado adiada para o próximo carregamento normal.")
        {
        }
    }
}
