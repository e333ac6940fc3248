
/*
 * Holds one SPED file record for a company and period. Alongside the same audit and file fields as
 * its siblings, it stores a Perfil code, a numeric Tipo and an optional ContadorID. Read-only
 * properties turn the Perfil and Tipo codes into text through fixed tables that have a catch-all
 * default, so unknown codes never raise an error. Descricao_Completa joins the period, Status, the
 * Perfil text and the raw Tipo into one line. The nested SpedInsertResult carries an outcome as a
 * flag, a message and a URL.
 */
namespace SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122
{
    public class NFModelo2122_SPED
    {
        private int spedID;
        private Guid? guid;
        private int empresaID;
        private string descricao;
        private int? ano;
        private int? mes;
        private string status;
        /// <summary>
        /// Perfil is matched by exact, case-sensitive string comparison in Perfil_Str and
        /// PerfilDownload_Str. "a1" or " A" would not match "A1" or "A".
        /// </summary>
        private string perfil;
        /// <summary>
        /// Tipo is nullable. Only the value 0 gets its own text in Tipo_Str; every other state
        /// shares one label.
        /// </summary>
        private Nullable<int> tipo;
        private string nomeArquivo;
        private string arquivo;
        /// <summary>
        /// ContadorID is a nullable long, unlike the int IDs around it; no property here reads it.
        /// </summary>
        private Nullable<long> contadorID;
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

        public int SPEDID { get { return this.spedID; } set { this.spedID = value; } }
        public Guid? GUID { get { return guid; } set { guid = value; } }
        public int EmpresaID { get { return this.empresaID; } set { this.empresaID = value; } }
        public string Descricao { get { return this.descricao; } set { this.descricao = value; } }
        public int? Ano { get { return this.ano; } set { this.ano = value; } }
        public int? Mes { get { return this.mes; } set { this.mes = value; } }
        public string Status { get { return this.status; } set { this.status = value; } }
        public string Perfil { get { return this.perfil; } set { this.perfil = value; } }
        public Nullable<int> Tipo { get { return this.tipo; } set { this.tipo = value; } }
        public string NomeArquivo { get { return this.nomeArquivo; } set { this.nomeArquivo = value; } }
        public string Arquivo { get { return this.arquivo; } set { this.arquivo = value; } }
        public Nullable<long> ContadorID { get { return this.contadorID; } set { this.contadorID = value; } }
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
        /// separators. An unset DataCadastro prints as 01/01/0001 00:00:00.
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
        /// A null DataAprovada becomes DateTime.MinValue through Convert.ToDateTime and shows as
        /// 01/01/0001 00:00:00.
        /// </summary>
        public string DataAprovada_Str { get { return Convert.ToDateTime(DataAprovada).ToString("dd/MM/yyyy HH:mm:ss"); } }
        /// <summary>
        /// A null DataCancelado, as on a file that was never cancelled, shows an empty string.
        /// </summary>
        public string DataCancelada_Str { get { return DataCancelado.HasValue ? DataCancelado.Value.ToString("dd/MM/yyyy HH:mm:ss") : string.Empty; } }
        /// <summary>
        /// Only a Tipo that has a value equal to 0 gets the industrial label. A null Tipo, 1 or any
        /// other number gets "Outros".
        /// </summary>
        public string Tipo_Str
        {
            get
            {
                var retorno = "";

                if (Tipo.HasValue && Tipo.Value == 0)
                {
                    retorno = "Industrial ou equiparado a industrial";
                }
                else
                {
                    retorno = "Outros";
                }

                return retorno;
            }
        }
        /// <summary>
        /// Mes 1 to 12 map to Portuguese month names. A null or out-of-range Mes falls to the
        /// default, Janeiro.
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
        /// Five codes have their own text. Any other Perfil, including "C", null or an empty
        /// string, falls to the default "Perfil: C". So "C" and an unset Perfil print the same.
        /// </summary>
        public string Perfil_Str
        {
            get
            {
                var retorno = "";

                switch (Perfil)
                {
                    case "A":
                        retorno = "Perfil: A";
                        break;
                    case "A1":
                        retorno = "Perfil: A (Com Bloco D695 e D696)";
                        break;
                    case "B":
                        retorno = "Perfil: B";
                        break;
                    case "B1":
                        retorno = "Perfil: B (Com Bloco D695 e D696)";
                        break;
                    case "C1":
                        retorno = "Perfil: C (Com Bloco D510)";
                        break;
                    default:
                        retorno = "Perfil: C";
                        break;
                }

                return retorno;
            }
        }
        /// <summary>
        /// Uses the same mapping as Perfil_Str without the "Perfil: " prefix and without a space
        /// before the parenthesis: "A1" gives "A(Com Bloco D695 e D696)", and an unknown code gives
        /// "C".
        /// </summary>
        public string PerfilDownload_Str
        {
            get
            {
                var retorno = "";

                switch (Perfil)
                {
                    case "A":
                        retorno = "A";
                        break;
                    case "A1":
                        retorno = "A(Com Bloco D695 e D696)";
                        break;
                    case "B":
                        retorno = "B";
                        break;
                    case "B1":
                        retorno = "B(Com Bloco D695 e D696)";
                        break;
                    case "C1":
                        retorno = "C(Com Bloco D510)";
                        break;
                    default:
                        retorno = "C";
                        break;
                }

                return retorno;
            }
        }

        /// <summary>
        /// Mes = 4 gives "04", and a null Mes or Ano prints as empty. Unlike the Sintegra and
        /// remittance summaries, Status is shown raw, with no "Substituto" mapping. The summary
        /// uses Perfil_Str but appends the raw Tipo number, not Tipo_Str: Tipo = 0 prints "Tipo:
        /// 0", and a null Tipo leaves "Tipo: " empty.
        /// </summary>
        public string Descricao_Completa { get { return "Arquivo SPED Ref.:" + (Mes < 10 ? "0" + Mes : Mes.ToString()) + "/" + Ano + " - Status: " + (Status) + " - " + Perfil_Str + " - Tipo: " + Tipo; } }

        /// <summary>
        /// Its properties start as false, null and null; nothing in this class fills them.
        /// </summary>
        public class SpedInsertResult
        {
            public bool Success { get; set; }
            public string Mensagem { get; set; }
            public string NavigateUrl { get; set; }
        }
    }
}
