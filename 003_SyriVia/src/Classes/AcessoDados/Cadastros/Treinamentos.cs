/*
 * A mutable record for one training booking: ids, a company id, a numeric status and type, three
 * optional scheduling times, free-text contact and note fields, audit data, and company details
 * stored alongside for display. STATUSDesc and TipoDesc turn the two numeric codes into fixed
 * Portuguese labels through switches, and GeradoEm and GeradoPor present the audit fields. Topics
 * are held two ways, as lists of topic and link objects and as a single Topicos string. No member
 * here fills one from the other, so callers keep them in step.
 */
using System;
using System.Collections.Generic;

namespace SyriVia.Classes.AcessoDados.Cadastros
{
    public class Treinamentos
    {
        /// <summary>
        /// Typed long; link rows in TreinamentosTopicosTreinamentos carry the same long
        /// TreinamentoID.
        /// </summary>
        private long treinamentoID;
        private Guid? guid;
        private int empresaID;
        private int status;
        /// <summary>
        /// The three scheduling times are independent nullables; no member orders Inicio before Fim
        /// or ties either to DataHoraAgendamento.
        /// </summary>
        private DateTime? dataHoraAgendamento;
        private DateTime? dataHoraAgendamentoInicio;
        private DateTime? dataHoraAgendamentoFim;
        private string responsavelTreinamento;
        private string responsavelFinanceiro;
        private string telefoneExtras;
        private string textoConclusaoStatus;
        private string observacaoInterna;
        private string historico;
        private int tipo;

        /// <summary>
        /// GeradoEm reads dataCadastro and GeradoPor reads cadastro; cadastroID is only stored.
        /// </summary>
        private int cadastroID;
        private DateTime dataCadastro;
        private string cadastro;
        /// <summary>
        /// From empresa to razaoSocial the fields are stored on the booking itself; nothing here
        /// loads them from EmpresaID or EmpresaObj.
        /// </summary>
        private string empresa;
        private string emailContato;
        private string telefone;
        private string cNPJ;
        private string razaoSocial;
        private string topicos;
        public long TreinamentoID
        {
            get { return treinamentoID; }
            set { treinamentoID = value; }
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

        public int STATUS
        {
            get { return status; }
            set { status = value; }
        }

        /// <summary>
        /// The codes are not contiguous: 0 and 10 share the "Aguardando Agendamento" prefix, 1 to 7
        /// map to one label each, and 99 has its own label. Any other value, such as 8, 9 or -1,
        /// falls to "Não Informado". A new object has status 0, so it reads as the first waiting
        /// label rather than "Não Informado".
        /// </summary>
        public string STATUSDesc
        {
            get
            {
                switch (status)
                {
                    case 0: return "Aguardando Agendamento - Comercial";
                    case 10: return "Aguardando Agendamento - WEB";
                    case 1: return "Pendente";
                    case 2: return "Agendado";
                    case 3: return "Reagendamento";
                    case 4: return "Concluído";
                    case 5: return "Suporte / Treinamento";
                    case 6: return "Dispensado";
                    case 7: return "Dispensado Pela Veltrana";
                    case 99: return "Sem Contato";
                    default: return "Não Informado";
                }
            }
        }

        public DateTime? DataHoraAgendamento
        {
            get { return dataHoraAgendamento; }
            set { dataHoraAgendamento = value; }
        }

        public DateTime? DataHoraAgendamentoInicio
        {
            get { return dataHoraAgendamentoInicio; }
            set { dataHoraAgendamentoInicio = value; }
        }

        public DateTime? DataHoraAgendamentoFim
        {
            get { return dataHoraAgendamentoFim; }
            set { dataHoraAgendamentoFim = value; }
        }

        public string ResponsavelTreinamento
        {
            get { return responsavelTreinamento; }
            set { responsavelTreinamento = value; }
        }

        public string ResponsavelFinanceiro
        {
            get { return responsavelFinanceiro; }
            set { responsavelFinanceiro = value; }
        }

        public string TelefoneExtras
        {
            get { return telefoneExtras; }
            set { telefoneExtras = value; }
        }

        public string TextoConclusaoStatus
        {
            get { return textoConclusaoStatus; }
            set { textoConclusaoStatus = value; }
        }

        public string ObservacaoInterna
        {
            get { return observacaoInterna; }
            set { observacaoInterna = value; }
        }

        public string Historico
        {
            get { return historico; }
            set { historico = value; }
        }

        public int Tipo
        {
            get { return tipo; }
            set { tipo = value; }
        }

        /// <summary>
        /// Only 1 to 5 have labels. The default 0 of a new object, or any value above 5, gives "Não
        /// Informado"; for example, Tipo 4 shows "NF Modelo 62".
        /// </summary>
        public string TipoDesc
        {
            get
            {
                switch (tipo)
                {
                    case 1: return "NF Modelo 21/22";
                    case 2: return "NF Modelo 55";
                    case 3: return "Nota Fatura";
                    case 4: return "NF Modelo 62";
                    case 5: return "NF Modelo 62 e 55";
                    default: return "Não Informado";
                }
            }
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

        public string Cadastro
        {
            get { return cadastro; }
            set { cadastro = value; }
        }

        /// <summary>
        /// The custom format puts the day before the month and uses a 24-hour clock. In .NET the
        /// "/" and ":" in it are the current culture's separators, not literal characters. If
        /// DataCadastro was never set, it formats DateTime.MinValue.
        /// </summary>
        public string GeradoEm
        {
            get
            {
                return dataCadastro.ToString("dd/MM/yyyy HH:mm:ss");
            }
        }

        /// <summary>
        /// A read-only view of the same cadastro field that Cadastro sets, so both return the same
        /// string.
        /// </summary>
        public string GeradoPor
        {
            get
            {
                return cadastro;
            }
        }




        public string Empresa
        {
            get { return empresa; }
            set { empresa = value; }
        }

        public string EmailContato
        {
            get { return emailContato; }
            set { emailContato = value; }
        }

        public string Telefone
        {
            get { return telefone; }
            set { telefone = value; }
        }

        public string CNPJ
        {
            get { return cNPJ; }
            set { cNPJ = value; }
        }

        public string RazaoSocial
        {
            get { return razaoSocial; }
            set { razaoSocial = value; }
        }

        /// <summary>
        /// Both lists start null, since neither auto-property has an initializer; callers must
        /// assign a list before adding to it.
        /// </summary>
        public List<TopicosTreinamentos> TopicosTreinamentos { get; set; }
        public List<TreinamentosTopicosTreinamentos> TreinamentosTopicosTreinamentos { get; set; }
        public string Topicos
        {
            get { return topicos; }
            set { topicos = value; }
        }
        /// <summary>
        /// EmpresaObj, EmpresaID and Empresa are separate values, and setting one changes neither
        /// of the others.
        /// </summary>
        public Empresas EmpresaObj
        {
            get;
            set;
        }

        /// <summary>
        /// A plain flag that no member here reads.
        /// </summary>
        public bool EnviarEmailConclusao
        {
            get;
            set;
        }

    }
}
