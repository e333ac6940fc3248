/*
 * Holds serializable per-issuer state for national service-note emission: company, emitter
 * document, environment, series and optional number, DPS identifier and a certificate string with
 * its expiry.
 */
namespace NFModeloServicoNacional_lib
{
    [Serializable]
    public sealed class NFSeNacionalCache
    {
        /// <summary>
        /// The "1.01" version and "1" series defaults apply only when a constructed instance leaves
        /// these properties unset.
        /// </summary>
        public string Versao { get; set; } = "1.01";
        public long NFModeloServicoNacionalID { get; set; }
        public int EmpresaID { get; set; }
        public string EmitenteDocumento { get; set; } = string.Empty;
        public int Ambiente { get; set; }
        public string Serie { get; set; } = "1";
        public long? Numero { get; set; }
        public string? IdDPS { get; set; }
        public string? Certificado { get; set; }
        public DateTimeOffset? CertificadoVencimento { get; set; }
    }
}
