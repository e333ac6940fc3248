using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography;
using System.ComponentModel;
using System.Reflection;

namespace NFModelo62_lib
{
    /// <summary>
    /// Classe com funções uteis no desenvolvimento dos sistema de NFCom
    /// </summary>
    public class Utils
    {
        /// <summary>
        /// Lock that lets one SaveXmlDocument run at a time.
        /// </summary>
        static readonly object wait = new object();

        /// <summary>
        /// Classe para gravar logs
        /// </summary>
        public static class Log
        {
            /// <summary>
            /// Suffix passed to the shared log writer on every Write call; being static, a change
            /// affects all callers in the process.
            /// </summary>
            public static string _nameAdd = "";

            /// <summary>
            /// Gravar texto em um log
            /// </summary>
            /// <param name="texto">Texto a ser gravado</param>
            public static void Write(string texto)
            {
                NFModelo62_lib.Log.Write(texto, _nameAdd);
            }
        }


        /// <summary>
        /// Retorna XmlDocument com o cabeçalho da mensagem do WebService do SEFAZ.
        /// </summary>
        /// <returns>XmlDocument</returns>
        public static XmlDocument getIntegracaoCabecalho()
        {
            // Parameterless overload defaults the message version to "1.00".
            return getIntegracaoCabecalho("1.00");
        }


        /// <summary>
        /// Retorna XmlDocument com o cabeçalho da mensagem do WebService do SEFAZ.
        /// </summary>
        /// <returns>XmlDocument</returns>
        public static XmlDocument getIntegracaoCabecalho(string versao)
        {

            XmlDocument xmldoc_cabecalho = new XmlDocument();

            XmlDeclaration dec = xmldoc_cabecalho.CreateXmlDeclaration("1.0", "utf-8", null);
            XmlElement cabecalho = xmldoc_cabecalho.CreateElement("cabecMsg");
            XmlElement versaoDados = xmldoc_cabecalho.CreateElement("versaoDados");

            xmldoc_cabecalho.AppendChild(dec);
            xmldoc_cabecalho.AppendChild(cabecalho);
            cabecalho.AppendChild(versaoDados);

            // Setting xmlns as an attribute here only writes it on output; the element itself was
            // created without a namespace, so XPath or namespace-aware lookups on this in-memory
            // document will not see it in that namespace.
            cabecalho.SetAttribute("xmlns", "http://www.portalfiscal.inf.br/nfcom");
            cabecalho.SetAttribute("versao", versao);
            // The version appears twice, as the versao attribute and as the versaoDados text, and
            // both always carry the same value.
            versaoDados.InnerText = versao;

            return xmldoc_cabecalho;
        }


        /// <summary>
        /// Insere um elemento em um documento XML.
        /// </summary>
        /// <param name="doc">Documento XML onde o filho será inserido.</param>
        /// <param name="parent">Elemento no qual o filho será adicionado.</param>
        /// <param name="name">Nome do elemento que será criado.</param>
        /// <param name="value">Valor do elemento que será criado.</param>
        /// <exemple>
        /// <para>Criando a tag chSEFAZ para usar no evento cancelamentoNFe:</para> 
        /// <code>Utils.insertXmlElement(EventoNFeDocument, cancNFe, "chSEFAZ", nfe.NFe.Chave.ToString());</code> 
        /// <para>Retorno esperado:</para> 
        /// <code>&lt;chSEFAZ&gt;123456789123456789123456789123456789123432&lt;/chSEFAZ&gt;</code> 
        /// </exemple>
        public static void insertXmlElement(XmlDocument doc, XmlNode parent, string name, string value)
        {
            XmlElement el = doc.CreateElement(name);
            // A null or empty value still creates the element, but empty; only non-empty values
            // are trimmed.
            if (!String.IsNullOrEmpty(value))
            {
                value = value.Trim();
                el.InnerText = value;
            }

            // With no parent the element becomes a document-level node, which only works when the
            // document has no root yet.
            if (parent == null)
            {
                doc.AppendChild(el);
            }
            else
            {
                parent.AppendChild(el);
            }

        }


