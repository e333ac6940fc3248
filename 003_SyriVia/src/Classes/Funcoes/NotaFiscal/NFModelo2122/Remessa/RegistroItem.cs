/*
 * Formats one invoice item as a fixed-width text line for the itens file, in two layouts. ToString
 * first forces CFOP to "0000" for certain classification codes, then writes the shorter layout.
 * V2ToString writes a longer layout: quantities are wider, discount and surcharge are zeros, and
 * contract, billed quantity, tariff, PIS/PASEP, COFINS, court discount flag and exemption type
 * follow. Both layouts strip quotes from the description and end with five blanks and an MD5 of
 * everything before them. V2ToString also wraps failures with the note number and client name.
 */
using System;
using System.Linq;
using System.Text;

namespace SyriVia.Classes.Funcoes.NotaFiscal.NFModelo2122.Remessa
{
    internal class RegistroItem
    {
        public string Cnpj_Cpf { get; set; }
        public string UF { get; set; }
        public string ClasseConsumo_TipoAssinante { get; set; }
        public string Fase_TipoUtilizacao { get; set; }
        public string GrupoTensao { get; set; }
        public DateTime DataEmissao { get; set; }
        public string Modelo { get; set; }
        public string Serie { get; set; }
        public string Numero { get; set; }
        /// <summary>
        /// ToString may overwrite this with "0000", and the change stays on the object after the
        /// call.
        /// </summary>
        public string CFOP { get; set; }
        /// <summary>
        /// Item sequence within the file, written as a three-digit numeric field.
        /// </summary>
        public int Item { get; set; }
        public string CodigoServico { get; set; }
        public string DescricaoServico { get; set; }
        public string CodigoClassificacao { get; set; }
        public string Unidade { get; set; }
        public decimal QuantidadeContratada { get; set; }
        public decimal QuantidadeFornecida { get; set; }
        public decimal Total { get; set; }
        public decimal Desconto { get; set; }
        public decimal Acrescimos { get; set; }
        public decimal BCIcms { get; set; }
        public decimal ICMS { get; set; }
        public decimal Isencoes { get; set; }
        public decimal Outros { get; set; }
        public decimal AliquotaICMS { get; set; }
        public string Situacao { get; set; }
        /// <summary>
        /// Only year and month are written, as yyMM; day and time are ignored.
        /// </summary>
        public DateTime AnoMes { get; set; }
        public string NumeroContrato { get; set; }
        public decimal QuantidadeFaturada { get; set; }
        public decimal TarifaAplicada { get; set; }
        public decimal AliquotaPISPASEP { get; set; }
        public decimal PISPASEP { get; set; }
        public decimal AliquotaCOFINS { get; set; }
        public decimal COFINS { get; set; }
        public string IndicadorDescontoJudicial { get; set; }
        public string TipoIsencao { get; set; }
        /// <summary>
        /// Not written to either line; used only in V2ToString's error message.
        /// </summary>
        public string RazaoSocial { get; set; }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(254);

            // Zeroes CFOP when the classification code is 4 characters starting "08", for example
            // "0801", or 3 characters starting "8", for example "801". A null CodigoClassificacao
            // throws here.
            if (this.CodigoClassificacao.Length == 4 && this.CodigoClassificacao.StartsWith("08"))
            {
                this.CFOP = "0000";
            }
            else if (this.CodigoClassificacao.Length ==3 && this.CodigoClassificacao.StartsWith("8"))
            {
                this.CFOP = "0000";
            }

            sb.Append(Utils.GetNumeros(this.Cnpj_Cpf, 14));
            // Appended uppercased with no width argument, so its length enters the line directly.
            sb.Append(this.UF.ToUpper());
            // These two codes are appended raw with no width argument, so the caller must give
            // them their final length.
            sb.Append(this.ClasseConsumo_TipoAssinante);
            sb.Append(this.Fase_TipoUtilizacao);
            sb.Append(Utils.GetNumeros(this.GrupoTensao, 2));
            sb.Append(Utils.GetData(this.DataEmissao));
            sb.Append(Utils.GetNumeros(Modelo, 2));
            sb.Append(Utils.contemLetras(Serie) ? Utils.GetString(Serie, 3) : Utils.GetNumeros(Serie, 3));
            sb.Append(Utils.GetNumeros(this.Numero, 9));
            sb.Append(Utils.GetNumeros(this.CFOP, 4));
            // Numeric Item overload, unlike the string fields above.
            sb.Append(Utils.GetNumeros(this.Item, 3));
            sb.Append(Utils.GetString(this.CodigoServico, 10));
            // Single and double quotes are removed before the 40-character field is built.
            sb.Append(Utils.GetString(this.DescricaoServico.Replace("'","").Replace("\"",""), 40));
            sb.Append(Utils.GetNumeros(this.CodigoClassificacao, 4));
            sb.Append(Utils.GetString(this.Unidade, 6));
            // Quantities use 3 and 2 decimals in an 11-character field here; V2ToString uses 3
            // decimals and 12 characters for both.
            sb.Append(Utils.GetDecimal(this.QuantidadeContratada, 3, 11));
            sb.Append(Utils.GetDecimal(this.QuantidadeFornecida, 2, 11));
            sb.Append(Utils.GetDecimal(this.Total, 2, 11));
            sb.Append(Utils.GetDecimal(this.Desconto, 2, 11));
            sb.Append(Utils.GetDecimal(this.Acrescimos, 2, 11));
            sb.Append(Utils.GetDecimal(this.BCIcms, 2, 11));
            sb.Append(Utils.GetDecimal(this.ICMS, 2, 11));
            sb.Append(Utils.GetDecimal(this.Isencoes, 2, 11));
            sb.Append(Utils.GetDecimal(this.Outros, 2, 11));
            sb.Append(Utils.GetDecimal(this.AliquotaICMS, 2, 4));
            sb.Append(this.Situacao);
            sb.Append(this.AnoMes.ToString("yyMM"));
            // The blanks go in before hashing, so the digest covers them; the MD5 must be the last
            // append.
            sb.Append("     ");//representa os caracteres em branco
            sb.Append(Utils.GetMD5(sb.ToString()));
            
