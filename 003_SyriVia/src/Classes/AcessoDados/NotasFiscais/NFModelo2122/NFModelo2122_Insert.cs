/*
 * Carries the input for creating one invoice: company, person and nature ids, emission and service
 * dates, free text, and who created it and when. Every member is plain storage with no checks, and
 * only the final service date may be null.
 */
using System;

namespace SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122
{
    public class NFModelo2122_Insert
    {
        private Int32 empresaID;
        /// <summary>
        /// This is Int32 here, while the imported header's PessoaID is Int64. An explicit cast from
        /// that header wraps silently in an unchecked context for ids above Int32.MaxValue.
        /// </summary>
        private Int32 pessoaID;
        private Int32 naturezaID;
        /// <summary>
        /// Non-nullable, so an unset emission or service date is DateTime.MinValue rather than
        /// null, unlike in the imported header.
        /// </summary>
        private DateTime dataemissao;
        private DateTime dataprestacao;
        private DateTime? dataprestacaoFinal;
        private String observacao;
        private String discriminacaoServicosNF21;
        private Int32 cadastroid;
        private DateTime datacadastro;

        public Int32 EmpresaID { get { return this.empresaID; } set { this.empresaID = value; } }
        public Int32 PessoaID
        {
            get { return pessoaID; }
            set { pessoaID = value; }
        }
        public Int32 NaturezaID
        {
            get { return naturezaID; }
            set { naturezaID = value; }
        }
        public DateTime DataEmissao { get { return this.dataemissao; } set { this.dataemissao = value; } }
        public DateTime DataPrestacao { get { return this.dataprestacao; } set { this.dataprestacao = value; } }
        public DateTime? DataPrestacaoFinal { get { return this.dataprestacaoFinal; } set { this.dataprestacaoFinal = value; } }
        public String Observacao { get { return this.observacao; } set { this.observacao = value; } }
        public String DiscriminacaoServicosNF21 { get { return this.discriminacaoServicosNF21; } set { this.discriminacaoServicosNF21 = value; } }
        public Int32 CadastroID { get { return this.cadastroid; } set { this.cadastroid = value; } }
        public DateTime DataCadastro { get { return this.datacadastro; } set { this.datacadastro = value; } }
    }
}
