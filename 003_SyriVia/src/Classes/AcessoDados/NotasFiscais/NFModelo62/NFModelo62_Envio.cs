/*
 * Records one submission of a model 62 note, linked through NotaFiscalID. It holds the access key,
 * batch and protocol numbers, the protocol status and message, approval and cancellation outcomes,
 * and print and emission settings. Every value is stored as given, and the only derived property
 * is DataAprovacaoStr. The cancellation fields here are separate from the EnvioCancelamento*
 * properties stored on NFModelo62.
 */
using System;
using System.Text.Json.Serialization;
namespace SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62
{

    public class NFModelo62_Envio
    {
        private long iD;
        private long notaFiscalID;
        private string chave;
        private string numeroLote;
        private string numeroProtocolo;
        private int statusProtocolo;
        /// <summary>
        /// Cancelada and Aprovada are strings, not bools. Callers compare their text rather than
        /// test a flag.
        /// </summary>
        private string cancelada;
        private string protocoloAprovacao;
        private string protocoloCancelamento;
        private DateTime dataEnvio;
        private string versao;
        /// <summary>
        /// The cancellation outcome is nullable as a group, so a row with no cancellation attempt
        /// can leave all four Cancelamento* values null.
        /// </summary>
        private int? cancelamentoStatus;
        private string cancelamentoMotivo;
        private string cancelamentoProtocolo;
        private DateTime? cancelamentoData;
        private string motivoProtocolo;
        /// <summary>
        /// DataAprovacao is non-nullable, so "not approved yet" can only show up as the default
        /// DateTime.MinValue. DataAprovacaoStr relies on that.
        /// </summary>
        private DateTime dataAprovacao;
        private string aprovada;
        private int formatoDanfe;
        private int tipoEmissao;
        private int processoEmissao;
        private string qrCodeURLNota;

        public long ID { get => iD; set => iD = value; }
        public long NotaFiscalID { get => notaFiscalID; set => notaFiscalID = value; }
        public string Chave { get => chave; set => chave = value; }
        public string NumeroLote { get => numeroLote; set => numeroLote = value; }
        public string NumeroProtocolo { get => numeroProtocolo; set => numeroProtocolo = value; }
        public int StatusProtocolo { get => statusProtocolo; set => statusProtocolo = value; }
        public string Cancelada { get => cancelada; set => cancelada = value; }
        public string ProtocoloAprovacao { get => protocoloAprovacao; set => protocoloAprovacao = value; }
        public string ProtocoloCancelamento { get => protocoloCancelamento; set => protocoloCancelamento = value; }
        public DateTime DataEnvio { get => dataEnvio; set => dataEnvio = value; }
        public string Versao { get => versao; set => versao = value; }
        public int? CancelamentoStatus { get => cancelamentoStatus; set => cancelamentoStatus = value; }
        public string CancelamentoMotivo { get => cancelamentoMotivo; set => cancelamentoMotivo = value; }
        public string CancelamentoProtocolo { get => cancelamentoProtocolo; set => cancelamentoProtocolo = value; }
        public DateTime? CancelamentoData { get => cancelamentoData; set => cancelamentoData = value; }
        public string MotivoProtocolo { get => motivoProtocolo; set => motivoProtocolo = value; }
        public DateTime DataAprovacao { get => dataAprovacao; set => dataAprovacao = value; }
        public string Aprovada { get => aprovada; set => aprovada = value; }
        public int FormatoDanfe { get => formatoDanfe; set => formatoDanfe = value; }
        public int TipoEmissao { get => tipoEmissao; set => tipoEmissao = value; }
        public int ProcessoEmissao { get => processoEmissao; set => processoEmissao = value; }
        public string QRCodeURLNota { get => qrCodeURLNota; set => qrCodeURLNota = value; }
        public string DataAprovacaoStr
        {
            // MinValue maps to an empty string. Any other date prints as day/month/year, using the
            // current culture's date separator.
            get { return dataAprovacao != DateTime.MinValue ? dataAprovacao.ToString("dd/MM/yyyy") : string.Empty; }

        }

        public Guid GUID { get; set; }
        public int CadastroID { get; set; }
        public DateTime DataCadastro { get; set; }
    }
}
