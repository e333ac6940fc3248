/*
 * Holds configuration and session models: per-company certificate settings in a string-keyed
 * dictionary, application settings with URLs, timeouts and a nested certificate section, and saved
 * user data. Defaults come from the initializers, so a value missing from the input keeps its
 * default.
 */
namespace Emissor.Core.Models
{
    public class CompanyConfig
    {
        public string Certificado { get; set; } = string.Empty;
        public string ProtocoloSeguranca { get; set; } = string.Empty;
    }

    public class ConfigsData
    {
        /// <summary>
        /// Starts as an empty dictionary, so a fresh ConfigsData has no entries instead of a null
        /// map; the default string comparer matches keys case-sensitively.
        /// </summary>
        public Dictionary<string, CompanyConfig> Configs { get; set; } = new Dictionary<string, CompanyConfig>();
    }

    public class SyncNFeSettings
    {
        public bool AtualizacaoAutomatica { get; set; }
        public string UrlAtualizacao { get; set; } = string.Empty;
        public string UrlSite { get; set; } = string.Empty;
        public string UrlSiteEsqueciSenha { get; set; } = string.Empty;
        public string UrlSiteAjuda { get; set; } = string.Empty;
        public string UrlApi { get; set; } = string.Empty;
        /// <summary>
        /// Both timeouts are in whole seconds: 120 is two minutes for updates and 420 is seven
        /// minutes for NFCom finalization, unless configuration overrides them.
        /// </summary>
        public int AtualizacaoTimeoutSegundos { get; set; } = 120;
        public int FinalizacaoNFComTimeoutSegundos { get; set; } = 420;
        public string Sistema { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        public CertificadoSettings Certificado { get; set; } = new CertificadoSettings();
    }

    public class CertificadoSettings
    {
        /// <summary>
        /// Defaults to "A1", while the PFX path and password start empty.
        /// </summary>
        public string Tipo { get; set; } = "A1";
        public string CaminhoPfx { get; set; } = string.Empty;
        public string SenhaPfx { get; set; } = string.Empty;
    }

    public class UserData
    {
        public string Email { get; set; } = string.Empty;
        public int EmpresaID { get; set; }
        public string NomeFantasia { get; set; } = string.Empty;
        public DateTime LastLogin { get; set; }
    }
}