        /// <summary>
        /// Insere um elemento em um documento XML caso o mesmo possua algum valor.
        /// </summary>
        /// <param name="doc">Documento XML onde o filho será inserido.</param>
        /// <param name="parent">Elemento no qual o filho será adicionado.</param>
        /// <param name="name">Nome do elemento que será criado.</param>
        /// <param name="value">Valor do elemento que será criado.</param>
        /// <exemple>
        /// <para>Criando a tag chSEFAZ para usar no evento cancelamentoNFe:</para> 
        /// <code>Utils.insertXmlElement(EventoNFeDocument, cancNFe, "chSEFAZ", nfe.NFe.Chave.ToString());</code> 
        /// <para>Retorno esperado:</para> 
        /// <code>&lt;chSEFAZ&gt;123456789123456789123456789123456789123432&lt;/chSEFAZ&gt;</code> 
        /// </exemple>
        public static void insertIfNotEmpty(XmlDocument doc, XmlNode parent, string name, string value)
        {
            // Unlike insertXmlElement, nothing is added when the value is null or empty, so
            // optional tags are left out entirely.
            if (!String.IsNullOrEmpty(value))
            {
                value = value.Trim();
                insertXmlElement(doc, parent, name, value);
            }
        }


        /// <summary>
        /// Retorna o valor de uma TAG dentro do documento XML informado.
        /// </summary>
        /// <param name="doc">Documento que a TAG será buscada.</param>
        /// <param name="tagName">Nome da TAG.</param>
        /// <returns>Retorna o valor da TAG como string!</returns>
        public static string getElementText(XmlDocument doc, string tagName)
        {
            // GetElementsByTagName searches the whole document by qualified name, so the first
            // match in document order wins, and a prefixed tag will not match an unprefixed name.
            XmlNodeList list = doc.GetElementsByTagName(tagName);
            if (list != null && list.Count > 0)
            {
                return list[0].InnerText;
            }
            else
            {
                return "";
            }
        }


        /// <summary>
        /// Retorna o valor de uma TAG dentro do documento XML informado.
        /// </summary>
        /// <param name="doc">Documento que a TAG será buscada.</param>
        /// <param name="tagName">Nome da TAG.</param>
        /// <param name="data">Retorna o valor da TAG como DateTime!</param>
        public static void getElementText(XmlDocument doc, string tagName, out DateTime data)
        {
            // Missing or unparsable dates become DateTime.MinValue, and parsing follows the
            // current culture.
            if (!DateTime.TryParse(getElementText(doc, tagName), out data))
            {
                data = DateTime.MinValue;
            }
        }


        /// <summary>
        /// Retorna o valor de uma TAG dentro do documento XML informado.
        /// </summary>
        /// <param name="doc">Documento que a TAG será buscada.</param>
        /// <param name="tagName">Nome da TAG.</param>
        /// <param name="i">Retorna o valor da TAG como inteiro!</param>
        public static void getElementText(XmlDocument doc, string tagName, out int i)
        {
            if (!Int32.TryParse(getElementText(doc, tagName), out i))
            {
                i = 0;
            }
        }


        /// <summary>
        /// Retorna o valor de uma TAG dentro do documento XML informado.
        /// </summary>
        /// <param name="doc">Documento que a TAG será buscada.</param>
        /// <param name="tagName">Nome da TAG.</param>
        /// <param name="d">Retorna o valor da TAG como decimal!</param>
        public static void getElementText(XmlDocument doc, string tagName, out decimal d)
        {
            // Decimal overloads throw on malformed text instead of defaulting, unlike the int and
            // date overloads which return 0 or MinValue.
            string text = getElementText(doc, tagName);
            d = ParseXmlDecimal(text, tagName);
        }


        /// <summary>
        /// Retorna o valor de uma TAG dentro do documento XML informado.
        /// </summary>
        /// <param name="parent">Documento XML que a TAG será buscada.</param>
        /// <param name="nsmgr">Gerenciados de Namespace do XML desse documento.</param>
        /// <param name="path">Caminho a ser percorrido até a TAG.
        /// Exemplo: [TAG PAI]/[TAG FILHO]/[SUB-TAG]/[NOME DA TAG BUSCADA].
        /// </param>
        /// <returns>Retorna o valor da TAG como string!</returns>
        public static string getElementText(XmlNode parent, XmlNamespaceManager nsmgr, string path)
        {
            // SelectSingleNode returns null on no match, which is mapped to an empty string, so a
            // missing tag and an empty tag look the same.
            XmlNode element = parent.SelectSingleNode(path, nsmgr);
            if (element == null)
            {
                return "";
            }
            else
            {
                return element.InnerText;
            }
        }


