/*
 * Describes one SPED file record for a company and reference month. It holds a status, a profile
 * letter, a numeric type, the file's name, path and content, a ContadorID link, and audit fields
 * for creation, cancellation and approval. The settable properties store values without checks.
 * Read-only properties turn them into display text: formatted timestamps, a type label, a month
 * name, a profile label, and a summary line built from several of these. Descricao_Completa calls
 * Perfil_Str, so changing the profile labels also changes the summary.
 */
using System;

namespace SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62
{
    public class NFModelo62_SPED
    {
        private Int32 spedID;
        public Int32 SPEDID
        {
            get { return spedID; }
            set { spedID = value; }
        }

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

        private Int32? mes;
        public Int32? Mes
        {
            get { return mes; }
            set { mes = value; }
        }

        private string status;
        public string Status
        {
            get { return status; }
            set { status = value; }
        }

        private string perfil;
        public string Perfil
        {
            get { return perfil; }
            set { perfil = value; }
        }

        /// <summary>
        /// Nullable int that Tipo_Str compares against SPED_Tipo. Descricao_Completa prints it as a
        /// raw number.
        /// </summary>
        private Int32? tipo;
        public Int32? Tipo
        {
            get { return tipo; }
            set { tipo = value; }
        }

        /// <summary>
        /// NomeArquivo, CaminhoArquivo and Arquivo are independent strings. No member here reads
        /// content from the path or builds one value from another.
        /// </summary>
        private string nomeArquivo;
        public string NomeArquivo
        {
            get { return nomeArquivo; }
            set { nomeArquivo = value; }
        }

        private string caminhoArquivo;
        public string CaminhoArquivo
        {
            get { return caminhoArquivo; }
            set { caminhoArquivo = value; }
        }
        private string arquivo;
        public string Arquivo
        {
            get { return arquivo; }
            set { arquivo = value; }
        }

        /// <summary>
        /// Nullable, so a record can carry no ContadorID at all.
        /// </summary>
        private Int64? contadorID;
        public Int64? ContadorID
        {
            get { return contadorID; }
            set { contadorID = value; }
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
        /// The cancellation flag, id, date and name are each set separately, and no setter here
        /// keeps them consistent.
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
        /// Approval is stored as a flag, an id, a date and an Aprovador name. Each is set on its
        /// own.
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

        private string aprovador;
        public string Aprovador
        {
            get { return aprovador; }
            set { aprovador = value; }
        }

        /// <summary>
        /// Separators follow the current culture. An unset DataCadastro prints as 01/01/0001
        /// 00:00:00.
        /// </summary>
        public string GeradoEm
        {
            get { return dataCadastro.ToString("dd/MM/yyyy HH:mm:ss"); }
        }
        public string GeradoPor
        {
            get { return cadastro; }
        }
        /// <summary>
        /// The nullable is boxed into Convert.ToDateTime, so a null DataAprovada prints as
        /// 01/01/0001 00:00:00, not as an empty string.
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
        /// Only an exact match with (int)SPED_Tipo.Industrial gives the industrial label. A null
        /// Tipo or any other number reads "Outros".
        /// </summary>
        public string Tipo_Str
        {
            get
            {
                string ret = "";
                if (Tipo == (int)SPED_Tipo.Industrial)
                    ret = "Industrial ou equiparado a industrial";
                else
                    ret = "Outros";
                return ret;
            }
        }

        /// <summary>
        /// A null Mes, or a value that matches no NFe_Mes month constant, falls to the default and
        /// reads "Janeiro".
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

        /// <summary>
        /// Matching is exact and case-sensitive. "A" and "B" get their own labels, while null, "",
        /// "a" or any other text all read "Perfil: C".
        /// </summary>
        public string Perfil_Str
        {
            get
            {
                string ret = "";
                switch (Perfil)
                {
                    case "A":
                        ret = "Perfil: A";
                        break;
                    case "B":
                        ret = "Perfil: B";
                        break;
                    default:
                        ret = "Perfil: C";
                        break;
                }
                return ret;
            }
        }

        /// <summary>
        /// Example: Mes 7, Status "X", Perfil "B" and Tipo 1 give "Arquivo SPED Ref.:07/", then
        /// Ano, then " - Status: X - Perfil: B - Tipo: 1". Tipo appears as its number, not through
        /// Tipo_Str. A null Mes, Ano, Status or Tipo adds an empty string in its place.
        /// </summary>
        public string Descricao_Completa
        {
            get { return "Arquivo SPED Ref.:" + (Mes < 10  ? "0" + Mes : Mes.ToString()) + "/" + Ano.ToString() + " - Status: " + Status + " - " + Perfil_Str +  " - Tipo: " + Tipo.ToString(); }
        }
        
    }
}
