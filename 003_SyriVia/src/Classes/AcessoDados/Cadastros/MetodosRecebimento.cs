/*
 * Holds the settings of one company payment-receipt method. These are token identifier and value,
 * the linked payment method ID, sandbox and active flags, and the late-payment and discount terms.
 * Every property passes straight through to a private field with no checks, so any range or
 * consistency rule is left to whoever fills or reads the object. GeradoEm and GeradoPor derive
 * display text from the registration date and the registering user's name.
 */
using System;
using System.Data.SqlClient;

namespace SyriVia.Classes.AcessoDados.Cadastros
{
    public class MetodosRecebimento
    {
        /// <summary>
        /// Kept as long, like metodoPagamentoID, while empresaID and cadastroID stay int, so code
        /// filling this object needs the matching numeric widths.
        /// </summary>
        private long metodoRecebimentoID;
        private Guid? guid;
        private int empresaID;
        /// <summary>
        /// Stored and returned unchanged; no property here hides or transforms tokenValor.
        /// </summary>
        private string tokenID;
        private string tokenValor;
        private long metodoPagamentoID;
        private string descricao;
        private bool ativo;
        private bool sandbox;
        /// <summary>
        /// Each flag sits beside its numeric terms. prazoAposVencimento, multaPagamentoAtrasado and
        /// jurosPagamentoAtrasado go with accepting late payment, and prazoDesconto and
        /// valorDesconto go with the discount. The class does not force those numbers to zero when
        /// the matching flag is false.
        /// </summary>
        private bool aceitarPagamentoAposVencimento;
        private bool concederDescontoAteVencimento;
        private int prazoAposVencimento;
        private decimal multaPagamentoAtrasado;
        private decimal jurosPagamentoAtrasado;
        private int prazoDesconto;
        private decimal valorDesconto;
        private string cadastro;
        /// <summary>
        /// cadastroID and cadastro are independent, so setting one never updates the other, and
        /// GeradoPor reads only the name.
        /// </summary>
        private int cadastroID;
        private DateTime dataCadastro;

        /// <summary>
        /// Display text for the payment method, set by the caller; it is not derived from
        /// metodoPagamentoID.
        /// </summary>
        private string metodoPgtoStr;

        public long MetodoRecebimentoID
        {
            get { return metodoRecebimentoID; }
            set { metodoRecebimentoID = value; }
        }

        public Guid? GUID
        {
            get { return guid; }
            set { guid = value; }
        }

        public int EmpresaID
        {
            get { return empresaID; }
            set { empresaID = value; }
        }

        public string TokenID
        {
            get { return tokenID; }
            set { tokenID = value; }
        }

        public string TokenValor
        {
            get { return tokenValor; }
            set { tokenValor = value; }
        }

        public long MetodoPagamentoID
        {
            get { return metodoPagamentoID; }
            set { metodoPagamentoID = value; }
        }

        public string Descricao
        {
            get { return descricao; }
            set { descricao = value; }
        }

        public bool Ativo
        {
            get { return ativo; }
            set { ativo = value; }
        }

        public bool Sandbox
        {
            get { return sandbox; }
            set { sandbox = value; }
        }

        public bool AceitarPagamentoAposVencimento
        {
            get { return aceitarPagamentoAposVencimento; }
            set { aceitarPagamentoAposVencimento = value; }
        }

        public bool ConcederDescontoAteVencimento
        {
            get { return concederDescontoAteVencimento; }
            set { concederDescontoAteVencimento = value; }
        }

        public int PrazoAposVencimento
        {
            get { return prazoAposVencimento; }
            set { prazoAposVencimento = value; }
        }

        public decimal MultaPagamentoAtrasado
        {
            get { return multaPagamentoAtrasado; }
            set { multaPagamentoAtrasado = value; }
        }

        public decimal JurosPagamentoAtrasado
        {
            get { return jurosPagamentoAtrasado; }
            set { jurosPagamentoAtrasado = value; }
        }

        public int PrazoDesconto
        {
            get { return prazoDesconto; }
            set { prazoDesconto = value; }
        }

        public decimal ValorDesconto
        {
            get { return valorDesconto; }
            set { valorDesconto = value; }
        }

        public string Cadastro
        {
            get { return cadastro; }
            set { cadastro = value; }
        }

        public int CadastroID
        {
            get { return cadastroID; }
            set { cadastroID = value; }
        }

        public DateTime DataCadastro
        {
            get { return dataCadastro; }
            set { dataCadastro = value; }
        }

        /// <summary>
        /// Built from dataCadastro on each read. HH gives a 24-hour clock, so three in the
        /// afternoon shows as 15:00:00.
        /// </summary>
        public string GeradoEm
        {
            get { return dataCadastro.ToString("dd/MM/yyyy HH:mm:ss"); }
        }

        public string GeradoPor
        {
            get { return cadastro; }
        }

        public string MetodoPgtoStr 
        {
            get { return metodoPgtoStr; }
            set { metodoPgtoStr = value; }
        }
    }
}