            return sb.ToString();
        }

        /// <summary>
        /// Does not apply ToString's CFOP override, so CFOP is written as stored unless ToString
        /// already ran on this object.
        /// </summary>
        public string V2ToString()
        {
            try
            {
                StringBuilder sb = new StringBuilder(254);
                sb.Append(Utils.GetNumeros(this.Cnpj_Cpf, 14));
                sb.Append(this.UF.ToUpper());
                // A fixed "0" fills the position where ToString writes
                // ClasseConsumo_TipoAssinante.
                sb.Append("0");
                sb.Append(this.Fase_TipoUtilizacao);
                sb.Append(Utils.GetNumeros(this.GrupoTensao, 2));
                sb.Append(Utils.GetData(this.DataEmissao));
                sb.Append(Utils.GetNumeros(Modelo, 2));
                sb.Append(Utils.contemLetras(Serie) ? Utils.GetString(Serie, 3) : Utils.GetNumeros(Serie, 3));
                sb.Append(Utils.GetNumeros(this.Numero, 9));
                sb.Append(Utils.GetNumeros(this.CFOP, 4));
                sb.Append(Utils.GetNumeros(this.Item, 3));
                sb.Append(Utils.GetString(this.CodigoServico, 10));
                sb.Append(Utils.GetString(this.DescricaoServico.Replace("'", "").Replace("\"", ""), 40));
                sb.Append(Utils.GetNumeros(this.CodigoClassificacao, 4));
                sb.Append(Utils.GetString(this.Unidade, 6));
                sb.Append(Utils.GetDecimal(this.QuantidadeContratada, 3, 12));
                sb.Append(Utils.GetDecimal(this.QuantidadeFornecida, 3, 12));
                sb.Append(Utils.GetDecimal(this.Total, 2, 11));
                // Discount and surcharge are always written as zero in this layout, whatever
                // Desconto and Acrescimos hold.
                sb.Append(Utils.GetDecimal(0, 2, 11));
                sb.Append(Utils.GetDecimal(0, 2, 11));
                sb.Append(Utils.GetDecimal(this.BCIcms, 2, 11));
                sb.Append(Utils.GetDecimal(this.ICMS, 2, 11));
                sb.Append(Utils.GetDecimal(this.Isencoes, 2, 11));
                sb.Append(Utils.GetDecimal(this.Outros, 2, 11));
                sb.Append(Utils.GetDecimal(this.AliquotaICMS, 2, 4));
                sb.Append(this.Situacao);
                sb.Append(this.AnoMes.ToString("yyMM"));
                sb.Append(Utils.GetString(this.NumeroContrato, 15));
                sb.Append(Utils.GetDecimal(this.QuantidadeFaturada, 3, 12));
                // Tariff keeps 6 decimals in 11 characters, and the PIS/PASEP and COFINS rates
                // keep 4 decimals in 6 characters.
                sb.Append(Utils.GetDecimal(this.TarifaAplicada, 6, 11));
                sb.Append(Utils.GetDecimal(this.AliquotaPISPASEP, 4, 6));
                sb.Append(Utils.GetDecimal(this.PISPASEP, 2, 11));
                sb.Append(Utils.GetDecimal(this.AliquotaCOFINS, 4, 6));
                sb.Append(Utils.GetDecimal(this.COFINS, 2, 11));
                sb.Append(Utils.GetString(this.IndicadorDescontoJudicial, 1));
                sb.Append(Utils.GetNumeros(this.TipoIsencao, 2));
                sb.Append("     ");//representa os caracteres em branco
                // Hashes with ISO-8859-1, matching the encoding used when the files are saved.
                sb.Append(Utils.GetMD5(sb.ToString(), Encoding.GetEncoding("iso-8859-1")));
                return sb.ToString();
            }
            catch (Exception ex)
            {
                // Only the message text of the original exception and its inner exception are
                // carried into the new one, joined by HTML line breaks.
                throw new Exception(string.Format("Erro referente ao Item da Nota Fiscal {1} Cliente {0}.<br/>{2}<br/>{3}", this.RazaoSocial, this.Numero, ex.Message, ex.InnerException));
            }
        }
    }
}