        /// <summary>
        /// Retorna o valor de uma TAG dentro do documento XML informado.
        /// </summary>
        /// <param name="parent">Documento XML que a TAG será buscada.</param>
        /// <param name="nsmgr">Gerenciados de Namespace do XML desse documento.</param>
        /// <param name="path">Caminho a ser percorrido até a TAG.
        /// Exemplo: [TAG PAI]/[TAG FILHO]/[SUB-TAG]/[NOME DA TAG BUSCADA].
        /// </param>
        /// <param name="data">Retorna o valor da TAG como DateTime!</param>
        public static void getElementText(XmlNode parent, XmlNamespaceManager nsmgr, string path, out DateTime data)
        {
            if (!DateTime.TryParse(getElementText(parent, nsmgr, path), out data))
            {
                data = DateTime.MinValue;
            }
        }


        /// <summary>
        /// Retorna o valor de uma TAG dentro do documento XML informado.
        /// </summary>
        /// <param name="parent">Documento XML que a TAG será buscada.</param>
        /// <param name="nsmgr">Gerenciados de Namespace do XML desse documento.</param>
        /// <param name="path">Caminho a ser percorrido até a TAG.
        /// Exemplo: [TAG PAI]/[TAG FILHO]/[SUB-TAG]/[NOME DA TAG BUSCADA].
        /// </param>
        /// <param name="hora">Retorna o valor da TAG como TimeSpan!</param>
        public static void getElementText(XmlNode parent, XmlNamespaceManager nsmgr, string path, out TimeSpan hora)
        {
            if (!TimeSpan.TryParse(getElementText(parent, nsmgr, path), out hora))
            {
                // TimeSpan.MinValue marks a missing or unparsable time; callers must test for it,
                // since it is a large negative span and not zero.
                hora = TimeSpan.MinValue;
            }
        }


        /// <summary>
        /// Retorna o valor de uma TAG dentro do documento XML informado.
        /// </summary>
        /// <param name="parent">Documento XML que a TAG será buscada.</param>
        /// <param name="nsmgr">Gerenciados de Namespace do XML desse documento.</param>
        /// <param name="path">Caminho a ser percorrido até a TAG.
        /// Exemplo: [TAG PAI]/[TAG FILHO]/[SUB-TAG]/[NOME DA TAG BUSCADA].
        /// </param>
        /// <param name="i">Retorna o valor da TAG como inteiro!</param>
        public static void getElementText(XmlNode parent, XmlNamespaceManager nsmgr, string path, out int i)
        {
            if (!Int32.TryParse(getElementText(parent, nsmgr, path), out i))
            {
                i = 0;
            }
        }


        /// <summary>
        /// Retorna o valor de uma TAG dentro do documento XML informado.
        /// </summary>
        /// <param name="parent">Documento XML que a TAG será buscada.</param>
        /// <param name="nsmgr">Gerenciados de Namespace do XML desse documento.</param>
        /// <param name="path">Caminho a ser percorrido até a TAG.
        /// Exemplo: [TAG PAI]/[TAG FILHO]/[SUB-TAG]/[NOME DA TAG BUSCADA].
        /// </param>
        /// <param name="i">Retorna o valor da TAG como inteiro!</param>
        public static void getElementText(XmlNode parent, XmlNamespaceManager nsmgr, string path, out long i)
        {
            if (!Int64.TryParse(getElementText(parent, nsmgr, path), out i))
            {
                i = 0;
            }
        }


        /// <summary>
        /// Retorna o valor de uma TAG dentro do documento XML informado.
        /// </summary>
        /// <param name="parent">Documento XML que a TAG será buscada.</param>
        /// <param name="nsmgr">Gerenciados de Namespace do XML desse documento.</param>
        /// <param name="path">Caminho a ser percorrido até a TAG.
        /// Exemplo: [TAG PAI]/[TAG FILHO]/[SUB-TAG]/[NOME DA TAG BUSCADA].
        /// </param>
        /// <param name="d">Retorna o valor da TAG como decimal!</param>
        public static void getElementText(XmlNode parent, XmlNamespaceManager nsmgr, string path, out decimal d)
        {
            d = ParseXmlDecimal(getElementText(parent, nsmgr, path), path);
        }


        /// <summary>
        /// Retorna o valor de uma TAG dentro do documento XML informado.
        /// </summary>
        /// <param name="parent">Documento envolvente que a TAG será buscada.</param>
        /// <param name="tagName">Nome da TAG.</param>
        /// <returns>Retorna o valor da TAG como string!</returns>
        public static string getElementText(XmlElement parent, string tagName)
        {
            // Searches only the descendants of parent, not the parent itself, so a tag that is
            // parent yields an empty string.
            XmlNodeList list = parent.GetElementsByTagName(tagName);
            if (list != null && list.Count > 0)
            {
                return list[0].InnerText;
            }
            else
            {
                return "";
            }
        }


