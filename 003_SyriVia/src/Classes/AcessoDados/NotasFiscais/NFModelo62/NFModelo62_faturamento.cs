/*
 * Carries the billing data of a Modelo 62 invoice, tied to it by NotaFiscalID: due date, usage
 * period, payment codes, a delivery address and two groups of fields with the _FatCentral and
 * _Cofat suffixes. Each main property reads and writes a private backing field declared at the
 * bottom of the class. Three read-only properties turn the stored dates into dd/MM/yyyy text. No
 * property validates or computes anything else.
 */
namespace SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62
{
    #region faturamento

    public class NFModelo62_Faturamento
    {
        #region atributos

        /// <summary>
        /// ID, GUID and NotaFiscalID start at 0, Guid.Empty and 0 because their fields are
        /// initialised with new(), so an unsaved record shows those values.
        /// </summary>
        public long ID { get => iD; set => iD = value; }
        public Guid GUID { get => guid; set => guid = value; }
        public long NotaFiscalID { get => notaFiscalID; set => notaFiscalID = value; }
        public string CompetenciaFaturamento { get => competenciaFaturamento; set => competenciaFaturamento = value; }
        public DateTime DataVencimento { get => dataVencimento; set => dataVencimento = value; }
        /// <summary>
        /// The usage period is nullable, so either end can be absent; the matching Str properties
        /// then return null instead of a formatted date.
        /// </summary>
        public DateTime? PeriodoUsoInicial { get => periodoUsoInicial; set => periodoUsoInicial = value; }
        public DateTime? PeriodoUsoFinal { get => periodoUsoFinal; set => periodoUsoFinal = value; }
        public string CodigoBarras { get => codigoBarras; set => codigoBarras = value; }
        public string CodigoDebitoAuto { get => codigoDebitoAuto; set => codigoDebitoAuto = value; }
        public string BancoNumero { get => bancoNumero; set => bancoNumero = value; }
        public string AgenciaNumero { get => agenciaNumero; set => agenciaNumero = value; }
        public string EnderecoEntrega { get => enderecoEntrega; set => enderecoEntrega = value; }
        public string URLQRCodePIX { get => uRLQRCodePIX; set => uRLQRCodePIX = value; }
        public string CNPJFiscal_FatCentral { get => cNPJFiscal_FatCentral; set => cNPJFiscal_FatCentral = value; }
        public string CodigoUF_FatCentral { get => codigoUF_FatCentral; set => codigoUF_FatCentral = value; }
        public string ChaveNFComLocal_Cofat { get => chaveNFComLocal_Cofat; set => chaveNFComLocal_Cofat = value; }
        public string GrupoNFModelo_Cofat { get => grupoNFModelo_Cofat; set => grupoNFModelo_Cofat = value; }
        public string CNPJFiscal_Cofat { get => cNPJFiscal_Cofat; set => cNPJFiscal_Cofat = value; }
        public string ModeloDocumento_Cofat { get => modeloDocumento_Cofat; set => modeloDocumento_Cofat = value; }
        public string SerieDocumento_Cofat { get => serieDocumento_Cofat; set => serieDocumento_Cofat = value; }
        public int? NumeroDocumentoFiscal_Cofat { get => numeroDocumentoFiscal_Cofat; set => numeroDocumentoFiscal_Cofat = value; }
        public string CompetenciaEmissao_Cofat { get => competenciaEmissao_Cofat; set => competenciaEmissao_Cofat = value; }
        public string Hash115_Cofat { get => hash115_Cofat; set => hash115_Cofat = value; }
        /// <summary>
        /// DataVencimento is not nullable, so an unset due date still formats, as the minimum
        /// DateTime. The slashes in the pattern are replaced by the current culture's date
        /// separator.
        /// </summary>
        public string DataVencimentoStr => dataVencimento.ToString("dd/MM/yyyy");
        /// <summary>
        /// The null-conditional operator yields null when the start of the period is missing,
        /// rather than throwing.
        /// </summary>
        public string PeriodoUsoInicialStr => periodoUsoInicial?.ToString("dd/MM/yyyy");
        public string PeriodoUsoFinalStr => periodoUsoFinal?.ToString("dd/MM/yyyy");
        public int CadastroID { get; set; }
        public DateTime DataCadastro { get; set; }

        #endregion

        #region Construtor

        /// <summary>
        /// The empty constructor leaves every field at its initialiser, so all string fields start
        /// as null.
        /// </summary>
        public NFModelo62_Faturamento()
        {
        }

        #endregion

        #region Devolução
        private long iD = new();
        private Guid guid = new();
        private long notaFiscalID = new();
        private string competenciaFaturamento;
        private DateTime dataVencimento = new();
        private DateTime? periodoUsoInicial = null;
        private DateTime? periodoUsoFinal = null;
        private string codigoBarras;
        private string codigoDebitoAuto;
        private string bancoNumero;
        private string agenciaNumero;
        private string enderecoEntrega;
        private string uRLQRCodePIX;
        private string cNPJFiscal_FatCentral;
        private string codigoUF_FatCentral;
        private string chaveNFComLocal_Cofat;
        private string grupoNFModelo_Cofat;
        private string cNPJFiscal_Cofat;
        private string modeloDocumento_Cofat;
        private string serieDocumento_Cofat;
        private int? numeroDocumentoFiscal_Cofat = null;
        private string competenciaEmissao_Cofat;
        private string hash115_Cofat;

        #endregion
    }

    #endregion
}
