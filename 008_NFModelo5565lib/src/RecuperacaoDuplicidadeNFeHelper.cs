/*
 * Decides whether an authorization protocol recovered after a duplicity reply belongs to the
 * current note, and if so builds the processed XML. Both Validar overloads first check the note
 * and the protocol: status 100 or 150, a plausible authorization time and a 44-digit key. One
 * overload then searches the given folders for NFe_{key}.xml and loads it; the other uses an
 * XmlDocument already in memory. ValidarXmlAssinado compares the key, the XML and the note,
 * collecting every mismatch so that Motivo lists them all joined by "; ". On success the signed
 * XML is combined with the protocol unless it is already an nfeProc.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using NFModelo5565_lib.SEFAZ;

namespace NFModelo5565_lib;

/// <summary>
/// On failure only Aprovado=false and Motivo are set and both XMLs stay null. On success the XMLs
/// and the path are filled and Motivo stays empty.
/// </summary>
public class ResultadoRecuperacaoDuplicidadeNFe
{
    public bool Aprovado { get; set; }
    public string Motivo { get; set; } = string.Empty;
    public XmlDocument? XmlAssinado { get; set; }
    public XmlDocument? XmlProcessado { get; set; }
    public string CaminhoXmlAssinado { get; set; } = string.Empty;
}

public static class RecuperacaoDuplicidadeNFeHelper
{
    public const int MinutosMaximosRecuperacaoDuplicidadePadrao = 15;
    public const int MinutosMaximosRecuperacaoTentativaAtivaPadrao = 1440;
    /// <summary>
    /// Default clock slack of 2 minutes. It allows an authorization time up to 2 minutes ahead of
    /// local time, and is reused as the slack when comparing against dhEmi.
    /// </summary>
    public const int MinutosToleranciaDataAutorizacaoFuturaPadrao = 2;

    /// <summary>
    /// Search-based overload. The file name comes from the protocol's key, not from the note, so
    /// the note is only tied to that file by the checks in ValidarXmlAssinado.
    /// </summary>
    public static ResultadoRecuperacaoDuplicidadeNFe Validar(
        NFe? nota,
        Protocolo? protocolo,
        IEnumerable<string> diretoriosBuscaXml,
        int? minutosMaximosRecuperacao = null,
        int minutosToleranciaDataAutorizacaoFutura = MinutosToleranciaDataAutorizacaoFuturaPadrao)
    {
        if (nota?.InfoNfe == null)
        {
            return Falha("nota atual não informada");
        }

        if (protocolo?.InfProt == null)
        {
            return Falha("protocolo de autorização não localizado");
        }

        ResultadoRecuperacaoDuplicidadeNFe protocoloValido = ValidarProtocolo(
            protocolo,
            minutosMaximosRecuperacao,
            minutosToleranciaDataAutorizacaoFutura);
        if (!protocoloValido.Aprovado)
        {
            return protocoloValido;
        }

        // Keeps digits only, so non-digit characters in Chave do not reach the file name.
        // ValidarProtocolo has already required exactly 44 digits.
        string chave = SomenteNumeros(protocolo.Chave);
        if (!TryEncontrarXmlLocal(chave, diretoriosBuscaXml, out string caminhoXmlLocal))
        {
            return Falha("XML assinado local não encontrado para a chave recuperada");
        }

        var xmlLocal = new XmlDocument();
        // Load throws on a malformed or unreadable file. That exception reaches the caller instead
        // of becoming a Falha result.
        xmlLocal.Load(caminhoXmlLocal);
        return ValidarXmlAssinado(nota, protocolo, xmlLocal, caminhoXmlLocal, minutosToleranciaDataAutorizacaoFutura);
    }

    /// <summary>
    /// In-memory overload for when the signed XML of the current attempt is already at hand. A null
    /// path is stored as an empty string in the result.
    /// </summary>
    public static ResultadoRecuperacaoDuplicidadeNFe Validar(
        NFe? nota,
        Protocolo? protocolo,
        XmlDocument? xmlAssinadoAtual,
        string? caminhoXmlAssinado,
        int? minutosMaximosRecuperacao = null,
        int minutosToleranciaDataAutorizacaoFutura = MinutosToleranciaDataAutorizacaoFuturaPadrao)
    {
        if (nota?.InfoNfe == null)
        {
            return Falha("nota atual não informada");
        }

        if (protocolo?.InfProt == null)
        {
            return Falha("protocolo de autorização não localizado");
        }

        if (xmlAssinadoAtual?.DocumentElement == null)
        {
            return Falha("XML assinado da tentativa atual não informado");
        }

        ResultadoRecuperacaoDuplicidadeNFe protocoloValido = ValidarProtocolo(
            protocolo,
            minutosMaximosRecuperacao,
            minutosToleranciaDataAutorizacaoFutura);
        if (!protocoloValido.Aprovado)
        {
            return protocoloValido;
        }

        return ValidarXmlAssinado(
            nota,
            protocolo,
            xmlAssinadoAtual,
            caminhoXmlAssinado ?? string.Empty,
            minutosToleranciaDataAutorizacaoFutura);
    }

    private static ResultadoRecuperacaoDuplicidadeNFe ValidarProtocolo(
        Protocolo protocolo,
        int? minutosMaximosRecuperacao,
        int minutosToleranciaDataAutorizacaoFutura)
    {
        // Statuses 100 and 150 are the only ones accepted. Any other value fails before the dates
        // and the key are looked at.
        if (protocolo.Status_Protocolo != 100 && protocolo.Status_Protocolo != 150)
        {
            return Falha("status do protocolo não autorizado: " + protocolo.Status_Protocolo);
        }

        // Local time is read once, so the future and age checks use the same instant.
        // Data_Autorizada is compared as-is, with no time-zone conversion.
        DateTime agora = DateTime.Now;
        if (protocolo.Data_Autorizada == DateTime.MinValue)
        {
            return Falha("data de autorização do protocolo inválida");
        }

        // Example: at 10:00 with a tolerance of 2 the limit is 10:02. An authorization at 10:03
        // fails and one at 10:01 passes.
        if (protocolo.Data_Autorizada > agora.AddMinutes(minutosToleranciaDataAutorizacaoFutura))
        {
            return Falha("data de autorização futura acima da tolerância");
        }

        // The age limit applies only when a value is passed. With 15, checking at 10:00 fails an
        // authorization at 09:44 (16 minutes old) and passes one at 09:46.
        if (minutosMaximosRecuperacao.HasValue &&
            (agora - protocolo.Data_Autorizada).TotalMinutes > minutosMaximosRecuperacao.Value)
        {
            return Falha($"protocolo autorizado há mais de {minutosMaximosRecuperacao.Value} minutos");
        }

        // The later Substring slices of the key depend on exactly 44 digits being present, which
        // this check guarantees.
        if (SomenteNumeros(protocolo.Chave).Length != 44)
        {
            return Falha("chave retornada inválida");
        }

        return new ResultadoRecuperacaoDuplicidadeNFe { Aprovado = true };
    }

    private static ResultadoRecuperacaoDuplicidadeNFe ValidarXmlAssinado(
        NFe nota,
        Protocolo protocolo,
        XmlDocument xmlAssinado,
        string caminhoXmlAssinado,
        int minutosToleranciaDataAutorizacaoFutura)
    {
        // Mismatches are accumulated rather than returned at the first one, and both checkers
        // always run, so one Falha can report key and XML problems together.
        string chave = SomenteNumeros(protocolo.Chave);
        var motivos = new List<string>();

        ValidarChave(nota, chave, motivos);
        ValidarXml(nota, xmlAssinado, chave, protocolo, minutosToleranciaDataAutorizacaoFutura, motivos);
        if (motivos.Count > 0)
        {
            return Falha(string.Join("; ", motivos));
        }

        XmlDocument? xmlProcessado = MontarNFeProcessada(xmlAssinado, protocolo);
        if (xmlProcessado == null)
        {
            return Falha("não foi possível montar o XML processado");
        }

        return new ResultadoRecuperacaoDuplicidadeNFe
        {
            Aprovado = true,
            XmlAssinado = xmlAssinado,
            XmlProcessado = xmlProcessado,
            CaminhoXmlAssinado = caminhoXmlAssinado ?? string.Empty
        };
    }

    private static ResultadoRecuperacaoDuplicidadeNFe Falha(string motivo)
    {
        return new ResultadoRecuperacaoDuplicidadeNFe { Aprovado = false, Motivo = motivo };
    }

    private static void ValidarChave(NFe nota, string chave, List<string> motivos)
    {
        // Key slices used: 0-1 is the state code, compared with what uf2codIBGE gives for the
        // note's Uf; 2-5 is yyMM; 6-19 is the CNPJ; 20-21 is the model; 22-24 is the series; 25-33
        // is the number. The remaining digits are not checked.
        if (chave.Substring(0, 2) != Extensions.uf2codIBGE(nota.InfoNfe.Identificacao.Uf ?? ""))
        {
            motivos.Add("UF da chave diferente da UF da nota");
        }

        // yyMM comes from the note's issue date. For example, month 3 of a year ending in 24 must
        // read "2403".
        if (chave.Substring(2, 4) != nota.InfoNfe.Identificacao.Emissao.ToString("yyMM"))
        {
            motivos.Add("AAMM da chave diferente da data de emissão da nota");
        }

        // Only digits of the note's Cnpj are compared, so formatting characters in it do not
        // matter.
        if (chave.Substring(6, 14) != SomenteNumeros(nota.InfoNfe.Emitente.Cnpj))
        {
            motivos.Add("CNPJ emitente da chave diferente do emitente da nota");
        }

        // Integer comparison ignores leading zeros. For example, "001" in the key equals a Serie
        // of 1, while a non-numeric slice always fails.
        if (!InteiroChaveIgual(chave, 20, 2, nota.InfoNfe.Identificacao.Modelo))
        {
            motivos.Add("modelo da chave diferente do modelo da nota");
        }

        if (!InteiroChaveIgual(chave, 22, 3, nota.InfoNfe.Identificacao.Serie))
        {
            motivos.Add("série da chave diferente da série da nota");
        }

        if (!InteiroChaveIgual(chave, 25, 9, nota.InfoNfe.Identificacao.Numero))
        {
            motivos.Add("número da chave diferente do número da nota");
        }
    }

    private static void ValidarXml(
        NFe nota,
        XmlDocument xml,
        string chave,
        Protocolo protocolo,
        int minutosToleranciaDataAutorizacaoFutura,
        List<string> motivos)
    {
        // Binds the NF-e namespace, so infNFe is found only in that namespace. An infNFe without
        // the namespace is reported as missing.
        var namespaces = new XmlNamespaceManager(xml.NameTable);
        namespaces.AddNamespace("nfe", "http://www.portalfiscal.inf.br/nfe");

        // The // axis searches at any depth, so both a bare NFe root and an nfeProc wrapper are
        // handled.
        XmlNode? infNFe = xml.SelectSingleNode("//nfe:infNFe", namespaces);
        if (infNFe == null)
        {
            motivos.Add("XML local não contém infNFe");
            // Without infNFe none of the other fields can be read, so the remaining XML checks are
            // skipped.
            return;
        }

        // Letters in the Id attribute are dropped, so only its digits are compared with the bare
        // key.
        string idXml = SomenteNumeros(((XmlElement)infNFe).GetAttribute("Id"));
        if (idXml != chave)
        {
            motivos.Add("Id do XML local diferente da chave recuperada");
        }

        // Takes the first DigestValue anywhere in the document, matched by local name regardless
        // of namespace. It must be non-blank and equal to the protocol's DigValue once outer
        // spaces are trimmed.
        string digVal = ObterPrimeiroTexto(xml, "DigestValue");
        if (string.IsNullOrWhiteSpace(digVal) ||
            string.IsNullOrWhiteSpace(protocolo.DigValue) ||
            digVal.Trim() != protocolo.DigValue.Trim())
        {
            motivos.Add("DigestValue do XML local diferente do digVal do protocolo");
        }

        // cUF is compared as text, so it must match the two key digits character for character.
        if (ObterTextoFilho(infNFe, "ide", "cUF") != chave.Substring(0, 2))
        {
            motivos.Add("cUF do XML local diferente da chave recuperada");
        }

        // When dhEmi is missing or empty, dEmi is used instead.
        string dataEmissaoXml = ObterTextoFilho(infNFe, "ide", "dhEmi");
        if (string.IsNullOrEmpty(dataEmissaoXml))
        {
            dataEmissaoXml = ObterTextoFilho(infNFe, "ide", "dEmi");
        }

        if (!TryParseDataFiscal(dataEmissaoXml, out DateTime dataEmissaoXmlLocal))
        {
            motivos.Add("dhEmi do XML local inválido");
        }
        else
        {
            // One second of slack: 10:00:00.8 against 10:00:01 passes, while 10:00:02 fails.
            if (Math.Abs((dataEmissaoXmlLocal - nota.InfoNfe.Identificacao.Emissao).TotalSeconds) > 1)
            {
                motivos.Add("dhEmi do XML local diferente da DataEmissao da nota");
            }

            if (chave.Substring(2, 4) != dataEmissaoXmlLocal.ToString("yyMM"))
            {
                motivos.Add("AAMM da chave diferente do dhEmi do XML local");
            }

            // The future-date tolerance is reused here. An authorization up to 2 minutes before
            // the XML issue time is still accepted.
            if (protocolo.Data_Autorizada < dataEmissaoXmlLocal.AddMinutes(-minutosToleranciaDataAutorizacaoFutura))
            {
                motivos.Add("protocolo autorizado antes do dhEmi da nota");
            }
        }

        // mod, serie and nNF are compared as integers. A missing or non-numeric element always
        // adds its reason.
        ValidarTextoInteiro(ObterTextoFilho(infNFe, "ide", "mod"), nota.InfoNfe.Identificacao.Modelo, "modelo do XML local diferente da nota", motivos);
        ValidarTextoInteiro(ObterTextoFilho(infNFe, "ide", "serie"), nota.InfoNfe.Identificacao.Serie, "série do XML local diferente da nota", motivos);
        ValidarTextoInteiro(ObterTextoFilho(infNFe, "ide", "nNF"), nota.InfoNfe.Identificacao.Numero, "número do XML local diferente da nota", motivos);

        if (SomenteNumeros(ObterTextoFilho(infNFe, "emit", "CNPJ")) != SomenteNumeros(nota.InfoNfe.Emitente.Cnpj))
        {
            motivos.Add("emitente do XML local diferente da nota");
        }

        // The destination document is the CNPJ when one exists and the CPF otherwise, on both the
        // XML side and the note side.
        string docDest = SomenteNumeros(ObterTextoFilho(infNFe, "dest", "CNPJ"));
        if (string.IsNullOrEmpty(docDest))
        {
            docDest = SomenteNumeros(ObterTextoFilho(infNFe, "dest", "CPF"));
        }

        string docDestNota = SomenteNumeros(!string.IsNullOrEmpty(nota.InfoNfe.Destinatario.Cnpj)
            ? nota.InfoNfe.Destinatario.Cnpj
            : nota.InfoNfe.Destinatario.Cpf);
        // When the note has neither document the check is skipped, and any destination in the XML
        // is accepted.
        if (!string.IsNullOrEmpty(docDestNota) && docDest != docDestNota)
        {
            motivos.Add("destinatário do XML local diferente da nota");
        }

        // Parsed with the invariant culture, so a dot is the decimal separator. The total must be
        // within one cent: 100.00 against 100.01 passes, 100.02 fails.
        if (!TryParseDecimalFiscal(ObterTextoFilho(infNFe, "total", "ICMSTot", "vNF"), out decimal vNF))
        {
            motivos.Add("vNF do XML local inválido");
        }
        else if (Math.Abs(vNF - ObterTotalNFNota(nota)) > 0.01m)
        {
            motivos.Add("valor total do XML local diferente da nota");
        }
    }

    private static XmlDocument? MontarNFeProcessada(XmlDocument xmlAssinado, Protocolo protocolo)
    {
        // An nfeProc root is returned unchanged. Any other root is combined with InfProt by
        // GetNFeDistribuicao, and a null from that call becomes a Falha in the caller.
        if (xmlAssinado.DocumentElement != null && xmlAssinado.DocumentElement.LocalName == "nfeProc")
        {
            return xmlAssinado;
        }

        return NFeSerializer.GetNFeDistribuicao(xmlAssinado, protocolo.InfProt)!;
    }

    private static bool TryEncontrarXmlLocal(string chave, IEnumerable<string> diretoriosBuscaXml, out string caminhoXml)
    {
        // Set to an empty string up front, so the out value is defined when nothing is found.
        caminhoXml = "";
        string nomeArquivo = string.Format("NFe_{0}.xml", chave);

        IEnumerable<string> raizes = NormalizarDiretorios(diretoriosBuscaXml);
        // For each root the direct file is tried first, then a recursive search. The first root
        // with a hit wins, so the order of the roots sets the priority.
        foreach (string raiz in raizes)
        {
            string caminhoRaiz = Path.Combine(raiz, nomeArquivo);
            if (File.Exists(caminhoRaiz))
            {
                caminhoXml = caminhoRaiz;
                return true;
            }

            if (!Directory.Exists(raiz))
            {
                continue;
            }

            // GetFiles with AllDirectories throws when a subfolder cannot be read, and that
            // exception is not caught here.
            caminhoXml = Directory.GetFiles(raiz, nomeArquivo, SearchOption.AllDirectories).FirstOrDefault() ?? "";
            if (!string.IsNullOrEmpty(caminhoXml))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A null list yields no roots. Blank entries are dropped and duplicates are removed ignoring
    /// case, so the same folder written with different casing is searched once.
    /// </summary>
    private static IEnumerable<string> NormalizarDiretorios(IEnumerable<string>? diretorios)
    {
        if (diretorios == null)
        {
            return Array.Empty<string>();
        }

        return diretorios
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase);
    }

    private static bool InteiroChaveIgual(string chave, int inicio, int tamanho, int esperado)
    {
        // False when the slice is not a number. Leading zeros do not matter.
        return int.TryParse(chave.Substring(inicio, tamanho), out int valor) && valor == esperado;
    }

    private static void ValidarTextoInteiro(string texto, int esperado, string motivoErro, List<string> motivos)
    {
        if (!int.TryParse(texto, out int valor) || valor != esperado)
        {
            motivos.Add(motivoErro);
        }
    }

    private static decimal ObterTotalNFNota(NFe nota)
    {
        // Prefers the ICMS Total_NF. Otherwise vNFTot is used, or 0 when Totais is null.
        if (nota.InfoNfe.Totais is { ICMS: not null })
        {
            return nota.InfoNfe.Totais.ICMS.Total_NF;
        }

        return nota.InfoNfe.Totais?.vNFTot ?? 0;
    }

    private static string ObterPrimeiroTexto(XmlDocument xml, string localName)
    {
        // local-name() ignores namespaces. The name is inserted into the XPath text, so it must
        // not contain a single quote.
        XmlNode? no = xml.SelectSingleNode($"//*[local-name()='{localName}']");
        return no?.InnerText ?? "";
    }

    /// <summary>
    /// Descends element children by local name, taking the first match at each level. A missing
    /// step returns an empty string.
    /// </summary>
    private static string ObterTextoFilho(XmlNode node, params string[] caminho)
    {
        XmlNode? atual = node;
        foreach (string parte in caminho)
        {
            atual = atual.ChildNodes.Cast<XmlNode>().FirstOrDefault(x =>
                x.NodeType == XmlNodeType.Element && x.LocalName == parte);
            if (atual == null)
            {
                return "";
            }
        }

        return atual.InnerText;
    }

    private static string SomenteNumeros(string? texto)
    {
        // A null input gives an empty string. char.IsDigit also accepts Unicode decimal digits
        // from other scripts.
        return new string((texto ?? "").Where(char.IsDigit).ToArray());
    }

    private static bool TryParseDataFiscal(string? texto, out DateTime data)
    {
        // Uses the current culture. The DateTimeOffset parse runs first so that a value carrying
        // an offset such as -03:00 keeps its written clock time through .DateTime instead of being
        // converted to local time.
        if (DateTimeOffset.TryParse(texto, out DateTimeOffset dataOffset))
        {
            data = dataOffset.DateTime;
            return true;
        }

        return DateTime.TryParse(texto, out data);
    }

    private static bool TryParseDecimalFiscal(string? texto, out decimal valor)
    {
        // NumberStyles.Any also accepts signs, currency symbols and surrounding spaces.
        return decimal.TryParse(texto, NumberStyles.Any, CultureInfo.InvariantCulture, out valor);
    }
}