        /// <summary>
        /// Retorna o valor de uma TAG dentro do documento envolvente informado.
        /// </summary>
        /// <param name="parent">Documento envolvente que a TAG será buscada.</param>
        /// <param name="tagName">Nome da TAG.</param>
        /// <param name="data">Retorna o valor da TAG como DateTime!</param>
        public static void getElementText(XmlElement parent, string tagName, out DateTime data)
        {
            if (!DateTime.TryParse(getElementText(parent, tagName), out data))
            {
                data = DateTime.MinValue;
            }
        }


        /// <summary>
        /// Retorna o valor de uma TAG dentro do documento envolvente informado.
        /// </summary>
        /// <param name="parent">Documento envolvente que a TAG será buscada.</param>
        /// <param name="tagName">Nome da TAG.</param>
        /// <param name="hora">Retorna o valor da TAG como TimeSpan!</param>
        public static void getElementText(XmlElement parent, string tagName, out TimeSpan hora)
        {
            if (!TimeSpan.TryParse(getElementText(parent, tagName), out hora))
            {
                hora = TimeSpan.MinValue;
            }
        }


        /// <summary>
        /// Retorna o valor de uma TAG dentro do documento envolvente informado.
        /// </summary>
        /// <param name="parent">Documento envolvente que a TAG será buscada.</param>
        /// <param name="tagName">Nome da TAG.</param>
        /// <param name="i">Retorna o valor da TAG como inteiro!</param>
        public static void getElementText(XmlElement parent, string tagName, out int i)
        {
            if (!Int32.TryParse(getElementText(parent, tagName), out i))
            {
                i = 0;
            }
        }


        /// <summary>
        /// Retorna o valor de uma TAG dentro do documento envolvente informado.
        /// </summary>
        /// <param name="parent">Documento envolvente que a TAG será buscada.</param>
        /// <param name="tagName">Nome da TAG.</param>
        /// <param name="d">Retorna o valor da TAG como decimal!</param>
        public static void getElementText(XmlElement parent, string tagName, out decimal d)
        {
            string text = getElementText(parent, tagName);
            d = ParseXmlDecimal(text, tagName);
        }

        /// <summary>
        /// Empty or whitespace text gives 0. Otherwise only digits, one point and a leading sign
        /// are accepted, in the invariant culture. For example "1234.56" parses, while "1,234.56"
        /// and "1234,56" throw FormatException naming the field.
        /// </summary>
        internal static decimal ParseXmlDecimal(string text, string fieldName)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return 0;
            }

            string normalized = text.Trim();
            // AllowLeadingWhite/Trailing are not set, which is why the text is trimmed first;
            // exponents and thousands separators are rejected.
            if (decimal.TryParse(normalized, NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out decimal value))
            {
                return value;
            }

