/*
 * Holds billing data for a note: competence, due date, usage period, barcode, automatic-debit and
 * bank data, two sets of reference fields with _FatCentral and _Cofat suffixes, a PIX QR code URL
 * and a delivery address. Every value passes through unchanged, with no format or consistency
 * check, so for example a usage period that ends before it starts is accepted.
 */
using System;

namespace NFModelo62_lib.NF
{
    public class Faturamento
    {
        /// <summary>
        /// Competence is kept as free text, not a date, so its format is up to the caller.
        /// </summary>
        private string _competencia_fat;
        /// <summary>
        /// Nullable: null means no due date, while the usage-period dates below are plain DateTime
        /// and read as DateTime.MinValue when never set.
        /// </summary>
        private DateTime? _data_vencimento_fat;
        private DateTime _inicio_periodo_uso;
        private DateTime _fim_periodo_uso;
        private string _codigo_de_barra;
        private string _cod_debito_automatico;
        private string _cod_banco;
        /// <summary>
        /// An int, unlike Cod_Banco, so a value such as 0123 is held as 123, whereas the string
        /// bank code keeps its digits exactly as given.
        /// </summary>
        private int _agencia;

        private string cNPJFiscal_FatCentral;
        private string codigoUF_FatCentral;

        private string serieDocumento_Cofat;

        /// <summary>
        /// The only nullable number in the _Cofat group; null marks an absent document number,
        /// which 0 could not.
        /// </summary>
        private int? numeroDocumentoFiscal_Cofat;
        private string competenciaEmissao_Cofat;
        private string hash115_Cofat;
        private string chaveNFComLocal_Cofat;
        private string grupoNFModelo_Cofat;
        private string cNPJFiscal_Cofat;
        private string modeloDocumento_Cofat;
        private string uRLQRCodePIX;
        private string enderecoEntrega;

        public string Competencia_Fat
        {
            get { return _competencia_fat; }
            set { _competencia_fat = value; }
        }

        public DateTime? Data_Vencimento_Fat
        {
            get { return _data_vencimento_fat; }
            set { _data_vencimento_fat = value; }
        }

        public DateTime Inicio_Periodo_uso
        {
            get { return _inicio_periodo_uso; }
            set { _inicio_periodo_uso = value; }
        }

        public DateTime Fim_Periodo_uso
        {
            get { return _fim_periodo_uso; }
            set { _fim_periodo_uso = value; }
        }

        public string Codigo_De_Barra
        {
            get { return _codigo_de_barra; }
            set { _codigo_de_barra = value; }
        }

        public string Cod_Debito_Automatico
        {
            get { return _cod_debito_automatico; }
            set { _cod_debito_automatico = value; }
        }

        public string Cod_Banco
        {
            get { return _cod_banco; }
            set { _cod_banco = value; }
        }

        public int Agencia
        {
            get { return _agencia; }
            set { _agencia = value; }
        }

        /// <summary>
        /// These expression-bodied properties are plain pass-throughs like the ones above, with no
        /// trimming or validation.
        /// </summary>
        public string CNPJFiscal_FatCentral { get => cNPJFiscal_FatCentral; set => cNPJFiscal_FatCentral = value; }
        public string CodigoUF_FatCentral { get => codigoUF_FatCentral; set => codigoUF_FatCentral = value; }
        public string SerieDocumento_Cofat { get => serieDocumento_Cofat; set => serieDocumento_Cofat = value; }
        public int? NumeroDocumentoFiscal_Cofat { get => numeroDocumentoFiscal_Cofat; set => numeroDocumentoFiscal_Cofat = value; }
        public string CompetenciaEmissao_Cofat { get => competenciaEmissao_Cofat; set => competenciaEmissao_Cofat = value; }
        public string Hash115_Cofat { get => hash115_Cofat; set => hash115_Cofat = value; }
        public string ChaveNFComLocal_Cofat { get => chaveNFComLocal_Cofat; set => chaveNFComLocal_Cofat = value; }
        public string GrupoNFModelo_Cofat { get => grupoNFModelo_Cofat; set => grupoNFModelo_Cofat = value; }
        public string CNPJFiscal_Cofat { get => cNPJFiscal_Cofat; set => cNPJFiscal_Cofat = value; }
        public string ModeloDocumento_Cofat { get => modeloDocumento_Cofat; set => modeloDocumento_Cofat = value; }
        public string URLQRCodePIX { get => uRLQRCodePIX; set => uRLQRCodePIX = value; }
        public string EnderecoEntrega { get => enderecoEntrega; set => enderecoEntrega = value; }
    }
}
