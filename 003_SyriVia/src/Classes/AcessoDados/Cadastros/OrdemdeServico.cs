/*
 * Holds one order record: its owner and company IDs, a status code, several optional dates,
 * equipment text, a payment code, cancellation data, a stored total and creator data, each as a
 * private field behind a plain get/set property. Read-only properties turn the int status and
 * payment codes into fixed Portuguese labels and format the nullable dates as text, returning an
 * empty string for an unset date. Two item lists hang off the order. The class never creates them,
 * so both stay null until assigned, and it never sums the items into ValorTotal.
 */
using System;
using System.Collections.Generic;

namespace SyriVia.Classes.AcessoDados.Cadastros
{
    /// <summary>
    /// Mutable data class with only the implicit constructor; a new instance has status 0, payment
    /// 0 and null dates, which the derived properties below map to default texts.
    /// </summary>
    public class OrdemdeServico
    {
        #region Propriedades
        private long ordemServicoID;
        public long OrdemServicoID { get { return ordemServicoID; } set { ordemServicoID = value; } }

        private Guid? guid;
        public Guid? GUID { get { return guid; } set { guid = value; } }

        private int empresaID;
        public int EmpresaID { get { return empresaID; } set { empresaID = value; } }

        private long pessoaID;
        public long PessoaID { get { return pessoaID; } set { pessoaID = value; } }

        /// <summary>
        /// Stored as a raw int; only the values 1 to 4 have their own text in StatusOrdemDesc.
        /// </summary>
        private int statusOrdem;
        public int StatusOrdem { get { return statusOrdem; } set { statusOrdem = value; } }

        /// <summary>
        /// DataInicio, DataEntrega and DataAgendamento are nullable, so an unset date gives an
        /// empty string from its matching text property instead of DateTime.MinValue.
        /// </summary>
        private DateTime? dataInicio;
        public DateTime? DataInicio { get { return dataInicio; } set { dataInicio = value; } }

        private DateTime? dataEntrega;
        public DateTime? DataEntrega { get { return dataEntrega; } set { dataEntrega = value; } }

        private string responsavel;
        public string Responsavel { get { return responsavel; } set { responsavel = value; } }

        private string equipamento;
        public string Equipamento { get { return equipamento; } set { equipamento = value; } }

        private string numeroSerie;
        public string NumeroSerie { get { return numeroSerie; } set { numeroSerie = value; } }

        private string marca;
        public string Marca { get { return marca; } set { marca = value; } }

        private string modelo;
        public string Modelo { get { return modelo; } set { modelo = value; } }

        private string descricaoProblema;
        public string DescricaoProblema { get { return descricaoProblema; } set { descricaoProblema = value; } }

        private string observacao;
        public string Observacao { get { return observacao; } set { observacao = value; } }

        /// <summary>
        /// Raw int code; only the values 1 to 4 have their own text in FormaPagamentoDesc.
        /// </summary>
        private int formaPagamento;
        public int FormaPagamento { get { return formaPagamento; } set { formaPagamento = value; } }

        private int numeroOS;
        public int NumeroOS { get { return numeroOS; } set { numeroOS = value; } }

        private DateTime? dataAgendamento;
        public DateTime? DataAgendamento { get { return dataAgendamento; } set { dataAgendamento = value; } }

        private string cadastro;
        public string Cadastro { get { return cadastro; } set { cadastro = value; } }

        private int cadastroID;
        public int CadastroID { get { return cadastroID; } set { cadastroID = value; } }

        private DateTime dataCadastro;
        public DateTime DataCadastro { get { return dataCadastro; } set { dataCadastro = value; } }

        private string razaoSocial;
        public string RazaoSocial { get { return razaoSocial; } set { razaoSocial = value; } }

        private string cancelador;
        public string Cancelador { get { return cancelador; } set { cancelador = value; } }

        /// <summary>
        /// Cancelado is stored independently of Cancelador, CanceladoID and DataCancelado, and
        /// nothing here requires them to agree, so the flag can be true with no date or ID.
        /// </summary>
        private bool cancelado;
        public bool Cancelado { get { return cancelado; } set { cancelado = value; } }

        private int? canceladoID;
        public int? CanceladoID { get { return canceladoID; } set { canceladoID = value; } }

        private DateTime? dataCancelado;
        public DateTime? DataCancelado { get { return dataCancelado; } set { dataCancelado = value; } }

        /// <summary>
        /// A stored value set by the caller; it is not recomputed from OrdemdeServicoItem.
        /// </summary>
        private decimal valorTotal;
        public decimal ValorTotal { get { return valorTotal; } set { valorTotal = value; } }

        /// <summary>
        /// Uses the current culture's separators with a 24-hour clock, and gives 01/01/0001
        /// 00:00:00 when DataCadastro was never set.
        /// </summary>
        public string GeradoEm { get { return dataCadastro.ToString("dd/MM/yyyy HH:mm:ss"); } }
        public string GeradoPor { get { return cadastro; } }

        /// <summary>
        /// Any value outside 1 to 4, including the 0 of a fresh instance, shows as Orçamento
        /// Pendente, the same text as 1, so the label alone cannot tell an unset status from status
        /// 1.
        /// </summary>
        public string StatusOrdemDesc
        {
            get
            {
                switch (statusOrdem)
                {
                    case 1:
                        return "Orçamento Pendente";
                    case 2:
                        return "Serviço Pendente";
                    case 3:
                        return "Em Andamento";
                    case 4:
                        return "Concluido";
                    default:
                        return "Orçamento Pendente";
                }
            }
        }

        /// <summary>
        /// The default branch returns the same text as code 1, so 0 or any unknown code such as 7
        /// displays as Dinheiro.
        /// </summary>
        public string FormaPagamentoDesc
        {
            get
            {
                switch (formaPagamento)
                {
                    case 1:
                        return "Dinheiro";
                    case 2:
                        return "Cartão";
                    case 3:
                        return "Cheque";
                    case 4:
                        return "Boleto";
                    default:
                        return "Dinheiro";
                }
            }
        }

        /// <summary>
        /// Drops the time part and keeps only day, month and year, using the current culture's date
        /// separator.
        /// </summary>
        public string InicioDataStr
        {
            get
            {
                if (!dataInicio.HasValue)
                    return string.Empty;

                return dataInicio.Value.ToString("dd/MM/yyyy");
            }
        }

        /// <summary>
        /// Reads DataEntrega, not a separate forecast field, in the same date-only format as
        /// InicioDataStr.
        /// </summary>
        public string PrevisaoDataStr
        {
            get
            {
                if (!dataEntrega.HasValue)
                    return string.Empty;

                return dataEntrega.Value.ToString("dd/MM/yyyy");
            }
        }

        /// <summary>
        /// Unlike the other two date texts, this one keeps hours and minutes on a 24-hour clock but
        /// drops seconds, so a 2:05 PM appointment shows its time as 14:05.
        /// </summary>
        public string AgendamentoDataStr
        {
            get
            {
                if (!dataAgendamento.HasValue)
                    return string.Empty;

                return dataAgendamento.Value.ToString("dd/MM/yyyy HH:mm");
            }
        }


        /// <summary>
        /// Auto-property with no initializer, so it is null until a caller assigns a list.
        /// </summary>
        public List<OrdemdeServicoItens> OrdemdeServicoItem { get; set; }
        /// <summary>
        /// A second, separate list that also starts as null. The class does not remove its entries
        /// from OrdemdeServicoItem or check for overlap between the two lists.
        /// </summary>
        public List<OrdemdeServicoItens> DeletingItens { get; set; }
        #endregion
    }
}