            throw new FormatException($"Valor decimal XML invalido no campo '{fieldName}': '{normalized}'. Use ponto como separador decimal e nao informe separador de milhar.");
        }


        /// <summary>
        /// Retorna o valor de uma TAG dentro do documento envolvente informado.
        /// </summary>
        /// <param name="parent">Documento envolvente que a TAG será buscada.</param>
        /// <param name="tagName">Nome da TAG.</param>
        /// <param name="b">Retorna o valor da TAG como bool!</param>
        public static void getElementText(XmlElement parent, string tagName, out bool b)
        {
            // Boolean.TryParse accepts only "true"/"false" (any case); "1" or "0" become false.
            if (!Boolean.TryParse(getElementText(parent, tagName), out b))
            {
                b = false;
            }

        }
        public static void appendChild(XmlDocument doc, XmlNode parent, XmlNode child)
        {
            if (parent == null)
            {
                // With no parent, the child goes under the root element, so the document must
                // already have one or a NullReferenceException follows.
                doc.DocumentElement.AppendChild(child);
            }
            else
            {
                parent.AppendChild(child);
            }
        }


        /// <summary>
        /// Check digit for a numeric string, using the weighted modulo-11 below.
        /// </summary>
        public static int calcDV(string codigo)
        {
            return (Modulo11(codigo));
        }
        
        /// <summary>
        /// Weights run 2..9 from the rightmost digit leftward and then wrap to 2. Remainder 0 or 1
        /// gives digit 0, otherwise 11 minus the remainder. Example "123": weights 4,3,2 give
        /// 1*4+2*3+3*2=16, 16%11=5, so the digit is 6. Every character must be a decimal digit or
        /// int.Parse throws.
        /// </summary>
        public static int Modulo11(string digitos)
		{
			StringBuilder mult = new StringBuilder(digitos.Length);

			int multiplicador = 2;

			for (int i = 0; i < digitos.Length; i++)
			{
				// Inserting at the front builds the weight string right to left, so the last digit
				// gets weight 2.
				mult.Insert(0, multiplicador);

				if (multiplicador < 9)
				{
					multiplicador++;
				}
				else
				{
					multiplicador = 2;
				}
			}

			int resto = calcModuloGen(digitos, mult.ToString(), 0) % 11;
			// Both remainders 0 and 1 map to 0, so the result is always a single digit, 0..9.
			if (resto <= 1) { return 0; }
			else { return 11 - resto; }
		}

		/// <summary>
		/// Reads the input as two-digit pairs weighted 1,2,3,... by position, plus a fixed start
		/// term of 105 with weight 1, and returns the sum modulo 103. Example "0102": 105 + 1*1 +
		/// 2*2 = 110, and 110 % 103 = 7. An odd trailing digit is ignored.
		/// </summary>
		public static int Modulo103(string digitos)
		{

			int tamanho = digitos.Length / 2;
			List<int> mult = new List<int>();
			List<int> fat = new List<int>();

			mult.Add(1);
			fat.Add(105);

			for (int i = 0; i < tamanho; i++)
			{
				int pos = i * 2;
				int duplicidade = int.Parse(String.Format("{0}{1}", digitos[pos], digitos[pos + 1]));
				mult.Add(duplicidade);
				fat.Add(i + 1);
			}

			int resto = 0;
			for (int i = 0; i < mult.Count; i++)
			{
				resto += (mult[i] * fat[i]);
			}

			return resto % 103;
		}
        
		/// <summary>
		/// Sums digit times weight position by position. Each weight is one character, so it must
		/// be 0..9. Strings of different length give 0 rather than an error.
		/// </summary>
		private static int calcModuloGen(string digitos, string mult, int max)
		{
			if (digitos.Length == mult.Length)
			{
				List<string> retorno = new List<string>();

				for (int i = 0; i < digitos.Length; i++)
				{
					int total = int.Parse(digitos[i].ToString()) * int.Parse(mult[i].ToString());

					//Para modulo 9 pode ser necessário dividir total
					if (max > 0 && total > max)
					{
						// With max above zero, a product over max is reduced once by max. Modulo11
						// passes 0, so this never applies there.
						total -= max;
					}

					retorno.Add(total.ToString());
				} //for

				int resultado = 0;
				for (int i = 0; i < retorno.Count; i++)
				{
					resultado += int.Parse(retorno[i]);
				} //for

				return resultado;
			}
			else
			{
				return 0;
			} //if
		}



        public static string RemoverAcentos(string texto)
        {
            // FormD splits accented letters into base letter plus combining mark, and dropping the
            // marks leaves the base, e.g. "ção" becomes "cao". The result stays decomposed for
            // characters without a base-plus-mark form.
            var normalized = texto.Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder();

            foreach (var c in normalized)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                    sb.Append(c);
            }

            return sb.ToString();
        }

        public static void SaveXmlDocument(XmlDocument doc, string fileName)
        {
            SaveXmlDocument(doc, fileName, false);
        }

        public static void SaveXmlDocument(XmlDocument doc, string fileName, bool indentado)
        {
            // Waits until no other save is running. The wait has no timeout.
            System.Threading.Monitor.Enter(wait);
            try
            {
                // The old file is removed first so a shorter document does not leave trailing
                // bytes behind.
                if (File.Exists(fileName))
                {
                    File.Delete(fileName);
                }

                // UTF8Encoding(false) writes no byte-order mark.
                XmlTextWriter textWriter = new XmlTextWriter(fileName, new UTF8Encoding(false));

                if (indentado)
                {
                    textWriter.Formatting = Formatting.Indented;
                }

                doc.WriteTo(textWriter);
                textWriter.Flush();
                // Close sits outside a finally, so an exception during WriteTo leaves the file
                // handle open until finalization, though the flag is still reset.
                textWriter.Close();
            }
            finally
            {
                System.Threading.Monitor.Exit(wait);
            }
        }
        /// <summary>
        /// Limpa, da string de origem, tudo que não for número.
        /// Indicado para limpar cpf, cnpj, ie, data, hora.
        /// </summary>
        /// <param name="texto">Texto que será limpo</param>
        /// <returns>Retorna somente os numeros encontrados na string de origem.</returns>
        public static string limpaNaoNumerico(string texto)
        {

            if (!String.IsNullOrEmpty(texto))
            {
                // \D removes every non-digit, so "123.456.789-09" becomes "12345678909".
                Regex rgx = new Regex(@"\D");
                return rgx.Replace(texto, "");
            }
            else
            {
                return "";
            }

        }

        /// <summary>
        /// Retorna o MD5 do texto origem.
        /// </summary>
        /// <param name="texto">Texto que será calculado o MD5</param>
        /// <returns>String com o Hash MD5 do conteúdo.</returns>
        public static string getMD5(string texto)
        {
            byte[] data = Encoding.UTF8.GetBytes(texto);

            // Hex output is uppercase, two characters per byte, giving 32 characters for MD5.
            MD5CryptoServiceProvider md5Hasher = new MD5CryptoServiceProvider();
            byte[] hashedBytes = md5Hasher.ComputeHash(data);
            StringBuilder retorno = new StringBuilder();
            foreach (byte b in hashedBytes)
            {
                retorno.Append(b.ToString("X2"));
            }
            return retorno.ToString();
        }
        /// <summary>
        /// Retorna o MD5 do conteúdo da array de bytes.
        /// </summary>
        /// <param name="textoPlano">Conteúdo que será calculado o MD5</param>
        /// <returns>String com o Hash MD5 do conteúdo.</returns>
        public static string getMD5(byte[] textoPlano)
        {
            using var md5Hasher = MD5.Create();
            var hashedBytes = md5Hasher.ComputeHash(textoPlano);

            var retorno = new StringBuilder(hashedBytes.Length * 2);
            foreach (byte b in hashedBytes)
            {
                retorno.Append(b.ToString("X2"));
            }

            return retorno.ToString();
        }
        /// <summary>
        /// Verifica se o cpf informado é válido.
        /// Necessário informar o cpf formatado: 000.000.000-00
        /// </summary>
        /// <param name="cpf">CPF com a máscara 000.000.000-00</param>
        /// <returns>True caso o cpf seja válido e False caso não seja.</returns>
        public static bool ValidaCPF(string cpf)
        {
            //Verificando a máscara utilizada do cpf.
            if (cpf.Length < 14)
                return false;
            // The mask is checked on the raw input before trimming, so leading spaces shift the
            // positions and fail the check. Inputs shorter than 14 return false before Substring
            // can throw.
            if ((cpf.Substring(3, 1) != ".") || (cpf.Substring(7, 1) != ".") || (cpf.Substring(11, 1) != "-"))
                return false;
            //Removendo formatação -> 000.000.000-00
            cpf = cpf.Trim();
            cpf = cpf.Replace(".", "");
            cpf = cpf.Replace(".", "");
            cpf = cpf.Replace("/", "");
            cpf = cpf.Replace("-", "");

            //Verificando valores providos pela receita federal, onde são considerados inválidos.
            for (int i = 0; i < 10; i++)
            {
                // Rejects the ten repeated-digit numbers such as 11111111111, which would
                // otherwise pass the check-digit test.
                if (cpf == i.ToString().PadLeft(11, i.ToString()[0]))
                {
                    return false;
                }
            }

            int[] multiplicador1, multiplicador2;
            string digito1, digito2, tempCpf;
            int soma;
            int resto;

            multiplicador1 = new int[9] { 10, 9, 8, 7, 6, 5, 4, 3, 2 };
            multiplicador2 = new int[10] { 11, 10, 9, 8, 7, 6, 5, 4, 3, 2 };

            //Validando se o cpf informado contém 11 dígitos.
            if (cpf.Length != 11)
                return false;
            tempCpf = cpf.Substring(0, 9);
            soma = 0;
            //Verificando o primeiro número verificador.
            for (int i = 0; i < 9; i++)
            {
                soma += int.Parse(tempCpf[i].ToString()) * multiplicador1[i];
            }

            resto = soma % 11;
            // Remainder below 2 gives digit 0, otherwise 11 minus it. Example: sum 280 gives
            // 280%11=5, so the digit is 6.
            if (resto < 2)
            {
                resto = 0;
            }
            else
            {
                resto = 11 - resto;
            }
            digito1 = resto.ToString();
            //Verificando o segundo número verificador.
            tempCpf += digito1;
            soma = 0;
            for (int i = 0; i < 10; i++)
            {
                soma += int.Parse(tempCpf[i].ToString()) * multiplicador2[i];
            }

            resto = soma % 11;
            if (resto < 2)
            {
                resto = 0;
            }
            else
            {
                resto = 11 - resto;
            }
            //Resultado
            digito2 = resto.ToString();

            // Compares both computed digits, in order, with the last two characters. Non-digit
            // characters left inside the mask make int.Parse throw instead of returning false.
            return cpf.EndsWith(digito1 + digito2);
        }

        /// <summary>
        /// Verifica se o cnpj informado é válido.
        /// Necessário informar o cnpj formatado: 00.000.000/0000-00
        /// </summary>
        /// <param name="cnpj">CNPJ com a máscara 00.000.000/0000-00</param>
        /// <returns>True caso o cnpj seja válido e False caso não seja.</returns>
        public static bool ValidaCNPJ(string cnpj)
        {
            //Verificando a máscara utilizada no cnpj.
            if (cnpj.Length < 18)
                return false;
            // Positions 2, 6, 10 and 15 must hold ".", ".", "/" and "-" for the mask
            // 00.000.000/0000-00.
            if ((cnpj.Substring(2, 1) != ".") || (cnpj.Substring(6, 1) != ".") || (cnpj.Substring(10, 1) != "/") || (cnpj.Substring(15, 1) != "-"))
                return false;
            //Removendo formatação -> 00.000.000 / 0000 - 00
            cnpj = cnpj.Trim();
            cnpj = cnpj.Replace(".", "");
            cnpj = cnpj.Replace("-", "");
            cnpj = cnpj.Replace("/", "");

            //Verificando valores providos pela receita federal, onde são considerados inválidos.
            for (int i = 0; i < 10; i++)
            {
                if (cnpj == i.ToString().PadLeft(14, i.ToString()[0]))
                {
                    return false;
                }
            }

            int[] multiplicador1, multiplicador2;
            int soma;
            int resto;
            string digito1, digito2, tempCnpj;

            // Weights restart at 9 after reaching 2. That is why this fixed table is used here
            // instead of Modulo11, whose weights repeat the same 2..9 cycle from the right.
            multiplicador1 = new int[12] { 5, 4, 3, 2, 9, 8, 7, 6, 5, 4, 3, 2 };
            multiplicador2 = new int[13] { 6, 5, 4, 3, 2, 9, 8, 7, 6, 5, 4, 3, 2 };
            //Validando se o cnpj informado contém 14 dígitos.
            if (cnpj.Length != 14)
                return false;

            tempCnpj = cnpj.Substring(0, 12);
            soma = 0;
            //Verificando o primeiro número verificador.
            for (int i = 0; i < 12; i++)
            {
                soma += int.Parse(tempCnpj[i].ToString()) * multiplicador1[i];
            }

            resto = (soma % 11);
            if (resto < 2)
            {
                resto = 0;
            }
            else
            {
                resto = 11 - resto;
            }
            digito1 = resto.ToString();
            tempCnpj += digito1;
            soma = 0;
            //Verificando o segundo número verificador.
            for (int i = 0; i < 13; i++)
            {
                soma += int.Parse(tempCnpj[i].ToString()) * multiplicador2[i];
            }

            resto = (soma % 11);
            if (resto < 2)
            {
                resto = 0;
            }
            else
            {
                resto = 11 - resto;
            }
            //Resultado
            digito2 = resto.ToString();

            return cnpj.EndsWith(digito1 + digito2);
        }
        /// <summary>
        /// Retorna o numero de um determinado mês.
        /// </summary>
        public static int getMesInt(string mes)
        {
            int mesInt = 0;
            // Only the lowercase Portuguese names with the cedilla in "março" are matched.
            // Anything else gives 0.
            switch (mes.ToLower())
            {
                case "janeiro":
                    mesInt = 1;
                    break;
                case "fevereiro":
                    mesInt = 2;
                    break;
                case "março":
                    mesInt = 3;
                    break;
                case "abril":
                    mesInt = 4;
                    break;
                case "maio":
                    mesInt = 5;
                    break;
                case "junho":
                    mesInt = 6;
                    break;
                case "julho":
                    mesInt = 7;
                    break;
                case "agosto":
                    mesInt = 8;
                    break;
                case "setembro":
                    mesInt = 9;
                    break;
                case "outubro":
                    mesInt = 10;
                    break;
                case "novembro":
                    mesInt = 11;
                    break;
                case "dezembro":
                    mesInt = 12;
                    break;
            }

            return mesInt;
        }
        public static string getMesStr(int mes)
        {
            string retorno = "";

            // Values outside 1..12 return an empty string.
            switch (mes)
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
            }

            return retorno;
        }
        /// <summary>
        /// Retorna o caminho da aplicação.
        /// </summary>
        public static string ApplicationPath()
        {
            AppDomain appDomain = AppDomain.CurrentDomain;
            // RelativeSearchPath, when set, takes precedence over BaseDirectory.
            return appDomain.RelativeSearchPath ?? appDomain.BaseDirectory;
        }

        public static string DataPath()
        {
            // A configured AppContext path wins and always ends with exactly one directory
            // separator. The fallback is the application path as returned by ApplicationPath.
            if (AppContext.GetData("SyncNFe.Emissor.DataPath") is string configuredPath && !string.IsNullOrWhiteSpace(configuredPath))
            {
                string fullPath = Path.GetFullPath(configuredPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                return fullPath + Path.DirectorySeparatorChar;
            }

            return ApplicationPath();
        }
        public static string FormataCNPJ(string p)
        {
            // Expects 14 bare digits. Any other length returns an empty string rather than an
            // error.
            if (p.Length == 14)
                return string.Format("{0}.{1}.{2}/{3}-{4}", p.Substring(0, 2), p.Substring(2, 3), p.Substring(5, 3), p.Substring(8, 4), p.Substring(12));
            else
                return "";
        }

        /// <summary>
        /// Checks for internet connection with Google site
        /// </summary>
        /// <returns>bool true if internet connection found!</returns>
        public static bool CheckForInternetConnection()
        {
            try
            {
                using HttpClient httpClient = new();
                httpClient.Timeout = TimeSpan.FromSeconds(10);

                // .Result blocks the calling thread. Any failure, including the 10 s timeout, is
                // caught and reported as false.
                var response = httpClient.GetAsync("https://www.google.com.br").Result;
                return response.IsSuccessStatusCode;

            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Retorna a URL de QRCode de acordo com a UF e Emissor.
        /// </summary>
        /// <param name="uf"></param>
        /// <param name="ambiente"></param>
        /// <param name="chave"></param>
        public static string UrlQRCode(string uf, eAmbienteNFCom ambiente, string chave)
        {
            string urlQR = "";

            // MG, MS and MT have their own portals, and only MT changes host by environment. Every
            // other UF falls back to the SVRS portal. tpAmb is the numeric enum value.
            switch (uf.ToUpper())
            {
                case "MG":
                    urlQR = $"https://portalnfcom.fazenda.mg.gov.br/qrcode?chNFCom={chave}&tpAmb={(int)ambiente}";
                    break;
                case "MS":
                    urlQR = $"https://www.dfe.ms.gov.br/nfcom/qrcode?chNFCom={chave}&tpAmb={(int)ambiente}";
                    break;
                case "MT":
                    urlQR = ambiente == eAmbienteNFCom.Homologacao
                        ? $"https://homologacao.sefaz.mt.gov.br/nfcom-ext-fe/qrcode?chNFCom={chave}&tpAmb={(int)ambiente}"
                        : $"https://www.sefaz.mt.gov.br/nfcom-ext-fe/qrcode?chNFCom={chave}&tpAmb={(int)ambiente}";
                    break;
                default:
                    urlQR = $"https://dfe-portal.svrs.rs.gov.br/NFCom/QRCode?chNFCom={chave}&tpAmb={(int)ambiente}";
                    break;
            }

            return urlQR;
        }

        /// <summary>
        /// Converte uma descrição em um valor do tipo eTributacaoICMS que é um enumerador
        /// </summary>
        /// <param name="description"> Descrição do enumerador que deseja converter para o valor </param>
        public static NFModelo62_lib.ItemNF.Impostos.eTributacaoICMS? GetValueFromDescription(string description)
        {
            // Matches the [Description] text exactly and case-sensitively. Null means no member
            // matched or reflection failed.
            try
            {
                foreach (NFModelo62_lib.ItemNF.Impostos.eTributacaoICMS value in Enum.GetValues(typeof(NFModelo62_lib.ItemNF.Impostos.eTributacaoICMS)))
                {
                    DescriptionAttribute attribute = Attribute.GetCustomAttribute(typeof(NFModelo62_lib.ItemNF.Impostos.eTributacaoICMS).GetField(value.ToString()), typeof(DescriptionAttribute)) as DescriptionAttribute;
                    if (attribute != null && attribute.Description == description)
                    {
                        return value;
                    }
                }
            }
            catch
            {
                return null;
            }
            return null;
        }

    }
}
