/*
 * Decides whether the certificate setting holds a real selection. Null, blank, or either spelling
 * of the "not selected" placeholder (with or without the accent) counts as not configured. The
 * placeholder check ignores case and surrounding whitespace.
 */
namespace SyncNFe;

internal static class CertificadoLocalConfiguracao
{
    private const string CertificadoNaoSelecionadoSemAcento = "Certificado não esta selecionado";
    private const string CertificadoNaoSelecionadoComAcento = "Certificado não está selecionado";

    public static bool EstaConfigurado(string? certificado)
    {
        if (string.IsNullOrWhiteSpace(certificado))
        {
            return false;
        }

        var valor = certificado.Trim();

        return !string.Equals(
            valor,
            CertificadoNaoSelecionadoSemAcento,
            StringComparison.OrdinalIgnoreCase)
            && !string.Equals(
                valor,
                CertificadoNaoSelecionadoComAcento,
                StringComparison.OrdinalIgnoreCase);
    }
}
