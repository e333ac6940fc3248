using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace Emissor.Core.Interfaces;

/// <summary>
/// Contract for loading and vetting signing certificates. ValidarCertificado checks dates, chain
/// and that a CNPJ is present, while TryValidarParaEnvio also requires the extracted CNPJ to match
/// the company's, so use the latter before sending in production.
/// </summary>
public interface ICertificadoService
{
    /// <summary>
    /// Carrega certificado A1 de arquivo .pfx
    /// </summary>
    X509Certificate2 CarregarA1(string caminhoPfx, string senha);

    /// <summary>
    /// Busca certificado A3 (token/smartcard) por CNPJ.
    /// Escolhe apenas candidatos de assinatura válidos; se houver ambiguidade entre certificados expirando no mesmo dia, exige seleção explícita.
    /// </summary>
    X509Certificate2? BuscarA3PorCnpj(string cnpj);

    /// <summary>
    /// Busca certificado A3 (token/smartcard) por Subject
    /// </summary>
    X509Certificate2? BuscarA3PorSubject(string subject);

    /// <summary>
    /// Lista todos os certificados A3 disponíveis com CNPJ preenchido no Subject ou no SAN UPN.
    /// Ordena por expiração descendente e, em empate de data, prioriza UPN.
    /// </summary>
    List<X509Certificate2> ListarCertificadosA3();

    /// <summary>
    /// Valida o certificado: datas, cadeia de certificação (Chain.Build) e CNPJ
    /// </summary>
    bool ValidarCertificado(X509Certificate2 certificado);

    /// <summary>
    /// Validação rigorosa para uso em produção: datas, cadeia e CNPJ extraído deve ser igual ao da empresa
    /// </summary>
    /// <param name="certificado">Certificado a validar</param>
    /// <param name="cnpjEmpresa">CNPJ da empresa (apenas dígitos, 14 posições)</param>
    /// <param name="mensagemErro">Mensagem de erro quando a validação falha</param>
    /// <returns>True se válido para uso na empresa</returns>
    bool TryValidarParaEnvio(X509Certificate2 certificado, string cnpjEmpresa, out string mensagemErro);

    /// <summary>
    /// Extrai o CNPJ do Subject do certificado (padrão ICP-Brasil: CN=Razao:CNPJ ou campo com 14 dígitos)
    /// </summary>
    string? ObterCnpjDoCertificado(X509Certificate2 certificado);
}
