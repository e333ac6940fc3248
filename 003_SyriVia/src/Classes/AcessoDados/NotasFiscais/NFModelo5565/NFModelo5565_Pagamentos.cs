/*
 * Holds one payment entry of a fiscal note record as a plain mutable object. It carries identity
 * (ID, GUID), the NotaFiscalID it belongs to, the amount, descriptive and operator strings, and
 * who created it and when. Every property reads and writes its private field directly with no
 * checks, so any value, including null strings, is kept as given. GeradoEm and GeradoPor are
 * read-only views over DataCadastro and Cadastro.
 */
using SyriVia.Classes.Funcoes;
using System;

namespace SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565
{
    public class NFModelo5565_Pagamentos
    {
        private Int64 id;
        private Guid guid;
        private Int64 notaFiscalID;
        private string formaPagamento;
        private string meioPagamento;
        private decimal valorPagamento;
        private string descricao;
        /// <summary>
        /// Stored as a string, so the values 1 and 2 documented on the property are not enforced;
        /// any text or null is kept.
        /// </summary>
        private string tipoIntegracaoTEF_POS;
        private string cnpjOperadora;
        private string bandeiraOperadora;
        private string numeroOperacao;
        private string cnpjBeneficiario;
        private string identificacaoTerminalPagamento;
        private string cadastro;
        /// <summary>
        /// The explicit 0 matches the int default, so a CadastroID that was never assigned reads 0.
        /// </summary>
        private int cadastroID = 0;
        private DateTime dataCadastro;

        //----------------------------------------------
        public Int64 ID { get => id; set => id = value; }
        public Guid GUID { get => guid; set => guid = value; }
        public long NotaFiscalID { get => notaFiscalID; set => notaFiscalID = value; }
        public string FormaPagamento { get => formaPagamento; set => formaPagamento = value; }
        public string MeioPagamento { get => meioPagamento; set => meioPagamento = value; }
        public decimal ValorPagamento { get => valorPagamento; set => valorPagamento = value; }
        public string Descricao { get => descricao; set => descricao = value; }
        //--------------------------------
        /// <summary>
        /// 1= POS-Integrado TEF, 2=POS-Nao Integrado a TEF
        /// </summary>
        public string TipoIntegracaoTEF_POS { get => tipoIntegracaoTEF_POS; set => tipoIntegracaoTEF_POS = value; }
        public string CnpjOperadora { get => cnpjOperadora; set => cnpjOperadora = value; }
        public string BandeiraOperadora { get => bandeiraOperadora; set => bandeiraOperadora = value; }
        public string NumeroOperacao { get => numeroOperacao; set => numeroOperacao = value; }
        public string CnpjBeneficiario { get => cnpjBeneficiario; set => cnpjBeneficiario = value; }
        public string IdentificacaoTerminalPagamento { get => identificacaoTerminalPagamento; set => identificacaoTerminalPagamento = value; }

        public string Cadastro { get => cadastro; set => cadastro = value; }
        public int CadastroID { get => cadastroID; set => cadastroID = value; }
        public DateTime DataCadastro { get => dataCadastro; set => dataCadastro = value; }


        /// <summary>
        /// Custom pattern with a two-digit day and month and a 24-hour clock, so 9 PM prints as 21.
        /// The slash and colon are replaced by the current culture's separators. An unset
        /// DataCadastro is DateTime.MinValue and prints as the first day of year 1 at midnight.
        /// </summary>
        public string GeradoEm { get => dataCadastro.ToString("dd/MM/yyyy HH:mm:ss"); }
        /// <summary>
        /// Returns Cadastro unchanged, so it is null until Cadastro is set.
        /// </summary>
        public string GeradoPor { get => Cadastro; }

    }
}
