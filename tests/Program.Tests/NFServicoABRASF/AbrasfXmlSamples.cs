/*
 * Builds ABRASF 2.03 XML text for the NFS-e tests. SentLot gives the lot the emitter sends, and
 * CompNfse gives an issued note as the city returns it. LotAnswer wraps a situation code and a
 * body, such as CompNfse or Messages output, in the SOAP answer to a lot query. Every piece is a
 * plain interpolated string, so tests combine the pieces by concatenation, and any values they
 * pass go into the XML unescaped.
 */
namespace Program.Tests.NFServicoABRASF;

/// <summary>ABRASF 2.03 documents shaped as LoteRPS_Abrasf.getDocXML writes them and as the city answers.</summary>
internal static class AbrasfXmlSamples
{
    /// <summary>
    /// SentLot and CompNfse both use these CNPJs, so a lot and a note built from their defaults
    /// name the same provider and taker.
    /// </summary>
    internal const string Prestador = "12345678000195";
    internal const string Tomador = "98765432000110";

    /// <summary>
    /// Lot 42 holds a single RPS, also numbered 42. Only valor and discriminacao can be varied by a
    /// test, and a value containing &lt; or &amp; would make the text invalid XML.
    /// </summary>
    internal static string SentLot(string valor = "150.00", string discriminacao = "REFERENTE A MARCO DE 2025") => $@"<EnviarLoteRpsEnvio><LoteRps Id=""_RPS42"" versao=""2.03""><NumeroLote>42</NumeroLote>
<CpfCnpj><Cnpj>{Prestador}</Cnpj></CpfCnpj><InscricaoMunicipal>0012345</InscricaoMunicipal><QuantidadeRps>1</QuantidadeRps><ListaRps><Rps>
<InfDeclaracaoPrestacaoServico Id=""_InfDec42""><Rps><IdentificacaoRps><Numero>42</Numero><Serie>NF</Serie><Tipo>1</Tipo></IdentificacaoRps>
<DataEmissao>2025-03-01T10:00:00</DataEmissao><Status>1</Status></Rps><Competencia>2025-03-01</Competencia>
<Servico><Valores><ValorServicos>{valor}</ValorServicos></Valores><IssRetido>1</IssRetido><ItemListaServico>01.03</ItemListaServico>
<CodigoCnae>631190001</CodigoCnae><Discriminacao>{discriminacao}</Discriminacao><CodigoMunicipio>3509502</CodigoMunicipio></Servico>
<Prestador><CpfCnpj><Cnpj>{Prestador}</Cnpj></CpfCnpj><InscricaoMunicipal>0012345</InscricaoMunicipal></Prestador>
<Tomador><IdentificacaoTomador><CpfCnpj><Cnpj>{Tomador}</Cnpj></CpfCnpj></IdentificacaoTomador><RazaoSocial>CLIENTE</RazaoSocial></Tomador>
</InfDeclaracaoPrestacaoServico></Rps></ListaRps></LoteRps></EnviarLoteRpsEnvio>";

    /// <summary>
    /// These defaults are not text-equal to SentLot's. The description has two spaces after A, and
    /// the provider's municipal registration is 12345 rather than 0012345. The rps parameter
    /// defaults to 42, the sent RPS number.
    /// </summary>
    internal static string CompNfse(string valor = "150.00", string discriminacao = "REFERENTE A  MARCO DE 2025", string rps = "42") => $@"<CompNfse><Nfse><InfNfse>
<Numero>9001</Numero><CodigoVerificacao>ABC123</CodigoVerificacao><DataEmissao>2025-03-01T10:05:00</DataEmissao>
<PrestadorServico><IdentificacaoPrestador><CpfCnpj><Cnpj>{Prestador}</Cnpj></CpfCnpj><InscricaoMunicipal>12345</InscricaoMunicipal></IdentificacaoPrestador>
<RazaoSocial>PRESTADOR</RazaoSocial></PrestadorServico>
<DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico><Rps><IdentificacaoRps><Numero>{rps}</Numero><Serie>NF</Serie><Tipo>1</Tipo></IdentificacaoRps></Rps>
<Servico><Valores><ValorServicos>{valor}</ValorServicos></Valores><Discriminacao>{discriminacao}</Discriminacao></Servico>
<Tomador><IdentificacaoTomador><CpfCnpj><Cnpj>{Tomador}</Cnpj></CpfCnpj></IdentificacaoTomador></Tomador>
</InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse>";

    /// <summary>
    /// The default namespace on ConsultarLoteRpsResposta also applies to any body inserted after
    /// Situacao, including a CompNfse, which has no namespace of its own.
    /// </summary>
    internal static string LotAnswer(int situacao, string body) =>
        $@"<s:Envelope xmlns:s=""http://schemas.xmlsoap.org/soap/envelope/""><s:Body><ConsultarLoteRpsResposta xmlns=""http://www.abrasf.org.br/nfse.xsd"">
<Situacao>{situacao}</Situacao>{body}</ConsultarLoteRpsResposta></s:Body></s:Envelope>";

    internal static string Messages(string codigo, string mensagem) =>
        $"<ListaMensagemRetorno><MensagemRetorno><Codigo>{codigo}</Codigo><Mensagem>{mensagem}</Mensagem><Correcao>Verifique.</Correcao></MensagemRetorno></ListaMensagemRetorno>";
}
