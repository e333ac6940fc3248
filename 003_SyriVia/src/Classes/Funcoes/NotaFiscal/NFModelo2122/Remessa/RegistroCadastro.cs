/*
 * Formats one customer record as a fixed-width text line for a remessa file, in two layouts.
 * ToString writes the shorter layout using the raw Municipio and Telefone. V2ToString looks the
 * municipality name up in Municipios and picks a phone. It also adds emission date, model, series,
 * note number and municipality code, and wraps any failure with the note number. Both layouts end
 * with five blanks followed by an MD5 of everything before them. Equals and GetHashCode treat
 * records with the same Cnpj_Cpf and NumeroTerminal as the same record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SyriVia.Classes.Funcoes.NotaFiscal.NFModelo2122.Remessa
{
    class RegistroCadastro
    {
        /// <summary>
        /// Only its digits are used for the length test in the IE field. With 11 or fewer digits,
        /// the IE field is ISENTO whatever IE holds.
        /// </summary>
        public string Cnpj_Cpf { get; set; }
        public string IE { get; set; }
        /// <summary>
        /// Máximo de 35 caracteres
        /// </summary>
        public string RazaoSocial { get; set; }
        /// <summary>
        /// Máximo de 45 caracteres
        /// </summary>
        public string Logradouro { get; set; }
        public string Numero { get; set; }
        public string Complemento { get; set; }
        public string CEP { get; set; }
        /// <summary>
        /// Máximo de 15 caracteres
        /// </summary>
        public string Bairro { get; set; }
        /// <summary>
        /// Máximo de 30 caracteres
        /// </summary>
        public string Municipio { get; set; }
        public string UF { get; set; }
        /// <summary>
        /// Preferred phone for V2ToString. When it is empty, or its digits parse to zero,
        /// TelefoneEmpresa is written instead.
        /// </summary>
        public string Telefone { get; set; }
        public string TelefoneEmpresa { get; set; }
        public string CodigoIdentificacao { get; set; }
        public string NumeroTerminal { get; set; }
        public string UFHabilitacao { get; set; }
        public DateTime DataEmissao { get; set; }
        public string Modelo { get; set; }
        public string Serie { get; set; }
        public string NumeroNF { get; set; }
        public string CodigoMunicipio { get; set; }
        /// <summary>
        /// Read only by V2ToString to swap Municipio for the list's Nome. If the list is null or
        /// has no match, the lookup throws and the inner catch falls back to Municipio.
        /// </summary>
        public List<AcessoDados.Cadastros.Municipios> Municipios { get; set; }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(254);
            sb.Append(Utils.GetNumeros(this.Cnpj_Cpf, 14));
            // IE field rules. A document of 11 digits or fewer gives ISENTO. Otherwise IE is
            // ISENTO when it reads ISENTO or ISENTA in any case, or when FiltraNumeros(IE, 1L)
            // returns 0. In all other cases only IE's digits are written. IE is dereferenced only
            // in the longer-document branch, so it must be non-null there.
            sb.Append(Utils.FiltraNumeros(this.Cnpj_Cpf).Length <= 11 ? Utils.GetString("ISENTO", 14) : (this.IE.ToUpper() == "ISENTO" || this.IE.ToUpper() == "ISENTA") ? Utils.GetString("ISENTO", 14) : Utils.GetString(Utils.FiltraNumeros(this.IE, 1L) == 0 ? "ISENTO" : Utils.FiltraNumeros(this.IE), 14));
            sb.Append(Utils.GetString(this.RazaoSocial.Replace("-", " "), 35));
            sb.Append(Utils.GetString(this.Logradouro, 45));
            sb.Append(Utils.GetNumeros(this.Numero, 5));
            sb.Append(Utils.GetString(this.Complemento, 15));
            sb.Append(Utils.GetNumeros(this.CEP, 8));
            sb.Append(Utils.GetString(this.Bairro, 15));
            sb.Append(Utils.GetString(this.Municipio, 30));
            // UF is appended uppercased with no width argument, so its length goes straight into
            // the line; a null UF throws here.
            sb.Append(this.UF.ToUpper());
            sb.Append(Utils.GetNumeros(this.Telefone, 12));
            sb.Append(Utils.GetString(this.CodigoIdentificacao, 12));
            sb.Append(Utils.GetNumerosRight(this.NumeroTerminal, 12));
            sb.Append(this.UFHabilitacao.ToUpper());
            // The blanks go in before hashing, so the digest covers them. The MD5 must be the last
            // append because it hashes the builder's content at that moment.
            sb.Append("     ");
            sb.Append(Utils.GetMD5(sb.ToString()));

            return sb.ToString();
        }

        public string V2ToString()
        {
            try
            {
                string municipio;
                try
                {
                    // The match needs both NomeX equal to the accent-stripped, space-less,
                    // uppercased Municipio and the same UF. Find returns null on no match, so the
                    // next line throws and control moves to the catch.
                    var municipioSelecionado = Municipios.Find(x => x.NomeX == Utils.GetStringNoAccents2SemEspaco(this.Municipio).ToUpper() && x.UFSigla == UF);
                    municipio = municipioSelecionado.Nome;

                    // Cuts or right-pads with spaces to exactly 30 characters. For example, an
                    // 8-character name gets 22 trailing spaces, and a 34-character name loses its
                    // last 4.
                    municipio = municipio.Length > 30 ? municipio.Substring(0, 30) : municipio.PadRight(30, ' ');
                }
                catch
                {
                    // Same 30-character cut/pad as above, applied to the stored Municipio when the
                    // list lookup fails.
                    municipio = this.Municipio.Length > 30 ? this.Municipio.Substring(0, 30) : this.Municipio.PadRight(30, ' ');
                }

                // Phone selection, using digits only, right-padded with spaces to 12. An empty
                // Telefone falls back to TelefoneEmpresa. Otherwise the padded digits are parsed
                // as a long, which accepts trailing spaces. A value of 0 (for example "0000")
                // falls back to TelefoneEmpresa, and any other value keeps Telefone. A Telefone
                // with no digits makes long.Parse throw, and the outer catch wraps that.
                var telefone = this.Telefone == "" ? System.Text.RegularExpressions.Regex.Replace(this.TelefoneEmpresa, @"\D", "").PadRight(12, ' ') : long.Parse(System.Text.RegularExpressions.Regex.Replace(this.Telefone, @"\D", "").PadRight(12, ' ')) == 0 ? System.Text.RegularExpressions.Regex.Replace(this.TelefoneEmpresa, @"\D", "").PadRight(12, ' ') : System.Text.RegularExpressions.Regex.Replace(this.Telefone, @"\D", "").PadRight(12, ' ');
                StringBuilder sb = new StringBuilder(254);
                sb.Append(Utils.GetNumeros(this.Cnpj_Cpf, 14));
                sb.Append(Utils.FiltraNumeros(this.Cnpj_Cpf).Length <= 11 ? Utils.GetString("ISENTO", 14) : (this.IE.ToUpper() == "ISENTO" || this.IE.ToUpper() == "ISENTA") ? Utils.GetString("ISENTO", 14) : Utils.GetString(Utils.FiltraNumeros(this.IE, 1L) == 0 ? "ISENTO" : Utils.FiltraNumeros(this.IE), 14));
                sb.Append(Utils.GetString(this.RazaoSocial.Replace("-", " "), 35));
                sb.Append(Utils.GetString(this.Logradouro, 45));
                sb.Append(Utils.GetNumeros(this.Numero, 5));
                sb.Append(Utils.GetString(this.Complemento, 15));
                sb.Append(Utils.GetNumeros(this.CEP, 8));
                sb.Append(Utils.GetString(this.Bairro, 15));
                sb.Append(municipio);
                sb.Append(this.UF.ToUpper());
                sb.Append(Utils.GetNumerosRight(telefone, 12));
                sb.Append(Utils.GetString(this.CodigoIdentificacao, 12));
                sb.Append(Utils.GetNumerosRight(telefone, 12));
                sb.Append(this.UFHabilitacao.ToUpper());
                sb.Append(Utils.GetData(this.DataEmissao));
                sb.Append(Utils.GetNumeros(Modelo, 2));
                sb.Append(Utils.contemLetras(Serie) ? Utils.GetString(Serie, 3) : Utils.GetNumeros(Serie, 3));
                sb.Append(Utils.GetNumeros(NumeroNF, 9));
                sb.Append(Utils.GetNumeros(CodigoMunicipio, 7));
                sb.Append("     ");
                // Hashes with ISO-8859-1, the same encoding the files are saved in, so accented
                // letters count as one byte each.
                sb.Append(Utils.GetMD5(sb.ToString(), Encoding.GetEncoding("iso-8859-1")));
                return sb.ToString();
            }
            catch(Exception ex)
            {
                // Wraps the failure with client name and note number, joined by HTML line breaks.
                // Only the original message and the inner exception's text are carried over; the
                // new exception has no InnerException set.
                throw new Exception(string.Format("Erro referente a Nota Fiscal {1} Cliente {0}.<br/>{2}<br/>{3}", this.RazaoSocial, this.NumeroNF, ex.Message, ex.InnerException));
            }
        }

        public override bool Equals(object obj)
        {
            if(obj is RegistroCadastro)
            {
                var outro = obj as RegistroCadastro;

                // Only these two properties decide equality. Records that differ in name, address
                // or note number but share both values compare equal.
                return (outro.Cnpj_Cpf == Cnpj_Cpf && outro.NumeroTerminal == NumeroTerminal);
            }
            else
            {
                return false;
            }
        }

        public override int GetHashCode()
        {
            // XOR of the same two properties Equals compares, with null counted as 0, so equal
            // records always get equal hashes.
            return (Cnpj_Cpf == null ? 0 : Cnpj_Cpf.GetHashCode()) ^ (NumeroTerminal == null ? 0 : NumeroTerminal.GetHashCode());
        }
    }
}
