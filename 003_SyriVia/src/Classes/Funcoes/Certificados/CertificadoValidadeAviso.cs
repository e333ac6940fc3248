using SyriVia.Classes.Funcoes.Email;

namespace SyriVia.Classes.Funcoes.Certificados
{
    /// <summary>
    /// Representa o estado de aviso sobre a validade do certificado A1 para uso nas telas do sistema.
    /// </summary>
    public sealed class CertificadoValidadeAviso
    {
        /// <summary>
        /// True only when the day count is one of the configured warning days; every other text
        /// field stays empty otherwise.
        /// </summary>
        public bool DeveAvisar { get; set; }

        public string Severidade { get; set; } = string.Empty;

        public string Titulo { get; set; } = string.Empty;

        public string MensagemCurta { get; set; } = string.Empty;

        public string MensagemHtml { get; set; } = string.Empty;

        public string AssuntoEmail { get; set; } = string.Empty;

        /// <summary>
        /// Whole calendar days from today to the expiry date, and negative once expired; null when
        /// no expiry date is known.
        /// </summary>
        public System.Nullable<int> DiasParaVencimento { get; set; }

        public string ValidadeFormatada { get; set; } = string.Empty;

        public System.Nullable<System.DateTime> Validade { get; set; }

        public string LinkConfiguracao { get; set; } = "/Settings/Certificate/Index";

        public string TextoBotao { get; set; } = "Configurar certificado";
    }
}
