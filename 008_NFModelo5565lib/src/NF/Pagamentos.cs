/*
 * Describes one payment entry: form indicator, means, amount, description, integration type,
 * operator CNPJ and brand, operation number, change, beneficiary CNPJ and terminal; all are stored
 * without validation.
 */
using System.Xml.Serialization;

namespace NFModelo5565_lib.NF
{
    public class Pagamentos
    {
        #region Campos Provate
        string _indicadorFormaPagamento;
        string _meioPagamento;
        decimal _valorPagamento;
        string _descricao;

        #endregion Campos Provate
        #region Properties
        public string IndicadorFormaPagamento { get { return _indicadorFormaPagamento; } set { _indicadorFormaPagamento = value; } }
        
        public string MeioPagamento { get { return _meioPagamento; } set { _meioPagamento = value; } }
        
        /// <summary>
        /// The amount defaults to zero, and nothing here checks it against Troco.
        /// </summary>
        public decimal ValorPagamento { get { return _valorPagamento; } set { _valorPagamento = value; } }

        /// <summary>
        /// Descrição do meio de pagamento quando MeioPagamento = 99
        /// </summary>
        public string Descricao { get { return _descricao; } set { _descricao = value; } }

        public string TipoIntegracaoTEF_POS { get; set; }

        public string CnpjOperadora { get; set; }

        public string BandeiraOperadora { get; set; }

        public string NumeroOperacao { get; set; }

        /// <summary>
        /// Troco is nullable so that an absent change amount stays null and can be told apart from
        /// an explicit zero.
        /// </summary>
        public decimal ? Troco { get; set; }

        public string CnpjBeneficiario { get; set; }

        public string IdentificacaoTerminalPagamento { get; set; }
        #endregion Properties
    }
}
