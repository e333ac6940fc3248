/*
 * Pulls the number, series and model of a fiscal document out of a finalize-authorization request,
 * and builds the Portuguese status messages shown while pending authorizations are replayed.
 * TryObterIdentificacao reads the 44-digit access key first. If the key fails, it parses the
 * processed XML instead. The resulting IdentificacaoFiscalReplay is passed to the message
 * builders, which name the document through DocumentoFiscalMensagem.ObterNome. All members are
 * static and keep no state between calls.
 */
namespace SyncNFe;

internal static class AutorizacaoReplayMensagem
{
    /// <summary>
    /// Returns false, with the default identification, when the request is null or when neither
    /// source gives a positive number and a non-negative series. When both sources are valid, the
    /// key wins.
    /// </summary>
    internal static bool TryObterIdentificacao(
        Emissor.Core.Models.AutorizacaoFinalizarRequest? request,
        out IdentificacaoFiscalReplay identificacao)
    {
        identificacao = default;
        if (request is null)
        {
            return false;
        }

        if (TryObterDaChave(request.Chave, out identificacao))
        {
            return true;
        }

        return TryObterDoXml(request.XmlProcessado, out identificacao);
    }

    /// <summary>
    /// Used when no number or series could be obtained, so only the type is known. With model 0,
    /// "NFCom" in any case maps to "NFCom" and anything else to "NF-e".
    /// </summary>
    internal static string CriarIdentificacaoInvalida(string tipo)
    {
        return NormalizarTipo(tipo) +
            " pendente com identificação fiscal inválida; número e série não puderam ser obtidos. Nenhuma retransmissão será feita.";
    }

    internal static string CriarFalhaPreparacao(
        string tipo,
        IdentificacaoFiscalReplay identificacao,
        Exception? erro)
    {
        return CriarPrefixo(tipo, identificacao) +
            " autorização local ainda não pôde ser reconstruída; nenhuma retransmissão será feita. Erro: " +
            NormalizarDetalhe(erro?.Message, "não informado");
    }

    internal static string CriarFalhaFinalizacao(
        string tipo,
        IdentificacaoFiscalReplay identificacao,
        Exception? erro)
    {
        return CriarPrefixo(tipo, identificacao) +
            " autorização permanece pendente de finalização; nenhuma retransmissão será feita. Erro: " +
            NormalizarDetalhe(erro?.Message, "não informado");
    }

    internal static string CriarPendenciaFinalizacaoNFCom(IdentificacaoFiscalReplay identificacao)
    {
        // Ignores the model and always names the document NFCom.
        return $"NFCom Número: {identificacao.Numero} Série: {identificacao.Serie} autorizada pela SEFAZ. Finalização no WebService pendente; não será retransmitida.";
    }

    internal static string CriarErroFinalizacaoRegistrado(string tipo, IdentificacaoFiscalReplay identificacao)
    {
        return $"{DocumentoFiscalMensagem.ObterNome(identificacao.Modelo, tipo)} Número: {identificacao.Numero} " +
            $"Série: {identificacao.Serie} com erro. Autorizada pela SEFAZ, mas a finalização no WebService " +
            "não foi concluída; verifique a nota.";
    }

    internal static string CriarSucesso(
        string tipo,
        IdentificacaoFiscalReplay identificacao,
        Emissor.Core.Models.AutorizacaoFinalizadaDto resultado)
    {
        var modelo = identificacao.Modelo;
        // Model 0 means the request gave no model, for example a default identification. Then the
        // type decides: "nfcom" gives 62 and any other type gives 55.
        if (modelo == 0)
        {
            modelo = string.Equals(tipo, "NFCom", StringComparison.OrdinalIgnoreCase) ? 62 : 55;
        }

        return MensagemSucessoEnvioFiscal.Criar(
            modelo,
            identificacao.Numero,
            identificacao.Serie,
            string.Empty);
    }

