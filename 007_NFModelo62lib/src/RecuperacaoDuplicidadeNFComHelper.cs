/*
 * Two Validar entry points reach the same checks: one finds the signed XML on disk by the
 * protocol's key, the other takes the document of the current attempt. Both run ValidarEntrada
 * first, which looks only at the note and the protocol, then ValidarXmlAssinado, which compares
 * the key with the note and the XML with both the key and the note. Every mismatch found is
 * gathered into one Motivo, joined by "; ". Validation failures come back as a result with
 * Aprovado false instead of an exception. Only when nothing mismatches is the result approved and
 * given an nfcomProc.
 */
using NFModelo62_lib.SEFAZ;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;

namespace NFModelo62_lib
{
    /// <summary>
    /// After a duplicate rejection, decides whether the protocol SEFAZ holds belongs to this NFCom
    /// and, if so, joins the locally signed XML with it into an nfcomProc, as
    /// RecuperacaoDuplicidadeNFeHelper does for the NF-e.
    /// </summary>
    public static class RecuperacaoDuplicidadeNFComHelper
    {
        /// <summary>
        /// Minutes the protocol's authorisation time may lie ahead of the local clock;
        /// ValidarXmlAssinado also uses it to allow an authorisation up to this much before dhEmi.
        /// </summary>
        public const int MinutosToleranciaDataAutorizacaoFuturaPadrao = 2;

        /// <summary>Looks for the signed XML (NFcom_/NFCom_{chave}.xml) under the given folders, then validates it.</summary>
        public static ResultadoRecuperacaoDuplicidadeNFCom Validar(
            NFCom nota,
            NFComProtocolo protocolo,
            IEnumerable<string> diretoriosBuscaXml,
            int? minutosMaximosRecuperacao = null,
            int minutosToleranciaDataAutorizacaoFutura = MinutosToleranciaDataAutorizacaoFuturaPadrao)
        {
            var falha = ValidarEntrada(nota, protocolo, minutosMaximosRecuperacao, minutosToleranciaDataAutorizacaoFutura);
            if (falha != null)
            {
                return falha;
            }

            // ValidarEntrada has already ensured this leaves exactly 44 digits.
            string chave = SomenteNumeros(protocolo.Chave);
            string caminhoXmlLocal = EncontrarXmlLocal(chave, diretoriosBuscaXml);
            if (caminhoXmlLocal.Length == 0)
            {
                return Falha("XML assinado local não encontrado para a chave recuperada");
            }

            var xmlLocal = new XmlDocument();
            // Load throws, rather than returning a failure, when the file is not well-formed XML.
            xmlLocal.Load(caminhoXmlLocal);
            return ValidarXmlAssinado(nota, protocolo, xmlLocal, caminhoXmlLocal, minutosToleranciaDataAutorizacaoFutura);
        }

        /// <summary>Validates the signed XML of the current attempt against the protocol and the note.</summary>
        public static ResultadoRecuperacaoDuplicidadeNFCom Validar(
            NFCom nota,
            NFComProtocolo protocolo,
            XmlDocument xmlAssinadoAtual,
            string caminhoXmlAssinado,
            int? minutosMaximosRecuperacao = null,
            int minutosToleranciaDataAutorizacaoFutura = MinutosToleranciaDataAutorizacaoFuturaPadrao)
        {
            var falha = ValidarEntrada(nota, protocolo, minutosMaximosRecuperacao, minutosToleranciaDataAutorizacaoFutura);
            if (falha != null)
            {
                return falha;
            }

            // Catches both a null document and one with no root element.
            if (xmlAssinadoAtual?.DocumentElement == null)
            {
                return Falha("XML assinado da tentativa atual não informado");
            }

            // A null path becomes "", so the approved result's CaminhoXmlAssinado is never null.
            return ValidarXmlAssinado(nota, protocolo, xmlAssinadoAtual, caminhoXmlAssinado ?? string.Empty, minutosToleranciaDataAutorizacaoFutura);
        }

