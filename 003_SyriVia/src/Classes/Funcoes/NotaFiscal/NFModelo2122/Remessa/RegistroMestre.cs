/*
 * Builds the fixed-width master line of a Modelo 21/22 remittance record from its properties. Two
 * layouts are provided: ToString for the older format and V2ToString for the newer one; RegistroNF
 * chooses between them by emission year. Both layouts overwrite CodigoAutenticacao with an MD5 of
 * key fields, append the fields in a fixed order and end with an MD5 of everything appended before
 * it. Field order and widths must therefore stay exactly as they are, or both hashes change.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace SyriVia.Classes.Funcoes.NotaFiscal.NFModelo2122.Remessa
{
    internal class RegistroMestre
    {
        #region Propriedades
        public string Cnpj_Cpf { get; set; }
        public string IE { get; set; }
        public string RazaoSocial { get; set; }
        public string UF { get; set; }
        public string ClasseConsumo_TipoAssinante { get; set; }
        public string Fase_TipoUtilizacao { get; set; }
        public string GrupoTensao { get; set; }
        public string CodigoIdentificacao { get; set; }
        public DateTime DataEmissao { get; set; }
        public string Modelo { get; set; }
        public string Serie { get; set; }
        public string Numero { get; set; }
        public string CodigoAutenticacao { get; set; }
        public decimal ValotTotal { get; set; }
        public decimal BCIcms { get; set; }
        public decimal ICMS { get; set; }
        public decimal Isencoes { get; set; }
        public decimal Outros { get; set; }
        public string Situacao { get; set; }
        public DateTime AnoMes { get; set; }
        public string ReferenciaItem { get; set; }
        public string NumeroTerminal { get; set; }
        public string Telefone { get; set; }
        public string TelefoneEmpresa { get; set; }
        public string IndicadorDescontoJudicial { get; set; }
        public string TipoCliente { get; set; }
        public string SubclasseConsumo { get; set; }
        public string NumeroTerminalPrincipal { get; set; }
        public string CnpjEmitente { get; set; }
        public string CodigoFaturaComercial { get; set; }
        public decimal ValotTotalFaturalComercial { get; set; }
        public DateTime? DataLeituraAnterior { get; set; }
        public DateTime? DataLeituraAtual { get; set; }
        public string InformacoesAdicionais { get; set; }

        #endregion

        /// <summary>
        /// Older layout. The authentication hash is computed first from CNPJ/CPF, number and the
        /// three money totals, so changing how any of those five are formatted changes the hash.
        /// </summary>
        public override string ToString()
        {
            StringBuilder registroMestre = new StringBuilder(254);

            CodigoAutenticacao = Utils.GetMD5(string.Format("{0}{1}{2}{3}{4}",
                                                            Utils.GetNumeros(Cnpj_Cpf, 14),
                                                            Utils.GetNumeros(Numero, 9),
                                                            Utils.GetDecimal(ValotTotal, 2, 12),
                                                            Utils.GetDecimal(BCIcms, 2, 12),
                                                            Utils.GetDecimal(ICMS, 2, 12)));

            registroMestre.Append(Utils.GetNumeros(Cnpj_Cpf, 14));
            // The state registration is "ISENTO" for a CPF (11 digits or fewer), for an IE equal
            // to ISENTO or ISENTA in any case, or when FiltraNumeros(IE, 1) yields zero. Otherwise
            // it is the IE's digits.
            if (Utils.FiltraNumeros(Cnpj_Cpf).Length <= 11)
                registroMestre.Append(Utils.GetString("ISENTO", 14));
            else if (IE.ToUpper() == "ISENTO" || IE.ToUpper() == "ISENTA")
                registroMestre.Append(Utils.GetString("ISENTO", 14));
            else
                registroMestre.Append(Utils.GetString((Utils.FiltraNumeros(IE, 1) == 0) ? "ISENTO" : Utils.FiltraNumeros(IE), 14));
            // Hyphens in the name become spaces before the text is fitted to 35 characters.
            registroMestre.Append(Utils.GetString(RazaoSocial.Replace("-", " "), 35));
            // UF is appended without padding, so it must already be two letters to keep the later
            // columns in place.
            registroMestre.Append(UF.ToUpper());
            registroMestre.Append(Utils.GetNumeros(ClasseConsumo_TipoAssinante, 1));
            registroMestre.Append(Utils.GetNumeros(Fase_TipoUtilizacao, 1));
            registroMestre.Append(Utils.GetNumeros(GrupoTensao, 2));
            registroMestre.Append(Utils.GetString(CodigoIdentificacao, 12));

            registroMestre.Append(Utils.GetData(DataEmissao));

            registroMestre.Append(Utils.GetNumeros(Modelo, 2));
            // A series containing letters is written as text, otherwise as digits, both in three
            // positions.
            registroMestre.Append(Utils.contemLetras(Serie) ? Utils.GetString(Serie, 3) : Utils.GetNumeros(Serie, 3));
            registroMestre.Append(Utils.GetNumeros(Numero, 9));
            registroMestre.Append(CodigoAutenticacao);
            registroMestre.Append(Utils.GetDecimal(ValotTotal, 2, 12));
            registroMestre.Append(Utils.GetDecimal(BCIcms, 2, 12));
            registroMestre.Append(Utils.GetDecimal(ICMS, 2, 12));
            registroMestre.Append(Utils.GetDecimal(Isencoes, 2, 12));
            registroMestre.Append(Utils.GetDecimal(Outros, 2, 12));
            // Situacao is appended as given; RegistroNF sets it to "S" for cancelled notes and "N"
            // otherwise.
            registroMestre.Append(Situacao);
            // AnoMes is written as yyMM, so March 2018 gives "1803".
            registroMestre.Append(AnoMes.ToString("yyMM"));
            registroMestre.Append(Utils.GetNumeros(ReferenciaItem, 9));
            registroMestre.Append(Utils.GetNumerosRight(NumeroTerminal, 12));
            registroMestre.Append("     ");
            // The trailing hash covers every character appended above, including the five-space
            // filler, so it must stay the last append.
            registroMestre.Append(Utils.GetMD5(registroMestre.ToString()));

            return registroMestre.ToString();
        }

        /// <summary>
        /// Newer layout, used for emissions from 2017 on. Any failure is rethrown as an exception
        /// whose message carries the name and note number.
        /// </summary>
        public string V2ToString()
        {
            try
            {
                StringBuilder registroMestre = new StringBuilder(254);

                // When there is an ICMS base, the stored total is replaced by base + exempt +
                // other, for example 100 + 20 + 5 = 125. The property stays changed after the
                // call.
                ValotTotal = BCIcms > 0 ? BCIcms + Isencoes + Outros : ValotTotal;

                // The hash also includes the emission date and the issuer's CNPJ, and it is
                // computed over ISO-8859-1 bytes.
                CodigoAutenticacao = Utils.GetMD5(string.Format("{0}{1}{2}{3}{4}{5}{6}",
                                                            Utils.GetNumeros(Cnpj_Cpf, 14),
                                                            Utils.GetNumeros(Numero, 9),
                                                            Utils.GetDecimal(ValotTotal, 2, 12),
                                                            Utils.GetDecimal(BCIcms, 2, 12),
                                                            Utils.GetDecimal(ICMS, 2, 12),
                                                            Utils.GetData(DataEmissao),
                                                            Utils.GetNumeros(CnpjEmitente, 14)),
                                                            Encoding.GetEncoding("iso-8859-1"));

                // Same IE rule as the older layout, computed ahead of the appends.
                string ie;
                if (Utils.FiltraNumeros(Cnpj_Cpf).Length <= 11)
                    ie = Utils.GetString("ISENTO", 14);
                else if (IE.ToUpper() == "ISENTO" || IE.ToUpper() == "ISENTA")
                    ie = Utils.GetString("ISENTO", 14);
                else
                    ie = Utils.GetString((Utils.FiltraNumeros(IE, 1) == 0) ? "ISENTO" : Utils.FiltraNumeros(IE), 14);

                string telefone;

                // An empty customer phone falls back to the company phone. Non-digits are stripped
                // and the result is right-padded with spaces to 12 characters.
                if (Telefone == "")
                {
                    telefone = Regex.Replace(TelefoneEmpresa, @"\D", "").PadRight(12, ' ');
                }
                else
                {
                    // long.Parse accepts the trailing pad spaces, so a phone made only of zeros,
                    // such as "000", also falls back to the company phone.
                    if (long.Parse(Regex.Replace(Telefone, @"\D", "").PadRight(12, ' ')) == 0)
                    {
                        telefone = Regex.Replace(TelefoneEmpresa, @"\D", "").PadRight(12, ' ');
                    }
                    else
                    {
                        telefone = Regex.Replace(Telefone, @"\D", "").PadRight(12, ' ');
                    }
                }

                registroMestre.Append(Utils.GetNumeros(Cnpj_Cpf, 14));
                registroMestre.Append(ie);
                registroMestre.Append(Utils.GetString(RazaoSocial.Replace("-", " "), 35));
                registroMestre.Append(UF.ToUpper());
                // This layout writes a fixed "0" where the older one wrote
                // ClasseConsumo_TipoAssinante.
                registroMestre.Append("0");
                registroMestre.Append(Utils.GetNumeros(Fase_TipoUtilizacao, 1));
                registroMestre.Append(Utils.GetNumeros(GrupoTensao, 2));
                registroMestre.Append(Utils.GetString(CodigoIdentificacao, 12));

                registroMestre.Append(Utils.GetData(DataEmissao));

                registroMestre.Append(Utils.GetNumeros(Modelo, 2));
                registroMestre.Append(Utils.contemLetras(Serie) ? Utils.GetString(Serie, 3) : Utils.GetNumeros(Serie, 3));
                registroMestre.Append(Utils.GetNumeros(Numero, 9));
                registroMestre.Append(CodigoAutenticacao);
                registroMestre.Append(Utils.GetDecimal(ValotTotal, 2, 12));
                registroMestre.Append(Utils.GetDecimal(BCIcms, 2, 12));
                registroMestre.Append(Utils.GetDecimal(ICMS, 2, 12));
                registroMestre.Append(Utils.GetDecimal(Isencoes, 2, 12));
                registroMestre.Append(Utils.GetDecimal(Outros, 2, 12));
                registroMestre.Append(Situacao);
                registroMestre.Append(AnoMes.ToString("yyMM"));
                registroMestre.Append(Utils.GetNumeros(ReferenciaItem, 9));
                registroMestre.Append(Utils.GetNumerosRight(telefone, 12));
                // Document-type code: 11 digits gives "2" (CPF), other lengths give "1". When all
                // the digits are zero the codes are "4" and "3" instead. "000.000.000-00", for
                // example, gives "4".
                registroMestre.Append(Regex.Replace(Cnpj_Cpf, @"\D", "").Length == 11 ? (long.Parse(Regex.Replace(Cnpj_Cpf, @"\D", "")) == 0 ? "4" : "2") : (long.Parse(Regex.Replace(Cnpj_Cpf, @"\D", "")) == 0 ? "3" : "1"));
                registroMestre.Append(Utils.GetNumerosRight(TipoCliente, 2));
                registroMestre.Append(Utils.GetNumerosRight(SubclasseConsumo, 2));

                // The same phone value fills a second 12-character field.
                registroMestre.Append(Utils.GetNumerosRight(telefone, 12));

                registroMestre.Append(Utils.GetNumeros(CnpjEmitente, 14));
                registroMestre.Append(Utils.GetString(CodigoFaturaComercial, 20));
                registroMestre.Append(Utils.GetDecimal(ValotTotalFaturalComercial, 2, 12));
                // A missing reading date is written as eight zeros. RegistroNF sets these dates
                // only for companies in SP.
                registroMestre.Append(!DataLeituraAnterior.HasValue ? "00000000" : Utils.GetData(DataLeituraAnterior));
                registroMestre.Append(!DataLeituraAtual.HasValue ? "00000000" : Utils.GetData(DataLeituraAtual));
                // Fixed blank and zero blocks hold the remaining positions so that the closing
                // hash starts at the same column on every line.
                registroMestre.Append("                                                  ");
                registroMestre.Append("00000000");
                registroMestre.Append(Utils.GetString("", 30));
                registroMestre.Append("     ");
                // The closing hash uses ISO-8859-1, matching the authentication hash above, so
                // accented names hash the same way in both.
                registroMestre.Append(Utils.GetMD5(registroMestre.ToString(), Encoding.GetEncoding("iso-8859-1")));

                return registroMestre.ToString();
            }
            catch (Exception error)
            {
                throw new Exception(string.Format("Erro referente a Nota Fiscal {1} Cliente {0}.<br/>{2}<br/>{3}", RazaoSocial, Numero, error.Message, error.InnerException));
            }
        }

        /// <summary>
        /// Two masters are equal when series and number match; GetHashCode follows the same rule.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is RegistroMestre)
            {
                var outro = obj as RegistroMestre;

                return outro.Serie == Serie && outro.Numero == Numero;
            }

            return false;
        }

        public override int GetHashCode()
        {
            // Both fields are hashed with null treated as 0 and combined by XOR, so objects equal
            // under Equals always share a hash code.
            return (Serie == null ? 0 : Serie.GetHashCode()) ^ (Numero == null ? 0 : Numero.GetHashCode());
        }
    }
}
