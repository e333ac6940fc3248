/*
 * Static helpers for the library's XML and fiscal data. They build cabecMsg header documents,
 * write elements and read element text back as typed values, and compute check digits and validate
 * CPF and CNPJ. They also strip accents and non-digits, format CNPJ, hash with MD5, save documents
 * to disk and resolve paths. The typed getElementText overloads all go through a string overload
 * that returns "" when nothing matches, so a missing element and unparsable text give the same
 * default (0, false or MinValue). Saves from every thread in the process are serialized on one
 * static lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;

namespace NFModelo5565_lib
{
    /// <summary>
    /// The class keeps no state except the wait lock, and every member is static.
    /// </summary>
    public class Utils
    {
        /// <summary>
        /// Lock that holds back other calls to SaveXmlDocument while a save is running.
        /// </summary>
        static readonly object wait = new object();

        /// <summary>
        /// Uses "1.10" as versaoDados; the root's versao attribute is still fixed at "1.02".
        /// </summary>
        public static XmlDocument getIntegracaoCabecalho()
        {
            return getIntegracaoCabecalho("1.10");
        }

        /// <summary>
        /// Builds an utf-8 declaration followed by cabecMsg with xmlns and versao="1.02", holding a
        /// single versaoDados child whose text is versao.
        /// </summary>
        public static XmlDocument getIntegracaoCabecalho(string versao)
        {
            XmlDocument cabecalho = new XmlDocument();
            XmlDeclaration dec = cabecalho.CreateXmlDeclaration("1.0", "utf-8", null);
            XmlElement raiz = cabecalho.CreateElement("cabecMsg");
            XmlElement v = cabecalho.CreateElement("versaoDados");
            cabecalho.AppendChild(dec);
            cabecalho.AppendChild(raiz);
            raiz.AppendChild(v);
            raiz.SetAttribute("xmlns", "http://www.portalfiscal.inf.br/nfe");
            raiz.SetAttribute("versao", "1.02");
            v.InnerText = versao;
            return cabecalho;
        }

        /// <summary>
        /// Uses "1.00" as versaoDados; otherwise this is the same document as the other overload.
        /// </summary>
        public static XmlDocument getIntegracaoCabecalhoCCe()
        {
            return getIntegracaoCabecalhoCCe("1.00");
        }

        /// <summary>
        /// Same shape as getIntegracaoCabecalho; only the default versaoDados differs between the
        /// two.
        /// </summary>
        public static XmlDocument getIntegracaoCabecalhoCCe(string versao)
        {
            XmlDocument cabecalho = new XmlDocument();
            XmlDeclaration dec = cabecalho.CreateXmlDeclaration("1.0", "utf-8", null);
            XmlElement raiz = cabecalho.CreateElement("cabecMsg");
            XmlElement v = cabecalho.CreateElement("versaoDados");
            cabecalho.AppendChild(dec);
            cabecalho.AppendChild(raiz);
            raiz.AppendChild(v);
            raiz.SetAttribute("xmlns", "http://www.portalfiscal.inf.br/nfe");
            raiz.SetAttribute("versao", "1.02");
            v.InnerText = versao;
            return cabecalho;
        }

        /// <summary>
        /// Unlike the other two header builders, this one writes versao both to the root's versao
        /// attribute and to versaoDados.
        /// </summary>
        public static XmlDocument getIntegracaoCabecalhoDest(string versao)
        {
            XmlDocument cabecalho = new XmlDocument();
            XmlDeclaration dec = cabecalho.CreateXmlDeclaration("1.0", "utf-8", null);
            XmlElement raiz = cabecalho.CreateElement("cabecMsg");
            XmlElement v = cabecalho.CreateElement("versaoDados");
            cabecalho.AppendChild(dec);
            cabecalho.AppendChild(raiz);
            raiz.AppendChild(v);
            raiz.SetAttribute("xmlns", "http://www.portalfiscal.inf.br/nfe");
            raiz.SetAttribute("versao", versao);
            v.InnerText = versao;
            return cabecalho;
        }

        /// <summary>
        /// A null or empty value still adds an element, just an empty one. For example, name "x"
        /// with value null gives &lt;x/&gt;, while " 5 " gives &lt;x&gt;5&lt;/x&gt;. With a null
        /// parent the element becomes the document root, which XmlDocument accepts only while it
        /// has no root.
        /// </summary>
        public static void insertXmlElement(XmlDocument doc, XmlNode parent, string name, string value)
        {
            XmlElement element = doc.CreateElement(name);
            if (!String.IsNullOrEmpty(value))
            {
                value = value.Trim();
                element.InnerText = value;
            }
            if (parent == null)
            {
                doc.AppendChild(element);
            }
            else
            {
                parent.AppendChild(element);
            }
        }

        /// <summary>
        /// Null or empty values add nothing. Whitespace-only text passes this check and is trimmed
        /// to "", so insertXmlElement still adds an empty element for it.
        /// </summary>
        public static void insertIfNotEmpty(XmlDocument doc, XmlNode parent, string name, string value)
        {
            if (!String.IsNullOrEmpty(value))
            {
                value = value.Trim();
                insertXmlElement(doc, parent, name, value);
            }
        }

        /// <summary>
        /// Matches the tag name anywhere in the document and returns the first match in document
        /// order; an absent tag gives "".
        /// </summary>
        public static String getElementText(XmlDocument doc, String tagName)
        {
            XmlNodeList elements = doc.GetElementsByTagName(tagName);
            if (elements != null && elements.Count > 0)
            {
                return elements[0].InnerText;
            }
            return "";
        }

        /// <summary>
        /// Parses with the current culture; missing or unparsable text gives DateTime.MinValue.
        /// </summary>
        public static void getElementText(XmlDocument doc, String tagName, out DateTime data)
        {
            if (!DateTime.TryParse(getElementText(doc, tagName), out data))
                data = DateTime.MinValue;
        }

        /// <summary>
        /// Missing or non-integer text, or a value outside the Int32 range, gives 0.
        /// </summary>
        public static void getElementText(XmlDocument doc, String tagName, out int i)
        {
            if (!Int32.TryParse(getElementText(doc, tagName), out i))
                i = 0;
        }

        /// <summary>
        /// Parses with the current culture, unlike the XmlNode overload, which reads in the
        /// invariant culture.
        /// </summary>
        public static void getElementText(XmlDocument doc, String tagName, out decimal d)
        {
            if (!decimal.TryParse(getElementText(doc, tagName), out d))
                d = 0m;
        }

        /// <summary>
        /// The XPath is evaluated relative to node, with prefixes resolved through nsmgr; only the
        /// first match is read, and no match gives "".
        /// </summary>
        public static String getElementText(XmlNode node, XmlNamespaceManager nsmgr, String xpath)
        {
            XmlNode found = node.SelectSingleNode(xpath, nsmgr);
            if (found == null)
                return "";
            return found.InnerText;
        }

        /// <summary>
        /// Missing or unparsable text gives DateTime.MinValue.
        /// </summary>
        public static void getElementText(XmlNode node, XmlNamespaceManager nsmgr, String xpath, out DateTime value)
        {
            if (!DateTime.TryParse(getElementText(node, nsmgr, xpath), out value))
                value = DateTime.MinValue;
        }

        /// <summary>
        /// The fallback is TimeSpan.MinValue, not zero, so an absent time stays distinguishable
        /// from midnight.
        /// </summary>
        public static void getElementText(XmlNode node, XmlNamespaceManager nsmgr, String xpath, out TimeSpan value)
        {
            if (!TimeSpan.TryParse(getElementText(node, nsmgr, xpath), out value))
                value = TimeSpan.MinValue;
        }

        /// <summary>
        /// Missing or unparsable text gives 0.
        /// </summary>
        public static void getElementText(XmlNode node, XmlNamespaceManager nsmgr, String xpath, out int value)
        {
            if (!Int32.TryParse(getElementText(node, nsmgr, xpath), out value))
                value = 0;
        }

        /// <summary>
        /// Reads into a long for values beyond the Int32 range; missing or unparsable text gives 0.
        /// </summary>
        public static void getElementText(XmlNode node, XmlNamespaceManager nsmgr, String xpath, out long value)
        {
            if (!Int64.TryParse(getElementText(node, nsmgr, xpath), out value))
                value = 0;
        }

        /// <summary>
        /// The layout writes decimals with a dot, so the text is read in the invariant culture:
        /// "10.50" reads as 10.50 whatever the machine's culture.
        /// </summary>
        public static void getElementText(XmlNode node, XmlNamespaceManager nsmgr, String xpath, out decimal value)
        {
            // NumberStyles.Number also accepts a sign and comma group separators, so "1,000.5"
            // reads as 1000.5.
            if (!Decimal.TryParse(getElementText(node, nsmgr, xpath), NumberStyles.Number, CultureInfo.InvariantCulture, out value))
                value = 0m;
        }

        /// <summary>
        /// Searches only the descendants of parent and returns the first match in document order,
        /// or "" when there is none.
        /// </summary>
        public static String getElementText(XmlElement parent, String tagName)
        {
            XmlNodeList elements = parent.GetElementsByTagName(tagName);
            if (elements != null && elements.Count > 0)
            {
                return elements[0].InnerText;
            }
            return "";
        }

        /// <summary>
        /// Current-culture parse, with DateTime.MinValue when the text is missing or unparsable.
        /// </summary>
        public static void getElementText(XmlElement parent, String tagName, out DateTime data)
        {
            if (!DateTime.TryParse(getElementText(parent, tagName), out data))
                data = DateTime.MinValue;
        }

        /// <summary>
        /// TimeSpan.MinValue marks a missing or unparsable time.
        /// </summary>
        public static void getElementText(XmlElement parent, String tagName, out TimeSpan hora)
        {
            if (!TimeSpan.TryParse(getElementText(parent, tagName), out hora))
                hora = TimeSpan.MinValue;
        }

        /// <summary>
        /// Missing or non-integer text gives 0.
        /// </summary>
        public static void getElementText(XmlElement parent, String tagName, out int i)
        {
            if (!Int32.TryParse(getElementText(parent, tagName), out i))
                i = 0;
        }

        /// <summary>
        /// Current-culture parse, unlike the invariant-culture XmlNode overload; failure gives 0.
        /// </summary>
        public static void getElementText(XmlElement parent, String tagName, out decimal d)
        {
            if (!decimal.TryParse(getElementText(parent, tagName), out d))
                d = 0m;
        }

        /// <summary>
        /// Boolean.TryParse accepts only "true" or "false" in any letter case, so text such as "1"
        /// reads as false.
        /// </summary>
        public static void getElementText(XmlElement parent, String tagName, out bool b)
        {
            if (!Boolean.TryParse(getElementText(parent, tagName), out b))
                b = false;
        }

        /// <summary>
        /// A null parent appends to the existing root element, whereas insertXmlElement makes the
        /// element the root; here the document must already have a DocumentElement.
        /// </summary>
        public static void appendChild(XmlDocument doc, XmlNode parent, XmlNode child)
        {
            if (parent == null)
            {
                doc.DocumentElement.AppendChild(child);
                return;
            }
            parent.AppendChild(child);
        }

        /// <summary>
        /// Calcula o Dígito Verificador do Código de Acesso da NFe.
        /// </summary>
        /// <param name="codigo">Código de Acesso completo (sem o DV) que será utilizado para calcular o Dígito Verificador</param>
        /// <returns>Dígito Verificador calculado a partir do código informado</returns>
        public static int calcDV(string codigo)
        {
            // Weights the digits 2 to 9 starting from the rightmost one, as Modulo11 computes.
            return Modulo11(codigo);
        }

        /// <summary>
        /// Calcula o modulo11
        /// </summary>
        public static int Modulo11(string digitos)
        {
            // Builds a weight string as long as digitos, filled right to left: the last digit gets
            // 2, the weights rise to 9 and then restart at 2. For "1234" the weights are "5432".
            // Each weight is a single character, which calcModuloGen needs because it reads one
            // character per position.
            StringBuilder sbPesos = new StringBuilder(digitos.Length);
            int peso = 2;
            for (int i = 0; i < digitos.Length; i++)
            {
                sbPesos.Insert(0, peso);
                if (peso < 9)
                {
                    peso++;
                }
                else
                {
                    peso = 2;
                }
            }

            // Passing max 0 makes this a plain weighted sum. For "1234": 1*5+2*4+3*3+4*2 = 30, 30
            // % 11 = 8, so the result is 11-8 = 3.
            int resto = calcModuloGen(digitos, sbPesos.ToString(), 0) % 11;
            // Remainders 0 and 1 map to 0, which keeps the result a single digit from 0 to 9.
            if (resto <= 1)
            {
                return 0;
            }
            return 11 - resto;
        }

        /// <summary>
        /// Calcula o modulo103
        /// </summary>
        public static int Modulo103(string digitos)
        {
            // Reads digitos two characters at a time, so a final unpaired character is ignored;
            // each pair becomes a number from 0 to 99.
            int max = digitos.Length / 2;
            List<int> numeros = new List<int>();
            List<int> pesos = new List<int>();
            // A leading value of 1 with weight 105 comes first, then pair i is weighted by its
            // position, i+1.
            numeros.Add(1);
            pesos.Add(105);
            for (int i = 0; i < max; i++)
            {
                int pos = i * 2;
                int numero = int.Parse(String.Format("{0}{1}", digitos[pos], digitos[pos + 1]));

                numeros.Add(numero);
                pesos.Add((i + 1));
            }
            int soma = 0;
            for (int j = 0; j < numeros.Count; j++)
            {
                soma += numeros[j] * pesos[j];
            }
            // For "0102": 1*105 + 1*1 + 2*2 = 110, and 110 % 103 = 7.
            return soma % 103;
        }

        /// <summary>
        /// Multiplies each digit by the weight character in the same position. When max is
        /// positive, a product above max has max subtracted once. Strings of unequal length give 0,
        /// and a non-digit character makes int.Parse throw.
        /// </summary>
        private static int calcModuloGen(string digitos, string mult, int max)
        {
            if (digitos.Length == mult.Length)
            {
                List<string> equacao = new List<string>();
                for (int i = 0; i < digitos.Length; i++)
                {
                    int temp = int.Parse(digitos[i].ToString()) * int.Parse(mult[i].ToString());
                    if (max > 0 && temp > max)
                        temp -= max;

                    equacao.Add(temp.ToString());
                }

                int soma = 0;
                for (int i = 0; i < equacao.Count; i++)
                {
                    soma += int.Parse(equacao[i]);
                }
                return soma;
            }
            return 0;
        }

        /// <summary>
        /// Remove dos os acentos
        /// </summary>
        public static string RemoverAcentos(string texto)
        {
            // FormD splits an accented letter into its base letter plus combining marks, and
            // dropping the NonSpacingMark characters keeps only the base, so "ação" becomes
            // "acao". A null texto throws.
            string normalized = texto.Normalize(NormalizationForm.FormD);
            StringBuilder sb = new StringBuilder();

            for (int ich = 0; ich < normalized.Length; ich++)
            {
                var ch = normalized[ich];
                UnicodeCategory uc = CharUnicodeInfo.GetUnicodeCategory(ch);
                if (uc != UnicodeCategory.NonSpacingMark)
                {
                    sb.Append(ch);
                }
            }
            return (sb.ToString());
        }

        /// <summary>
        /// Salva o documento XML no caminho indicado como parâmetro
        /// </summary>
        public static void SaveXmlDocument(XmlDocument doc, String fileName)
        {
            // Writes without indentation.
            SaveXmlDocument(doc, fileName, false);
        }

        
        /// <summary>
        /// Salva o XML em arquivo
        /// </summary>
        public static void SaveXmlDocument(XmlDocument doc, String fileName, bool indentado)
        {
            // The static lock makes saves from different threads run one at a time, so one save's
            // delete and write never interleave with another's.
            Monitor.Enter(wait);
            try
            {
                // Any existing file is removed before the writer creates a new one.
                if (File.Exists(fileName))
                {
                    File.Delete(fileName);
                }

                // UTF8Encoding(false) writes no byte order mark.
                XmlTextWriter writer = new XmlTextWriter(fileName, new UTF8Encoding(false));
                if (indentado)
                {
                    writer.Formatting = Formatting.Indented;
                }
                doc.WriteTo(writer);
                // Flush and Close push all output to disk and release the file handle before the
                // lock is freed.
                writer.Flush();
                writer.Close();
            }
            finally
            {
                // A failed save still frees the next one.
                Monitor.Exit(wait);
            }
        }

        /// <summary>
        /// Verifica e limpa o texto somente com NUmeros
        /// </summary>
        public static string limpaNaoNumerico(string texto)
        {
            // The \D pattern removes every non-digit, so "12.345.678/0001-90" becomes
            // "12345678000190". Null or empty input returns "" rather than null, so the
            // Transportador setters store "".
            if (!string.IsNullOrEmpty(texto))
            {
                Regex rgx = new Regex("\\D");
                return rgx.Replace(texto, "");
            }

            return "";
        }

        public static string getMD5(string texto)
        {
            // Hashes the UTF-8 bytes of texto; the 16-byte digest becomes 32 uppercase hex
            // characters, two per byte.
            byte[] b = Encoding.UTF8.GetBytes(texto);
            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
            byte[] encrypted = md5.ComputeHash(b);
            StringBuilder sb = new StringBuilder();

            foreach (byte encode in encrypted)
            {
                sb.Append(encode.ToString("X2"));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Calcula o MD5 do byte[] informado
        /// </summary>
        public static string getMD5(byte[] textoPlano)
        {
            // Same as the string overload, but hashes the given bytes directly.
            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
            byte[] encrypted = md5.ComputeHash(textoPlano);
            StringBuilder sb = new StringBuilder();

            foreach (byte encode in encrypted)
            {
                sb.Append(encode.ToString("X2"));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Valida CPF
        /// </summary>
        public static bool ValidaCPF(string cpf)
        {
            // Accepts only the masked form ###.###.###-##. The length is checked before the
            // Substring calls so they cannot run past the end, and plain 11-digit input fails
            // here.
            if (cpf.Length < 14)
                return false;

            if (cpf.Substring(3, 1) != "." || cpf.Substring(7, 1) != "." || cpf.Substring(11, 1) != "-")
                return false;

            // Trimming happens after the mask check, so leading spaces have already shifted the
            // separators and caused a rejection. Extra trailing characters survive the cleanup and
            // fail the length check below.
            cpf = cpf.Trim();
            cpf = cpf.Replace(".", "");
            cpf = cpf.Replace(".", "");
            cpf = cpf.Replace("/", "");
            cpf = cpf.Replace("-", "");

            // Rejects strings of one repeated digit; for j = 1, PadLeft gives "11111111111".
            for (int j = 0; j < 10; j++)
            {
                if (cpf == j.ToString().PadLeft(11, (j.ToString())[0]))
                    return false;
            }

            // The first check digit weights nine digits from 10 down to 2; the second weights ten
            // digits, including the first check digit, from 11 down to 2.
            int[] multiplicador1 = new int[9] { 10, 9, 8, 7, 6, 5, 4, 3, 2 };
            int[] multiplicador2 = new int[10] { 11, 10, 9, 8, 7, 6, 5, 4, 3, 2 };

            if (cpf.Length != 11)
            {
                return false;
            }

            string digit = cpf.Substring(0, 9);
            int soma = 0;

            // calculo do primeiro digito
            for (int i = 0; i < 9; i++)
            {
                soma += int.Parse(digit[i].ToString()) * multiplicador1[i];
            }

            // For 111.444.777: the weighted sum is 162, 162 % 11 = 8, so the first check digit is
            // 11-8 = 3.
            int mod = soma % 11;
            if (mod < 2)
            {
                mod = 0;
            }
            else
            {
                mod = 11 - mod;
            }
            string digitCPF = mod.ToString();

            digit = digit + digitCPF;
            soma = 0;

            // calculo do segundo digito
            for (int i = 0; i < 10; i++)
            {
                soma += int.Parse(digit[i].ToString()) * multiplicador2[i];
            }
            // Continuing with 1114447773: the sum is 204, 204 % 11 = 6, so the second digit is 5
            // and the number validates as 111.444.777-35.
            mod = soma % 11;
            if (mod < 2)
            {
                mod = 0;
            }
            else
            {
                mod = 11 - mod;
            }
            digitCPF = digitCPF + mod.ToString();

            // verificar se CPF e valido
            return cpf.EndsWith(digitCPF);
        }

        /// <summary>
        /// Valida CNPJ
        /// </summary>
        public static bool ValidaCNPJ(string cnpj)
        {
            // Accepts only the masked form ##.###.###/####-##, at least 18 characters long, with
            // the separators at their fixed positions.
            if (cnpj.Length < 18)
                return false;

            if (cnpj.Substring(2, 1) != "." || cnpj.Substring(6, 1) != "." || cnpj.Substring(10, 1) != "/" || cnpj.Substring(15, 1) != "-")
                return false;

            cnpj = cnpj.Trim();
            cnpj = cnpj.Replace(".", "").Replace("-", "").Replace("/", "");

            // Rejects 14 repetitions of a single digit.
            for (int j = 0; j < 10; j++)
            {
                if (cnpj == j.ToString().PadLeft(14, (j.ToString())[0]))
                    return false;
            }

            // The first check digit weights twelve digits 5,4,3,2 and then 9 down to 2; the second
            // weights thirteen digits with 6 prepended.
            int[] multiplicador1 = new int[12] { 5, 4, 3, 2, 9, 8, 7, 6, 5, 4, 3, 2 };
            int[] multiplicador2 = new int[13] { 6, 5, 4, 3, 2, 9, 8, 7, 6, 5, 4, 3, 2 };

            if (cnpj.Length != 14)
                return false;

            string digit = cnpj.Substring(0, 12);
            int soma = 0;

            for (int i = 0; i < 12; i++)
                soma += int.Parse(digit[i].ToString()) * multiplicador1[i];

            // Same remainder rule as CPF: a remainder below 2 gives 0, otherwise the digit is 11
            // minus the remainder.
            int mod = soma % 11;
            if (mod < 2)
                mod = 0;
            else
                mod = 11 - mod;

            string digitCNPJ = mod.ToString();

            digit = digit + digitCNPJ;
            soma = 0;

            for (int i = 0; i < 13; i++)
                soma += int.Parse(digit[i].ToString()) * multiplicador2[i];

            mod = soma % 11;
            if (mod < 2)
                mod = 0;
            else
                mod = 11 - mod;

            digitCNPJ = digitCNPJ + mod.ToString();

            // Valid only when the last two digits match the computed pair.
            return cnpj.EndsWith(digitCNPJ);
        }

        /// <summary>
        /// Maps a Portuguese month name, in any letter case, to 1 through 12; an unknown name gives
        /// 0 and a null name throws.
        /// </summary>
        public static int getMesInt(string mes)
        {
            int m = 0;
            switch (mes.ToLower())
            {
                case "janeiro": m = 1; break;
                case "fevereiro": m = 2; break;
                case "março": m = 3; break;
                case "abril": m = 4; break;
                case "maio": m = 5; break;
                case "junho": m = 6; break;
                case "julho": m = 7; break;
                case "agosto": m = 8; break;
                case "setembro": m = 9; break;
                case "outubro": m = 10; break;
                case "novembro": m = 11; break;
                case "dezembro": m = 12; break;

            }
            return m;
        }

        /// <summary>
        /// Retorna a String do mês de acordo com o parametro númerico
        /// </summary>
        public static string getMesStr(int mes)
        {
            // Numbers outside 1 to 12 give "".
            string m = "";
            switch (mes)
            {
                case 1: m = "Janeiro"; break;
                case 2: m = "Fevereiro"; break;
                case 3: m = "Março"; break;
                case 4: m = "Abril"; break;
                case 5: m = "Maio"; break;
                case 6: m = "Junho"; break;
                case 7: m = "Julho"; break;
                case 8: m = "Agosto"; break;
                case 9: m = "Setembro"; break;
                case 10: m = "Outubro"; break;
                case 11: m = "Novembro"; break;
                case 12: m = "Dezembro"; break;

            }
            return m;
        }

        /// <summary>
        /// Diretório da assemblia do sistema
        /// </summary>
        public static string ApplicationPath() => AppDomain.CurrentDomain.RelativeSearchPath ?? AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Diretório de dados da aplicação.
        /// </summary>
        public static string DataPath()
        {
            // A missing, non-string or blank AppContext value falls back to the assembly
            // directory.
            if (AppContext.GetData("SyncNFe.Emissor.DataPath") is not string dataPath || string.IsNullOrWhiteSpace(dataPath))
            {
                return ApplicationPath();
            }

            // Resolves the path to a full path, trims any trailing separators and then adds
            // exactly one, so callers can append file names directly.
            return $"{Path.GetFullPath(dataPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)}{Path.DirectorySeparatorChar}";
        }

        /// <summary>
        /// Formata CNPJ com pontos e traços
        /// </summary>
        public static string FormataCNPJ(string p)
        {
            // Only exactly 14 characters are formatted, so "12345678000190" becomes
            // "12.345.678/0001-90"; the characters are not checked to be digits, and any other
            // length gives "".
            if (p.Length == 14)
                return string.Format("{0}.{1}.{2}/{3}-{4}", p.Substring(0, 2), p.Substring(2, 3), p.Substring(5, 3), p.Substring(8, 4), p.Substring(12));
            return "";
        }

        /// <summary>
        /// Verifica se esta conectado na internet.
        /// </summary>
        public static bool CheckForInternetConnection()
        {
            // Opening a stream to a fixed public URL counts as connected even though nothing is
            // read from it; any exception on the way counts as offline.
            try
            {
                using (WebClient client = new WebClient())
                using (var stream = client.OpenRead("https://www.google.com.br"))
                    return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