        /// <summary>
        /// The note must be given and the protocol authorised (100/150), dated, not in the future beyond
        /// the tolerance, not older than the limit when one is given, and carry a 44-digit key.
        /// </summary>
        private static ResultadoRecuperacaoDuplicidadeNFCom ValidarEntrada(
            NFCom nota,
            NFComProtocolo protocolo,
            int? minutosMaximosRecuperacao,
            int minutosToleranciaDataAutorizacaoFutura)
        {
            if (nota?.InfoNfcom == null)
            {
                return Falha("nota atual não informada");
            }

            if (protocolo?.InfProt == null)
            {
                return Falha("protocolo de autorização não localizado");
            }

            if (protocolo.Status_Protocolo != 100 && protocolo.Status_Protocolo != 150)
            {
                return Falha("status do protocolo não autorizado: " + protocolo.Status_Protocolo);
            }

            // The clock is read once, so the future-date and age checks below measure from the
            // same instant.
            DateTime agora = DateTime.Now;
            if (protocolo.Data_Autorizada == DateTime.MinValue)
            {
                return Falha("data de autorização do protocolo inválida");
            }

            // With the default tolerance of 2 and now at 10:00, an authorisation at 10:02 passes
            // and one at 10:03 fails.
            if (protocolo.Data_Autorizada > agora.AddMinutes(minutosToleranciaDataAutorizacaoFutura))
            {
                return Falha("data de autorização futura acima da tolerância");
            }

            // No limit accepts a protocol of any age; with a limit of 30, one authorised 40
            // minutes ago fails.
            if (minutosMaximosRecuperacao.HasValue &&
                (agora - protocolo.Data_Autorizada).TotalMinutes > minutosMaximosRecuperacao.Value)
            {
                return Falha($"protocolo autorizado há mais de {minutosMaximosRecuperacao.Value} minutos");
            }

            // Non-digits are stripped before counting, so a key with a text prefix still passes if
            // 44 digits remain.
            if (SomenteNumeros(protocolo.Chave).Length != 44)
            {
                return Falha("chave retornada inválida");
            }

            return null;
        }

