/*
 * Holds one remittance record for a company and period as a plain property bag. Each settable
 * property reads and writes its own private field, and the read-only properties build display text
 * from those values. Two parallel sets of file name and file content strings are kept: one plain
 * and one ending in 22. Cancellation and approval each have a flag, an ID and a date, and each is
 * set on its own; setting Cancelado does not fill CanceladoID or DataCancelado. Nothing here
 * validates Mes, Ano or Status, so each derived string handles null and out-of-range input itself.
 */
using ICSharpCode.SharpZipLib.Zip;
using System.Runtime.Serialization.Json;
using Newtonsoft.Json;

namespace SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122
{
    public class NFModelo2122_Remessa
    {
        /// <summary>
        /// The backing fields have no logic around them, so defaults show through unchanged: 0,
        /// false, null, and DateTime.MinValue for dataCadastro.
        /// </summary>
        private int remessaID;
        private Guid? guid;
        private int empresaID;
        private string descricao;
        private int? ano;
        private int? mes;
        private string status;
        private string nomeArquivoMestre;
        private string nomeArquivoItens;
        private string nomeArquivoCadastro;
        /// <summary>
        /// The Arquivo fields hold file content as strings, apart from the NomeArquivo fields that
        /// hold the names; the class does not link a name to its content.
        /// </summary>
        private string arquivoMestre;
        private string arquivoItens;
        private string arquivoCadastro;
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
        /// <summary>
        /// The six 22-suffixed fields mirror the six fields above them as a second, independent
        /// set; writing one set never touches the other.
        /// </summary>
        private string nomeArquivoMestre22;
        private string nomeArquivoItens22;
        private string nomeArquivoCadastro22;
        private string arquivoMestre22;
        private string arquivoItens22;
        private string arquivoCadastro22;
        public int RemessaID { get => remessaID; set => remessaID = value; }
        public Guid? GUID { get => guid; set => guid = value; }
        public int EmpresaID { get => empresaID; set => empresaID = value; }
        public string Descricao { get => descricao; set => descricao = value; }
        public int? Ano { get => ano; set => ano = value; }
        public int? Mes { get => mes; set => mes = value; }
        public string Status { get => status; set => status = value; }
        public string NomeArquivoMestre { get => nomeArquivoMestre; set => nomeArquivoMestre = value; }
        public string NomeArquivoItens { get => nomeArquivoItens; set => nomeArquivoItens = value; }
        public string NomeArquivoCadastro { get => nomeArquivoCadastro; set => nomeArquivoCadastro = value; }
        public string ArquivoMestre { get => arquivoMestre; set => arquivoMestre = value; }
        public string ArquivoItens { get => arquivoItens; set => arquivoItens = value; }
        public string ArquivoCadastro { get => arquivoCadastro; set => arquivoCadastro = value; }
        public string Cadastro { get => cadastro; set => cadastro = value; }
        public int CadastroID { get => cadastroID; set => cadastroID = value; }
        public DateTime DataCadastro { get => dataCadastro; set => dataCadastro = value; }
        public bool Cancelado { get => cancelado; set => cancelado = value; }
        public Nullable<int> CanceladoID { get => canceladoID; set => canceladoID = value; }
        public Nullable<DateTime> DataCancelado { get => dataCancelado; set => dataCancelado = value; }
        public string Cancelador { get => cancelador; set => cancelador = value; }
        public bool Aprovada { get => aprovada; set => aprovada = value; }
        public Nullable<int> AprovadaID { get => aprovadaID; set => aprovadaID = value; }
        public Nullable<DateTime> DataAprovada { get => dataAprovada; set => dataAprovada = value; }
        public string NomeArquivoMestre22 { get => nomeArquivoMestre22; set => nomeArquivoMestre22 = value; }
        public string NomeArquivoItens22 { get => nomeArquivoItens22; set => nomeArquivoItens22 = value; }
        public string NomeArquivoCadastro22 { get => nomeArquivoCadastro22; set => nomeArquivoCadastro22 = value; }
        public string ArquivoMestre22 { get => arquivoMestre22; set => arquivoMestre22 = value; }
        public string ArquivoItens22 { get => arquivoItens22; set => arquivoItens22 = value; }
        public string ArquivoCadastro22 { get => arquivoCadastro22; set => arquivoCadastro22 = value; }

        /// <summary>
        /// Formats DataCadastro day first with a 24-hour clock. In a .NET custom format, '/' and
        /// ':' become the current culture's date and time separators. An unset DataCadastro is
        /// DateTime.MinValue and prints as 01/01/0001 00:00:00.
        /// </summary>
        public string GeradoEm
        {
            get { return DataCadastro.ToString("dd/MM/yyyy HH:mm:ss"); }
        }

        /// <summary>
        /// Returns Cadastro unchanged, so it is null when Cadastro was never set.
        /// </summary>
        public string GeradoPor
        {
            get { return Cadastro; }
        }

        /// <summary>
        /// DataAprovada is boxed, and Convert.ToDateTime on a boxed null returns DateTime.MinValue.
        /// A null DataAprovada therefore yields 01/01/0001 00:00:00 here, while DataCancelada_Str
        /// below yields an empty string for the same case.
        /// </summary>
        public string DataAprovada_Str { get { return Convert.ToDateTime(DataAprovada).ToString("dd/MM/yyyy HH:mm:ss"); } }
        /// <summary>
        /// A null DataCancelado, as on a record that was never cancelled, shows an empty string.
        /// </summary>
        public string DataCancelada_Str { get { return DataCancelado.HasValue ? DataCancelado.Value.ToString("dd/MM/yyyy HH:mm:ss") : string.Empty; } }

        /// <summary>
        /// Maps Mes 1 to 12 onto the Portuguese month name. A null Mes matches no case; it falls to
        /// the default along with 0, 13 or any other value, so the result is never empty and reads
        /// Janeiro.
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
        /// Mes &lt; 10 is a lifted comparison. Mes = 3 gives "0" + 3 = "03", Mes = 11 gives "11",
        /// and a null Mes is not less than 10, so Mes.ToString() gives an empty string. A null Ano
        /// also joins as empty. Status "Substituto" is shown as "Substituição"; any other Status,
        /// null included, is appended as it is.
        /// </summary>
        public string Descricao_Completa { get { return "Arquivos de Remessa Ref.:" + (Mes < 10 ? "0" + Mes : Mes.ToString()) + "/" + Ano + " Status: " + (Status == "Substituto" ? "Substituição" : Status); } }
    }    
}