    private static bool TryObterDaChave(string? chave, out IdentificacaoFiscalReplay identificacao)
    {
        identificacao = default;
        // Non-digits are stripped before the length check, so a key written with spaces or
        // separators is still accepted if it has exactly 44 digits.
        var digitos = new string((chave ?? string.Empty).Where(char.IsAsciiDigit).ToArray());
        if (digitos.Length != 44)
        {
            return false;
        }

        // Fixed offsets: model is the 2 digits at index 20, series the 3 at index 22, number the 9
        // at index 25. For example, "55" then "001" then "000001234" gives model 55, series 1,
        // number 1234. A number of zero is rejected.
        if (!int.TryParse(digitos.AsSpan(20, 2), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var modelo) ||
            !int.TryParse(digitos.AsSpan(22, 3), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var serie) ||
            !int.TryParse(digitos.AsSpan(25, 9), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var numero) ||
            serie < 0 ||
            numero <= 0)
        {
            return false;
        }

        identificacao = new IdentificacaoFiscalReplay(numero, serie, modelo);
        return true;
    }

    private static bool TryObterDoXml(string? xml, out IdentificacaoFiscalReplay identificacao)
    {
        identificacao = default;
        if (string.IsNullOrWhiteSpace(xml))
        {
            return false;
        }

        try
        {
            // DTDs are prohibited and no resolver is set, so external entities are never fetched.
            // A document over 20 × 1024 × 1024 = 20,971,520 characters makes loading throw an
            // XmlException, which is caught below.
            var configuracoes = new System.Xml.XmlReaderSettings
            {
                DtdProcessing = System.Xml.DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = 20 * 1024 * 1024
            };

            var documento = new System.Xml.XmlDocument { XmlResolver = null };
            using var leitor = new StringReader(xml);
            using var xmlReader = System.Xml.XmlReader.Create(leitor, configuracoes);
            documento.Load(xmlReader);

            // Matching on local-name() ignores XML namespaces, and SelectSingleNode takes the
            // first ide/serie in document order.
            var serieTexto = documento
                .SelectSingleNode("//*[local-name()='ide']/*[local-name()='serie']")
                ?.InnerText
                ?.Trim() ?? string.Empty;
            var numeroTexto = documento
                .SelectSingleNode("//*[local-name()='ide']/*[local-name()='nNF']")
                ?.InnerText
                ?.Trim() ?? string.Empty;
            if (!int.TryParse(
                    documento
                        .SelectSingleNode("//*[local-name()='ide']/*[local-name()='mod']")
                        ?.InnerText
                        ?.Trim() ?? string.Empty,
                    System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out var modelo))
            {
                // When mod is missing or not a plain unsigned integer, the model is inferred: any
                // NFCom or infNFCom element gives 62, otherwise 55.
                modelo = documento.SelectSingleNode("//*[local-name()='NFCom']") is not null ||
                        documento.SelectSingleNode("//*[local-name()='infNFCom']") is not null
                    ? 62
                    : 55;
            }

            // Both serie and nNF must parse as unsigned integers, and the number must be above
            // zero. Otherwise no identification is returned, even when the model was found.
            if (!int.TryParse(serieTexto, System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out var serie) ||
                !int.TryParse(numeroTexto, System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out var numero) ||
                serie < 0 ||
                numero <= 0)
            {
                return false;
            }

            identificacao = new IdentificacaoFiscalReplay(numero, serie, modelo);
            return true;
        }
        catch (System.Xml.XmlException)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    private static string CriarPrefixo(string tipo, IdentificacaoFiscalReplay identificacao)
    {
        // For model 55, number 10 and series 1, this gives "NF-e nº 10, série 1:".
        return $"{DocumentoFiscalMensagem.ObterNome(identificacao.Modelo, tipo)} nº {identificacao.Numero}, série {identificacao.Serie}:";
    }

    private static string NormalizarTipo(string tipo)
    {
        return DocumentoFiscalMensagem.ObterNome(0, tipo);
    }

    private static string NormalizarDetalhe(string? valor, string fallback)
    {
        // Splits on CR and LF, trims each piece and joins with single spaces. For example,
        // "Falha\r\n  timeout \n" becomes "Falha timeout". Null or whitespace-only input returns
        // the fallback.
        var texto = string.Join(
            " ",
            (valor ?? string.Empty)
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Select(parte => parte.Trim())
            .Where(parte => parte.Length > 0));

        return string.IsNullOrWhiteSpace(texto) ? fallback : texto;
    }
}
