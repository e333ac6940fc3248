// Stand-in for the tax authorities' web services (SEFAZ and SEFIN Nacional): the access key rules. The
// check digit is modulo 11 over the other positions (weights 2..9 from the right; remainder 0 or 1 gives
// 0), each character counting as its code minus '0' so the alphanumeric CNPJ works as well as digits.
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml;

namespace Sefaz
{
    internal static class ChaveAcesso
    {
        public static int Digito(string semDigito)
        {
            int soma = 0, peso = 2;
            for (int i = semDigito.Length - 1; i >= 0; i--)
            {
                soma += (semDigito[i] - '0') * peso;
                peso = peso == 9 ? 2 : peso + 1;
            }
            int resto = soma % 11;
            return resto < 2 ? 0 : 11 - resto;
        }

        /// <summary>A key of <paramref name="tamanho"/> letters/digits whose last digit checks.</summary>
        public static bool Valida(string chave, int tamanho = 44)
            => chave != null && chave.Length == tamanho && Regex.IsMatch(chave, "^[0-9A-Z]+$") && char.IsDigit(chave[tamanho - 1])
               && Digito(chave.Substring(0, tamanho - 1)) == chave[tamanho - 1] - '0';

        /// <summary>
        /// The key the fields of an NF-e/NFC-e (44) or NFCom (ide/nSiteAutoriz present) compose: cUF, yyMM of
        /// dhEmi, issuer CNPJ (or CPF) in 14, mod, serie (3), nNF (9), tpEmis, [nSiteAutoriz,] cNF (8, or 7 in the
        /// NFCom) and cDV.
        /// </summary>
        public static string Composta(XmlElement infDocumento, XmlNamespaceManager ns, string prefixo)
        {
            string Campo(string caminho) => infDocumento.SelectSingleNode(caminho.Replace("p:", prefixo + ":"), ns)?.InnerText?.Trim() ?? string.Empty;
            string ide(string nome) => Campo("p:ide/p:" + nome);
            string Zeros(string valor, int tamanho) => valor.PadLeft(tamanho, '0');

            string dhEmi = ide("dhEmi");
            string anoMes = dhEmi.Length >= 7 ? dhEmi.Substring(2, 2) + dhEmi.Substring(5, 2) : string.Empty;
            string emitente = Campo("p:emit/p:CNPJ");
            if (emitente.Length == 0) emitente = Campo("p:emit/p:CPF");
            string site = ide("nSiteAutoriz");
            bool nfcom = site.Length > 0;
            return Zeros(ide("cUF"), 2) + anoMes + Zeros(emitente, 14) + Zeros(ide("mod"), 2) + Zeros(ide("serie"), 3)
                   + Zeros(ide("nNF"), 9) + ide("tpEmis") + site + Zeros(ide("cNF"), nfcom ? 7 : 8) + ide("cDV");
        }

        /// <summary>Issuer (positions 7-20), model, series and number of a 44-position key: what two keys of the same note share.</summary>
        public static string Numeracao(string chave) => chave.Substring(6, 28);

        public static int Modelo(string chave) => int.Parse(chave.Substring(20, 2), CultureInfo.InvariantCulture);
        public static int Serie(string chave) => int.Parse(chave.Substring(22, 3), CultureInfo.InvariantCulture);
        public static long Numero(string chave) => long.Parse(chave.Substring(25, 9), CultureInfo.InvariantCulture);
        public static string Emitente(string chave) => chave.Substring(6, 14);
    }
}