        private static ResultadoRecuperacaoDuplicidadeNFCom ValidarXmlAssinado(
            NFCom nota,
            NFComProtocolo protocolo,
            XmlDocument xmlAssinado,
            string caminhoXmlAssinado,
            int minutosToleranciaDataAutorizacaoFutura)
        {
            // The checks below add to motivos instead of returning early, so one failure reports
            // every mismatch at once.
            string chave = SomenteNumeros(protocolo.Chave);
            var motivos = new List<string>();
            var ide = nota.InfoNfcom.Identificacao;

            // The key carries UF, AAMM, issuer CNPJ, model, series and number at the same places as
            // the NF-e key.
            if (chave.Substring(0, 2) != Extension.uf2codIBGE(ide.Uf ?? ""))
                motivos.Add("UF da chave diferente da UF da nota");
            if (chave.Substring(2, 4) != ide.Emissao.ToString("yyMM"))
                motivos.Add("AAMM da chave diferente da data de emissão da nota");
            if (chave.Substring(6, 14) != SomenteNumeros(nota.InfoNfcom.Emitente.Cnpj))
                motivos.Add("CNPJ emitente da chave diferente do emitente da nota");
            // InteiroIgual compares numbers, not text, so a key segment "001" matches a series of
            // 1.
            if (!InteiroIgual(chave.Substring(20, 2), ide.Modelo))
                motivos.Add("modelo da chave diferente do modelo da nota");
            if (!InteiroIgual(chave.Substring(22, 3), ide.Serie))
                motivos.Add("série da chave diferente da série da nota");
            if (!InteiroIgual(chave.Substring(25, 9), ide.Numero))
                motivos.Add("número da chave diferente do número da nota");

            var namespaces = new XmlNamespaceManager(xmlAssinado.NameTable);
            namespaces.AddNamespace("nfcom", "http://www.portalfiscal.inf.br/nfcom");
            // The prefix has to be mapped to the nfcom namespace; an unprefixed XPath would not
            // match an element in that namespace.
            XmlNode infNFCom = xmlAssinado.SelectSingleNode("//nfcom:infNFCom", namespaces);
            if (infNFCom == null)
            {
                motivos.Add("XML local não contém infNFCom");
            }
            else
            {
                // Only the digits of Id are kept, so any letter prefix on the attribute does not
                // cause a mismatch.
                if (SomenteNumeros(((XmlElement)infNFCom).GetAttribute("Id")) != chave)
                    motivos.Add("Id do XML local diferente da chave recuperada");

                // Takes the first DigestValue anywhere in the document, whatever its namespace; an
                // empty value on either side counts as a mismatch.
                XmlNode digest = xmlAssinado.SelectSingleNode("//*[local-name()='DigestValue']");
                if (string.IsNullOrWhiteSpace(digest?.InnerText) ||
                    string.IsNullOrWhiteSpace(protocolo.DigValue) ||
                    digest.InnerText.Trim() != protocolo.DigValue.Trim())
                    motivos.Add("DigestValue do XML local diferente do digVal do protocolo");

                // TextoFilho gives "" when ide or cUF is missing, which fails this comparison.
                if (TextoFilho(infNFCom, "ide", "cUF") != chave.Substring(0, 2))
                    motivos.Add("cUF do XML local diferente da chave recuperada");

                if (!DateTimeOffset.TryParse(TextoFilho(infNFCom, "ide", "dhEmi"), out DateTimeOffset dhEmi))
                {
                    motivos.Add("dhEmi do XML local inválido");
                }
                else
                {
                    // dhEmi.DateTime drops the offset, so the clock time as written is compared
                    // with Emissao; up to one second apart is accepted.
                    if (Math.Abs((dhEmi.DateTime - ide.Emissao).TotalSeconds) > 1)
                        motivos.Add("dhEmi do XML local diferente da DataEmissao da nota");
                    if (chave.Substring(2, 4) != dhEmi.DateTime.ToString("yyMM"))
                        motivos.Add("AAMM da chave diferente do dhEmi do XML local");
                    // With dhEmi at 10:00 and a tolerance of 2, an authorisation at 09:58 passes
                    // and one at 09:57 fails.
                    if (protocolo.Data_Autorizada < dhEmi.DateTime.AddMinutes(-minutosToleranciaDataAutorizacaoFutura))
                        motivos.Add("protocolo autorizado antes do dhEmi da nota");
                }

                if (!InteiroIgual(TextoFilho(infNFCom, "ide", "mod"), ide.Modelo))
                    motivos.Add("modelo do XML local diferente da nota");
                if (!InteiroIgual(TextoFilho(infNFCom, "ide", "serie"), ide.Serie))
                    motivos.Add("série do XML local diferente da nota");
                if (!InteiroIgual(TextoFilho(infNFCom, "ide", "nNF"), ide.Numero))
                    motivos.Add("número do XML local diferente da nota");

                if (SomenteNumeros(TextoFilho(infNFCom, "emit", "CNPJ")) != SomenteNumeros(nota.InfoNfcom.Emitente.Cnpj))
                    motivos.Add("emitente do XML local diferente da nota");

                // The XML's recipient is taken as its CNPJ, or its CPF when there is no CNPJ.
                string docDest = SomenteNumeros(TextoFilho(infNFCom, "dest", "CNPJ"));
                if (docDest.Length == 0)
                    docDest = SomenteNumeros(TextoFilho(infNFCom, "dest", "CPF"));
                var destinatario = nota.InfoNfcom.Destinatario;
                string docDestNota = SomenteNumeros(destinatario == null ? "" : !string.IsNullOrEmpty(destinatario.Cnpj) ? destinatario.Cnpj : destinatario.Cpf);
                // When the note has no recipient document, this check is skipped whatever the XML
                // holds.
                if (docDestNota.Length > 0 && docDest != docDestNota)
                    motivos.Add("destinatário do XML local diferente da nota");

                // Parsed with the invariant culture, so the layout's dot is the decimal separator;
                // a difference of up to 0.01 is accepted, and missing Totais counts as 0.
                if (!decimal.TryParse(TextoFilho(infNFCom, "total", "vNF"), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal vNF))
                    motivos.Add("vNF do XML local inválido");
                else if (Math.Abs(vNF - (nota.InfoNfcom.Totais?.Total_NF ?? 0)) > 0.01m)
                    motivos.Add("valor total do XML local diferente da nota");
            }

            if (motivos.Count > 0)
            {
                return Falha(string.Join("; ", motivos));
            }

            // A document that is already an nfcomProc is returned unchanged; any other root is
            // wrapped with the protocol's InfProt.
            XmlDocument xmlProcessado = xmlAssinado.DocumentElement.LocalName == "nfcomProc"
                ? xmlAssinado
                : NFComSerializer.GetNFcomProcessada(xmlAssinado, protocolo.InfProt);

            return new ResultadoRecuperacaoDuplicidadeNFCom
            {
                Aprovado = true,
                XmlAssinado = xmlAssinado,
                XmlProcessado = xmlProcessado,
                CaminhoXmlAssinado = caminhoXmlAssinado ?? string.Empty
            };
        }

