/*
 * Holds the outcome of sending one note, keyed by NotaFiscalID, with fields for the approval
 * response and for a later cancellation, each a private field behind a get/set property. The
 * approval fields are non-nullable (StatusProtocolo is int, DataAprovacao is DateTime), so an
 * instance that never got an answer reads 0 and DateTime.MinValue. The cancellation fields use
 * int? and DateTime? and read null until set. Aprovada and Cancelada are strings rather than
 * flags, and nothing ties them to the matching status or date fields.
 */
using System;

namespace SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565
{
    public class NFModelo5565_Envio
    {
        private long id;
        private Guid guid;
        private long notaFiscalID;
        /// <summary>
        /// Kept as a string, with no length or digit check.
        /// </summary>
        private string chave;
        /// <summary>
        /// NumeroProtocolo and ProtocoloAprovacao are separate fields; setting one does not fill
        /// the other.
        /// </summary>
        private string numeroLote, numeroProtocolo;
        /// <summary>
        /// Non-nullable, unlike StatusProtocolo in NFModelo5565_CartaCorrecao, so 0 is both the
        /// default and a value that can be stored.
        /// </summary>
        private int statusProtocolo;
        private string motivoProtocolo;
        /// <summary>
        /// The unset value is DateTime.MinValue, so callers checking for an approval date must
        /// compare against that rather than against null.
        /// </summary>
        private DateTime dataAprovacao;
        private string aprovada;
        /// <summary>
        /// FormatoDanfe, TipoEmissao and ProcessoEmissao are plain ints with no range check, and
        /// all default to 0.
        /// </summary>
        private int formatoDanfe;
        private int tipoEmissao;
        private int processoEmissao;
        /// <summary>
        /// Non-nullable send time that defaults to DateTime.MinValue when not set.
        /// </summary>
        private DateTime dataEnvio;
        /// <summary>
        /// Stored as text and kept exactly as given.
        /// </summary>
        private string versao;
        /// <summary>
        /// Nullable, so null can mark a note with no cancellation answer, separate from a status of
        /// 0.
        /// </summary>
        private int? cancelamentoStatus;
        private string cancelamentoMotivo, cancelamentoProtocolo;
        private DateTime? cancelamentoData;
        /// <summary>
        /// A text value independent of CancelamentoStatus and CancelamentoData; the class does not
        /// derive one from the others.
        /// </summary>
        private string cancelada;
        /// <summary>
        /// ProtocoloCancelamento is separate from CancelamentoProtocolo above; the two are stored
        /// and read independently.
        /// </summary>
        private string protocoloAprovacao, protocoloCancelamento;
        private string cadastro;
        private int cadastroID;
        /// <summary>
        /// Input to GeradoEm. The class never changes it after assignment.
        /// </summary>
        private DateTime dataCadastro;

        public long ID
        {
            get
            {
                return id;
            }
            set
            {
                id = value;
            }
        }
        public Guid GUID
        {
            get
            {
                return guid;
            }
            set
            {
                guid = value;
            }
        }
        public long NotaFiscalID
        {
            get
            {
                return notaFiscalID;
            }
            set
            {
                notaFiscalID = value;
            }
        }
        public string Chave
        {
            get
            {
                return chave;
            }
            set
            {
                chave = value;
            }
        }
        public string NumeroLote
        {
            get
            {
                return numeroLote;
            }
            set
            {
                numeroLote = value;
            }
        }
        public string NumeroProtocolo
        {
            get
            {
                return numeroProtocolo;
            }
            set
            {
                numeroProtocolo = value;
            }
        }
        public int StatusProtocolo
        {
            get
            {
                return statusProtocolo;
            }
            set
            {
                statusProtocolo = value;
            }
        }
        public string MotivoProtocolo
        {
            get
            {
                return motivoProtocolo;
            }
            set
            {
                motivoProtocolo = value;
            }
        }
        public DateTime DataAprovacao
        {
            get
            {
                return dataAprovacao;
            }
            set
            {
                dataAprovacao = value;
            }
        }
        public string Aprovada
        {
            get
            {
                return aprovada;
            }
            set
            {
                aprovada = value;
            }
        }
        public int FormatoDanfe
        {
            get
            {
                return formatoDanfe;
            }
            set
            {
                formatoDanfe = value;
            }
        }
        public int TipoEmissao
        {
            get
            {
                return tipoEmissao;
            }
            set
            {
                tipoEmissao = value;
            }
        }
        public int ProcessoEmissao
        {
            get
            {
                return processoEmissao;
            }
            set
            {
                processoEmissao = value;
            }
        }
        public DateTime DataEnvio
        {
            get
            {
                return dataEnvio;
            }
            set
            {
                dataEnvio = value;
            }
        }
        public string Versao
        {
            get
            {
                return versao;
            }
            set
            {
                versao = value;
            }
        }
        public int? CancelamentoStatus
        {
            get
            {
                return cancelamentoStatus;
            }
            set
            {
                cancelamentoStatus = value;
            }
        }
        public string CancelamentoMotivo
        {
            get
            {
                return cancelamentoMotivo;
            }
            set
            {
                cancelamentoMotivo = value;
            }
        }
        public string CancelamentoProtocolo
        {
            get
            {
                return cancelamentoProtocolo;
            }
            set
            {
                cancelamentoProtocolo = value;
            }
        }
        public DateTime? CancelamentoData
        {
            get
            {
                return cancelamentoData;
            }
            set
            {
                cancelamentoData = value;
            }
        }
        public string Cancelada
        {
            get
            {
                return cancelada;
            }
            set
            {
                cancelada = value;
            }
        }
        public string ProtocoloAprovacao
        {
            get
            {
                return protocoloAprovacao;
            }
            set
            {
                protocoloAprovacao = value;
            }
        }
        public string ProtocoloCancelamento
        {
            get
            {
                return protocoloCancelamento;
            }
            set
            {
                protocoloCancelamento = value;
            }
        }
        public string Cadastro
        {
            get
            {
                return cadastro;
            }
            set
            {
                cadastro = value;
            }
        }
        public int CadastroID
        {
            get
            {
                return cadastroID;
            }
            set
            {
                cadastroID = value;
            }
        }
        public DateTime DataCadastro
        {
            get
            {
                return dataCadastro;
            }
            set
            {
                dataCadastro = value;
            }
        }
        /// <summary>
        /// Day/month/year time text built from DataCadastro, with separators taken from the current
        /// culture.
        /// </summary>
        public string GeradoEm
        {
            get
            {
                return dataCadastro.ToString("dd/MM/yyyy HH:mm:ss");
            }
        }

        /// <summary>
        /// Returns Cadastro unchanged.
        /// </summary>
        public string GeradoPor
        {
            get
            {
                return cadastro;
            }
        }


    }
}
