/*
 * Carries one DICI file record for a company and reference month: its identity, description,
 * stored file name and content, and who created, cancelled or approved it. The settable properties
 * sit over private fields and do no checks, so any mix of flags, ids and dates can be stored
 * together. Read-only properties turn those fields into display text: the creation, approval and
 * cancellation timestamps, the Portuguese month name and a one-line description. The nested
 * DICIResult is a separate result shape with a success flag, a message and a URL, and it holds no
 * reference to the enclosing record.
 */
using System;

namespace SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo2122
{
    public class NFModelo2122_DICI
    {
        private Int32 diciID;
        public Int32 DICIID
        {
            get { return diciID; }
            set { diciID = value; }
        }

        /// <summary>
        /// GUID is nullable, so null and Guid.Empty are two distinct states here.
        /// </summary>
        private Guid? guid;
        public Guid? GUID
        {
            get { return guid; }
            set { guid = value; }
        }

        private Int32 empresaID;
        public Int32 EmpresaID
        {
            get { return empresaID; }
            set { empresaID = value; }
        }

        private string descricao;
        public string Descricao
        {
            get { return descricao; }
            set { descricao = value; }
        }

        private Int32? ano;
        public Int32? Ano
        {
            get { return ano; }
            set { ano = value; }
        }

        /// <summary>
        /// Ano and Mes are nullable. Mes_Str and Descricao_Completa below read them and handle null
        /// in different ways.
        /// </summary>
        private Int32? mes;
        public Int32? Mes
        {
            get { return mes; }
            set { mes = value; }
        }

        private string nomeArquivo;
        public string NomeArquivo
        {
            get { return nomeArquivo; }
            set { nomeArquivo = value; }
        }

        private string arquivo;
        public string Arquivo
        {
            get { return arquivo; }
            set { arquivo = value; }
        }

        private string cadastro;
        public string Cadastro
        {
            get { return cadastro; }
            set { cadastro = value; }
        }

        private Int32 cadastroID;
        public Int32 CadastroID
        {
            get { return cadastroID; }
            set { cadastroID = value; }
        }

        private DateTime dataCadastro;
        public DateTime DataCadastro
        {
            get { return dataCadastro; }
            set { dataCadastro = value; }
        }

        /// <summary>
        /// Cancelado, CanceladoID, DataCancelado and Cancelador are set independently, and no
        /// setter here updates the others.
        /// </summary>
        private bool cancelado;
        public bool Cancelado
        {
            get { return cancelado; }
            set { cancelado = value; }
        }

        private Int32? canceladoID;
        public Int32? CanceladoID
        {
            get { return canceladoID; }
            set { canceladoID = value; }
        }

        private DateTime? dataCancelado;
        public DateTime? DataCancelado
        {
            get { return dataCancelado; }
            set { dataCancelado = value; }
        }

        private string cancelador;
        public string Cancelador
        {
            get { return cancelador; }
            set { cancelador = value; }
        }

        /// <summary>
        /// Approval likewise uses a flag, an id and a date, each set on its own. This class has no
        /// field for the approver's name.
        /// </summary>
        private bool aprovada;
        public bool Aprovada
        {
            get { return aprovada; }
            set { aprovada = value; }
        }

        private Int32? aprovadaID;
        public Int32? AprovadaID
        {
            get { return aprovadaID; }
            set { aprovadaID = value; }
        }

        private DateTime? dataAprovada;
        public DateTime? DataAprovada
        {
            get { return dataAprovada; }
            set { dataAprovada = value; }
        }

        /// <summary>
        /// The '/' and ':' in the pattern are the current culture's date and time separators. An
        /// unset DataCadastro is DateTime.MinValue and prints as 01/01/0001 00:00:00.
        /// </summary>
        public string GeradoEm
        {
            get { return dataCadastro.ToString("dd/MM/yyyy HH:mm:ss"); }
        }
        /// <summary>
        /// Read-only alias of Cadastro.
        /// </summary>
        public string GeradoPor
        {
            get { return cadastro; }
        }
        /// <summary>
        /// Convert.ToDateTime receives the boxed nullable. A null DataAprovada therefore becomes
        /// DateTime.MinValue and prints as 01/01/0001 00:00:00, not as an empty string.
        /// </summary>
        public string DataAprovada_Str
        {
            get { return Convert.ToDateTime(dataAprovada).ToString("dd/MM/yyyy HH:mm:ss"); }
        }
        /// <summary>
        /// A null DataCancelado, as on a file that was never cancelled, shows an empty string.
        /// </summary>
        public string DataCancelada_Str
        {
            get { return dataCancelado.HasValue ? dataCancelado.Value.ToString("dd/MM/yyyy HH:mm:ss") : string.Empty; }
        }        

        /// <summary>
        /// Maps Mes to a Portuguese month name through the NFe_Mes constants. A null Mes, or any
        /// value that matches none of them, falls to the default and reads "Janeiro", so the name
        /// alone cannot tell January from a missing month.
        /// </summary>
        public string Mes_Str
        {
            get
            {
                string ret = "";
                switch (Mes)
                {
                    case (int)NFe_Mes.Janeiro:
                        {
                            ret = "Janeiro";
                            break;
                        }
                    case (int)NFe_Mes.Fevereiro:
                        {
                            ret = "Fevereiro";
                            break;
                        }
                    case (int)NFe_Mes.Marco:
                        {
                            ret = "Março";
                            break;
                        }
                    case (int)NFe_Mes.Abril:
                        {
                            ret = "Abril";
                            break;
                        }
                    case (int)NFe_Mes.Maio:
                        {
                            ret = "Maio";
                            break;
                        }
                    case (int)NFe_Mes.Junho:
                        {
                            ret = "Junho";
                            break;
                        }
                    case (int)NFe_Mes.Julho:
                        {
                            ret = "Julho";
                            break;
                        }
                    case (int)NFe_Mes.Agosto:
                        {
                            ret = "Agosto";
                            break;
                        }
                    case (int)NFe_Mes.Setembro:
                        {
                            ret = "Setembro";
                            break;
                        }
                    case (int)NFe_Mes.Outubro:
                        {
                            ret = "Outubro";
                            break;
                        }
                    case (int)NFe_Mes.Novembro:
                        {
                            ret = "Novembro";
                            break;
                        }
                    case (int)NFe_Mes.Dezembro:
                        {
                            ret = "Dezembro";
                            break;
                        }
                    default:
                        {
                            ret = "Janeiro";
                            break;
                        }
                }
                return ret;
            }
        }

        private bool attDICI;
        public bool AttDICI
        {
            get { return attDICI; }
            set { attDICI = value; }
        }

        /// <summary>
        /// Pads Mes to two digits: Mes 3 gives "0" + 3 = "03", and Mes 11 gives "11". With a null
        /// Mes the lifted comparison is false and Mes.ToString() yields "", so the text ends in "/"
        /// followed by Ano. A null Ano likewise adds nothing.
        /// </summary>
        public string Descricao_Completa
        {
            get { return "Arquivo DICI Ref.:" + (Mes < 10  ? "0" + Mes : Mes.ToString()) + "/" + Ano.ToString(); }
        }

        /// <summary>
        /// Nested result type with three plain properties. It holds no reference to an
        /// NFModelo2122_DICI instance and is not set by anything in this class.
        /// </summary>
        public class DICIResult
        {
            public bool Success { get; set; }
            public string Mensagem { get; set; }
            public string NavigateUrl { get; set; }
        }

    }
}
