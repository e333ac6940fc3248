/*
 * Factory returning the Campinas ABRASF web-service client for an environment, behind an interface
 * with a settable certificate and XML-document calls returning strings.
 */
using static SyriVia.Utils;

namespace NFServicoABRASF.Servico
{
    public interface InfseCampinasWS
    {
        System.Security.Cryptography.X509Certificates.X509Certificate2 Certificate { get; set; }
        string enviarLote(System.Xml.XmlDocument xdoc);
        string consultaLote(System.Xml.XmlDocument xdoc);
        string cancelarNFSe(System.Xml.XmlDocument xdoc);
    }

    public class NFSeCampinasWS
    {
        public static InfseCampinasWS GetWS_Abrasf(eAmbiente tipoAmbiente)
        {
            // A new client is built on each call.
            return new IntegracaoNFSeCampinasAbrasfWS(tipoAmbiente);
        }
    }
}