        private static ResultadoRecuperacaoDuplicidadeNFCom Falha(string motivo)
        {
            return new ResultadoRecuperacaoDuplicidadeNFCom { Aprovado = false, Motivo = motivo };
        }

        /// <summary>The first NFcom_/NFCom_{chave}.xml found directly in, or below, one of the folders; "" when none.</summary>
        private static string EncontrarXmlLocal(string chave, IEnumerable<string> diretorios)
        {
            var nomes = new[] { "NFcom_" + chave + ".xml", "NFCom_" + chave + ".xml" };
            // A null list means no folders; blank entries are skipped, and duplicates differing
            // only in case are searched once.
            foreach (string raiz in (diretorios ?? Array.Empty<string>()).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                foreach (string nome in nomes)
                {
                    // For each name, the folder itself is checked before its whole tree; both
                    // names are tried in one folder before moving to the next.
                    if (File.Exists(Path.Combine(raiz, nome)))
                        return Path.Combine(raiz, nome);
                    if (Directory.Exists(raiz))
                    {
                        string achado = Directory.GetFiles(raiz, nome, SearchOption.AllDirectories).FirstOrDefault();
                        if (!string.IsNullOrEmpty(achado))
                            return achado;
                    }
                }
            }

            return string.Empty;
        }

        private static bool InteiroIgual(string texto, int esperado)
        {
            // Text that does not parse as an integer never matches.
            return int.TryParse(texto, out int valor) && valor == esperado;
        }

        private static string TextoFilho(XmlNode node, params string[] caminho)
        {
            XmlNode atual = node;
            foreach (string parte in caminho)
            {
                // At each step only the first child element with that local name is followed; text
                // and comment nodes are ignored.
                atual = atual.ChildNodes.Cast<XmlNode>().FirstOrDefault(x => x.NodeType == XmlNodeType.Element && x.LocalName == parte);
                if (atual == null)
                    return "";
            }

            // InnerText joins the text of all descendants of the last element reached.
            return atual.InnerText;
        }

        private static string SomenteNumeros(string texto)
        {
            // Keeps the digit characters in order, dropping dots, slashes, dashes and letters;
            // null gives "".
            return new string((texto ?? "").Where(char.IsDigit).ToArray());
        }
    }
}
