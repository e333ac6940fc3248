/*
 * Describes one DICI file record for a company and a reference month and year, with audit fields
 * for creation, cancellation and approval. Every stored value is a pass-through property over a
 * private field. Read-only properties turn these into display text: timestamps, a padded
 * "month/year" label and a Portuguese month name. None of these properties throws on null month,
 * year or dates. Each falls back to a fixed result instead.
 */
using System;

namespace SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62
{
    public class NFModelo62_DICI
    {
        private int diciID;
        private Guid? guid;
        private int empresaID;
        private string descricao;
        private int? ano;
        private int? mes;
        private string nomeArquivo;
        private string caminhoArquivo;
        private string arquivo;
        private string cadastro;
        private int cadastroID;
        private DateTime dataCadastro;
        /// <summary>
        /// Cancelado is a plain bool here, so it is false until set. NFModelo62.Cancelado is bool?
        /// and can be null.
        /// </summary>
        private bool cancelado;
        private int? canceladoID;
        private DateTime? dataCancelado;
        private bool aprovada;
        private int? aprovadaID;
        private DateTime? dataAprovada;

        public int DICIID { get => diciID; set => diciID = value; }
        public Guid? GUID { get => guid; set => guid = value; }
        public int EmpresaID { get => empresaID; set => empresaID = value; }
        public string Descricao { get => descricao; set => descricao = value; }
        public int? Ano { get => ano; set => ano = value; }
        public int? Mes { get => mes; set => mes = value; }
        public string NomeArquivo { get => nomeArquivo; set => nomeArquivo = value; }
        public string CaminhoArquivo { get => caminhoArquivo; set => caminhoArquivo = value; }
        public string Arquivo { get => arquivo; set => arquivo = value; }
        public string Cadastro { get => cadastro; set => cadastro = value; }
        public int CadastroID { get => cadastroID; set => cadastroID = value; }
        public DateTime DataCadastro { get => dataCadastro; set => dataCadastro = value; }
        public bool Cancelado { get => cancelado; set => cancelado = value; }
        public int? CanceladoID { get => canceladoID; set => canceladoID = value; }
        public DateTime? DataCancelado { get => dataCancelado; set => dataCancelado = value; }
        public bool Aprovada { get => aprovada; set => aprovada = value; }
        public int? AprovadaID { get => aprovadaID; set => aprovadaID = value; }
        public DateTime? DataAprovada { get => dataAprovada; set => dataAprovada = value; }

        public string GeradoEm
        {
            // This has the same format as NFModelo62.GeradoEm. With no DataCadastro assigned it
            // formats DateTime.MinValue.
            get { return dataCadastro.ToString("dd/MM/yyyy HH:mm:ss"); }
        }

        public string GeradoPor
        {
            get { return cadastro; }
        }
        public string DataAprovada_Str
        {
            get 
            { 
                // A null DataAprovada gives an empty string, not null, so a caller can always
                // concatenate the result. DataCancelada_Str works the same way.
                if (this.DataAprovada == null)
                {
                    return "";
                } else
                {
                    return this.DataAprovada?.ToString("dd/MM/yyyy HH:mm:ss");
                }
            }
        }
        public string DataCancelada_Str
        {
            get
            {
                if (this.DataCancelado == null)
                {
                    return "";
                }
                else
                {
                    return this.DataCancelado?.ToString("dd/MM/yyyy HH:mm:ss");
                }
            }
        }
        public string Descricao_Completa 
        {
            get 
            {
                string zero = "";
                // Comparing a null Mes with 10 is false, so no zero is added, and a null int?
                // prints as empty. A null Mes therefore gives "Arquivo DICI Ref.:/" followed by
                // Ano. Mes=3 gives "...Ref.:03/" followed by Ano. Mes=0 gives "00".
                if (this.Mes < 10) { zero = "0"; }
                return "Arquivo DICI Ref.:" + zero + this.Mes.ToString() + "/" + this.Ano.ToString();
            }
        }
        public string Mes_Str
        {
            get
            {
                string nomeMes = "";
                // Switching on int? means a null Mes matches no case and goes to default.
                switch (this.Mes)
                {
                    case 1:
                        nomeMes = "Janeiro";
                        break;
                    case 2:
                        nomeMes = "Fevereiro";
                        break;
                    case 3:
                        nomeMes = "Março";
                        break;
                    case 4:
                        nomeMes = "Abril";
                        break;
                    case 5:
                        nomeMes = "Maio";
                        break;
                    case 6:
                        nomeMes = "Junho";
                        break;
                    case 7:
                        nomeMes = "Julho";
                        break;
                    case 8:
                        nomeMes = "Agosto";
                        break;
                    case 9:
                        nomeMes = "Setembro";
                        break;
                    case 10:
                        nomeMes = "Outubro";
                        break;
                    case 11:
                        nomeMes = "Novembro";
                        break;
                    case 12:
                        nomeMes = "Dezembro";
                        break;
                    // Null, 0, 13 or any other value outside 1 to 12 is labelled "Janeiro", the
                    // same text as Mes=1.
                    default:
                        nomeMes = "Janeiro";
                        break;
                }
                return nomeMes;
            }
        }
    }
}
