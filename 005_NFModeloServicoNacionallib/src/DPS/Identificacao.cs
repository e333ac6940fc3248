/*
 * Identifies a DPS by its id, environment, issue and competence dates, series and number, issuer
 * type, municipality and purpose, with defaults of series "1", issuer type 1 and a fixed
 * application version string.
 */
namespace NFModeloServicoNacional_lib.DPS;

[Serializable]
public sealed class Identificacao
{
    public string IdDPS { get; set; } = string.Empty;
    public int Ambiente { get; set; }
    public string VersaoAplicativo { get; set; } = "SyncNFeV2";
    public DateTimeOffset DataEmissao { get; set; }
    public string Serie { get; set; } = "1";
    public long Numero { get; set; }
    public DateTime Competencia { get; set; }
    public int TipoEmitente { get; set; } = 1;
    public string CodigoMunicipioEmissao { get; set; } = string.Empty;
    public int? MotivoEmissaoTI { get; set; }
    public int FinalidadeNFSe { get; set; }
    public string? ChaveNFSeRejeitada { get; set; }
}
