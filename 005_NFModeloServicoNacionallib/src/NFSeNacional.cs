namespace NFModeloServicoNacional_lib;

using System.Text;

/// <summary>
/// Input produced by the Notas claiming service before invoking the NACIONAL-S workflow.
/// </summary>
[Serializable]
public sealed class NFSeNacional
{
    public long NFModeloServicoNacionalID { get; set; }

    /// <summary>
    /// Nullable; the caller must set it before anything is signed.
    /// </summary>
    public System.Security.Cryptography.X509Certificates.X509Certificate2? Certificate { get; set; }

    public string Versao { get; set; } = "1.01";

    public DPS.InfoDPS InfoDps { get; set; } = new();

    /// <summary>
    /// Getter-only, so error text is appended to one buffer that is never replaced.
    /// </summary>
    public StringBuilder LogErros { get; } = new();
}
