/*
 * Holds one Sintegra file record for a company and period. It stores the file name and content,
 * the person responsible, and the registration, cancellation and approval details, each in its own
 * pass-through property. Read-only properties build display text for the dates, the month name and
 * a one-line summary. The nested SintegraInsertResult carries an outcome as a flag, a message and
 * a URL.
 */
using System.Security.Cryptography;
using System.Runtime.Serialization.Json;

namespace SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122
{
    public class NFModelo2122_Sintegra
    {
        private int sintegraID;
        private Guid? guid;
        private int empresaID;
        private string descricao;
        private int? ano;
        private int? mes;
        /// <summary>
        /// Status is free text. Only the value "Substituto" gets special handling, in
        /// Descricao_Completa.
        /// </summary>
        private string status;
        private string nomeArquivo;
        private string arquivo;
        /// <summary>
        /// nomeResponsavel is a separate name from cadastro; GeradoPor reports cadastro, not this
        /// field.
        /// </summary>
        private string nomeResponsavel;
        private string cadastro;
        private int cadastroID;
        private DateTime dataCadastro;
        private bool cancelado;
        private Nullable<int> canceladoID;
        private Nullable<DateTime> dataCancelado;
        private string cancelador;
        private bool aprovada;
        private Nullable<int> aprovadaID;
        private Nullable<DateTime> dataAprovada;

        public int SintegraID { get { return this.sintegraID; } set { this.sintegraID = value; } }
        public Guid? GUID { get { return guid; } set { guid = value; } }
        public int EmpresaID { get { return this.empresaID; } set { this.empresaID = value; } }
        public string Descricao { get { return this.descricao; } set { this.descricao = value; } }
        public int? Ano { get { return this.ano; } set { this.ano = value; } }
        public int? Mes { get { return this.mes; } set { this.mes = value; } }
        public string Status { get { return this.status; } set { this.status = value; } }
        public string NomeArquivo { get { return this.nomeArquivo; } set { this.nomeArquivo = value; } }
        public string Arquivo { get { return this.arquivo; } set { this.arquivo = value; } }
        public string NomeResponsavel { get { return this.nomeResponsavel; } set { this.nomeResponsavel = value; } }
        public string Cadastro { get { return this.cadastro; } set { this.cadastro = value; } }
        public int CadastroID { get { return this.cadastroID; } set { this.cadastroID = value; } }
        public DateTime DataCadastro { get { return this.dataCadastro; } set { this.dataCadastro = value; } }
        public bool Cancelado { get { return this.cancelado; } set { this.cancelado = value; } }
        public Nullable<int> CanceladoID { get { return this.canceladoID; } set { this.canceladoID = value; } }
        public Nullable<DateTime> DataCancelado { get { return this.dataCancelado; } set { this.dataCancelado = value; } }
        public string Cancelador { get { return this.cancelador; } set { this.cancelador = value; } }
        public bool Aprovada { get { return this.aprovada; } set { this.aprovada = value; } }
        public Nullable<int> AprovadaID { get { return this.aprovadaID; } set { this.aprovadaID = value; } }
        public Nullable<DateTime> DataAprovada { get { return this.dataAprovada; } set { this.dataAprovada = value; } }

        /// <summary>
        /// Formats DataCadastro day first with a 24-hour clock, using the current culture's
        /// separators for '/' and ':'. An unset DataCadastro prints as 01/01/0001 00:00:00.
        /// </summary>
        public string GeradoEm
        {
            get { return DataCadastro.ToString("dd/MM/yyyy HH:mm:ss"); }
        }

        public string GeradoPor
        {
            get { return Cadastro; }
        }
        
        /// <summary>
        /// A null DataAprovada reaches Convert.ToDateTime as a boxed null and becomes
        /// DateTime.MinValue, so it shows 01/01/0001 00:00:00 rather than an empty string.
        /// </summary>
        public string DataAprovada_Str { get { return Convert.ToDateTime(DataAprovada).ToString("dd/MM/yyyy HH:mm:ss"); } }
        /// <summary>
        /// A null DataCancelado, as on a file that was never cancelled, shows an empty string.
        /// </summary>
        public string DataCancelada_Str { get { return DataCancelado.HasValue ? DataCancelado.Value.ToString("dd/MM/yyyy HH:mm:ss") : string.Empty; } }
        /// <summary>
        /// Maps Mes 1 to 12 onto Portuguese month names. A null or out-of-range Mes falls to the
        /// default, so it reads Janeiro.
        /// </summary>
        public string Mes_Str
        {
            get
            {
                var retorno = "";

                switch (Mes)
                {
                    case 1:
                        retorno = "Janeiro";
                        break;
                    case 2:
                        retorno = "Fevereiro";
                        break;
                    case 3:
                        retorno = "Março";
                        break;
                    case 4:
                        retorno = "Abril";
                        break;
                    case 5:
                        retorno = "Maio";
                        break;
                    case 6:
                        retorno = "Junho";
                        break;
                    case 7:
                        retorno = "Julho";
                        break;
                    case 8:
                        retorno = "Agosto";
                        break;
                    case 9:
                        retorno = "Setembro";
                        break;
                    case 10:
                        retorno = "Outubro";
                        break;
                    case 11:
                        retorno = "Novembro";
                        break;
                    case 12:
                        retorno = "Dezembro";
                        break;
                    default:
                        retorno = "Janeiro";
                        break;
                }

                return retorno;
            }
        }

        /// <summary>
        /// Mes = 5 gives "05" and Mes = 10 gives "10". A null Mes fails the lifted &lt; test and
        /// prints as empty, and a null Ano adds nothing. A Status of "Substituto" prints as
        /// "Substituição"; any other value prints unchanged. A " - " comes before Status, unlike
        /// the remittance summary.
        /// </summary>
        public string Descricao_Completa { get { return "Arquivo Sintegra Ref.:" + (Mes < 10 ? "0" + Mes : Mes.ToString()) + "/" + Ano + " - Status: " + (Status == "Substituto" ? "Substituição" : Status); } }

        /// <summary>
        /// Its properties start as false, null and null; nothing in this class fills them.
        /// </summary>
        public class SintegraInsertResult
        {
            public bool Success { get; set; }
            public string Mensagem { get; set; }
            public string NavigateUrl { get; set; }
        }
    }
}
