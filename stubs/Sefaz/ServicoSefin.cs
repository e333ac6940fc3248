// Stand-in for the tax authorities' web services: the SEFIN Nacional (NFS-e) REST routes 005's
// SefinNacionalClient calls, under .../SefinNacional/ (production, tpAmb 1) or .../API/SefinNacional/
// (restricted production, tpAmb 2):
//   POST nfse {dpsXmlGZipB64}                 -> 201 {chaveAcesso, idDps, nfseXmlGZipB64} or 400 {erros}
//   GET  dps/{IdDPS}                          -> 200 {chaveAcesso, idDps} or 404
//   GET  nfse/{chave}                         -> 200 {chaveAcesso, nfseXmlGZipB64} or 404
//   POST nfse/{chave}/eventos {pedRegEventoXmlGZipB64} -> 201 {eventoXmlGZipB64} or 400 {erros}
//   GET  nfse/{chave}/eventos/101101/1        -> 200 {eventoXmlGZipB64} or 404
// A DPS is issued only when its signature holds for the certificate it carries and its Id is what its
// fields compose; the NFS-e gets the next number of its issuer and a 50-position access key built from
// the DPS (cLocEmi, issuer, number, year/month, a random code and the check digit). A DPS already used
// is refused with E0014, the code 005's workflow reconciles on. The other error codes (E90xx) are this
// stand-in's own.
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;

namespace Sefaz
{
    /// <summary>
    /// Atender splits the route after the SefinNacional segment, unescapes each part and picks a
    /// handler by method and number of parts. Issuance and cancellation take the gzip/base64 XML
    /// out of the named JSON field through Ler, check its signature and tpAmb, and refuse with an
    /// erros list before any state changes. Issued notes live in the shared Registro state, keyed
    /// by Registro.Id(ambiente, chave); a lookup by DPS Id scans them all. Registro.Salvar is
    /// called after each issuance or cancellation. Every answer carries tipoAmbiente,
    /// versaoAplicativo and dataHoraProcessamento, plus the fields of the handler's object.
    /// </summary>
    internal sealed class ServicoSefin
    {
        public static readonly XNamespace Nfse = "http://www.sped.fazenda.gov.br/nfse";

        private static readonly JsonSerializerOptions Saida = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        private readonly Registro _registro;

        public ServicoSefin(Registro registro) => _registro = registro;

        private Estado Estado => _registro.Estado;

        public (int Status, string Json) Atender(string metodo, string rota, int ambiente, string corpo)
        {
            string[] partes = rota.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
            if (metodo == "POST" && partes is ["nfse"])
                return Emitir(ambiente, corpo);
            if (metodo == "GET" && partes is ["dps", var idDps])
                return Estado.Nfse.Values.FirstOrDefault(n => n.Ambiente == ambiente && n.IdDps == idDps) is { } porDps
                    ? Responder(200, ambiente, new { idDps = porDps.IdDps, chaveAcesso = porDps.Chave })
                    : Erro(404, ambiente, "E9404", "DPS não localizada: " + idDps);
            if (metodo == "GET" && partes is ["nfse", var chave])
                return Estado.Nfse.TryGetValue(Registro.Id(ambiente, chave), out var nfse)
                    ? Responder(200, ambiente, new { chaveAcesso = nfse.Chave, nfseXmlGZipB64 = ServidorSefaz.Compactar(nfse.NfseXml) })
                    : Erro(404, ambiente, "E9404", "NFS-e não localizada: " + chave);
            if (metodo == "POST" && partes is ["nfse", var chaveEvento, "eventos"])
                return Cancelar(ambiente, chaveEvento, corpo);
            if (metodo == "GET" && partes is ["nfse", var chaveConsulta, "eventos", var tipo, var sequencia])
                return Estado.Nfse.TryGetValue(Registro.Id(ambiente, chaveConsulta), out var cancelada) && tipo == "101101" && sequencia == "1"
                       && cancelada.EventoCancelamentoXml != null
                    ? Responder(200, ambiente, new { eventoXmlGZipB64 = ServidorSefaz.Compactar(cancelada.EventoCancelamentoXml) })
                    : Erro(404, ambiente, "E9404", "Evento não localizado.");
            return Erro(404, ambiente, "E9404", "Rota não encontrada: " + metodo + " " + rota);
        }

        private (int, string) Emitir(int ambiente, string corpo)
        {
            if (!Ler(corpo, "dpsXmlGZipB64", "DPS", "infDPS", out var documento, out var inf, out string falha))
                return Erro(400, ambiente, "E9001", falha);
            string erro = AssinaturaXml.Verificar(inf, out _, out _);
            if (erro != null)
                return Erro(400, ambiente, "E9002", "Assinatura da DPS inválida: " + erro);
            string Campo(string nome) => inf.SelectSingleNode("*[local-name()='" + nome + "']")?.InnerText?.Trim() ?? string.Empty;
            if (Campo("tpAmb") != ambiente.ToString(CultureInfo.InvariantCulture))
                return Erro(400, ambiente, "E9003", "Ambiente da DPS difere do ambiente do serviço.");

            var prestador = inf.SelectSingleNode("*[local-name()='prest']");
            string cnpj = prestador?.SelectSingleNode("*[local-name()='CNPJ']")?.InnerText?.Trim();
            string inscricao = cnpj ?? prestador?.SelectSingleNode("*[local-name()='CPF']")?.InnerText?.Trim() ?? string.Empty;
            string tipoInscricao = cnpj != null ? "2" : "1";
            string cLocEmi = Campo("cLocEmi");
            string idDps = inf.GetAttribute("Id");
            if (idDps != "DPS" + cLocEmi + tipoInscricao + inscricao.PadLeft(14, '0') + Campo("serie").PadLeft(5, '0') + Campo("nDPS").PadLeft(15, '0')
                || idDps.Length != 45)
                return Erro(400, ambiente, "E9004", "Id da DPS não corresponde a cLocEmi, inscrição do prestador, série e número.");
            if (Estado.Nfse.Values.FirstOrDefault(n => n.Ambiente == ambiente && n.IdDps == idDps) is { } emitida)
                return Erro(400, ambiente, "E0014", $"DPS já utilizada na emissão da NFS-e {emitida.Chave}.");

            long numero = _registro.Proximo($"nfse:{ambiente}:{cLocEmi}:{inscricao}");
            string agora = Registro.Agora();
            string chave = cLocEmi.PadLeft(7, '0') + "2" + tipoInscricao + inscricao.PadLeft(14, '0') + numero.ToString("D13", CultureInfo.InvariantCulture)
                           + DateTime.Now.ToString("yyMM", CultureInfo.InvariantCulture) + Random.Shared.Next(0, 1000000000).ToString("D9", CultureInfo.InvariantCulture);
            chave += ChaveAcesso.Digito(chave).ToString(CultureInfo.InvariantCulture);

            var nfse = new XElement(Nfse + "NFSe", new XAttribute("versao", documento.DocumentElement.GetAttribute("versao")),
                new XElement(Nfse + "infNFSe", new XAttribute("Id", "NFS" + chave),
                    new XElement(Nfse + "nNFSe", numero),
                    new XElement(Nfse + "verAplic", ServicoSefaz.VersaoAplicativo),
                    new XElement(Nfse + "ambGer", 2),
                    new XElement(Nfse + "tpEmis", 1),
                    new XElement(Nfse + "cStat", 100),
                    new XElement(Nfse + "dhProc", agora),
                    new XElement(Nfse + "nDFSe", _registro.Proximo("dfse:" + ambiente)),
                    new XElement(Nfse + "emit", new XElement(Nfse + (cnpj != null ? "CNPJ" : "CPF"), inscricao),
                        prestador?.SelectSingleNode("*[local-name()='xNome']") is { } nome ? new XElement(Nfse + "xNome", nome.InnerText) : null),
                    new XElement(Nfse + "valores", new XElement(Nfse + "vLiq", ValorLiquido(inf).ToString("0.00", CultureInfo.InvariantCulture))),
                    XElement.Parse(documento.DocumentElement.OuterXml, LoadOptions.PreserveWhitespace)));
            string xml = nfse.ToString(SaveOptions.DisableFormatting);
            Estado.Nfse[Registro.Id(ambiente, chave)] = new NfseEmitida { Chave = chave, Ambiente = ambiente, IdDps = idDps, Numero = numero, Emitente = inscricao, NfseXml = xml };
            _registro.Salvar();
            return Responder(201, ambiente, new { idDps, chaveAcesso = chave, nfseXmlGZipB64 = ServidorSefaz.Compactar(xml) });
        }

        /// <summary>The cancellation (e101101) of an issued NFS-e, asked by its issuer; kept as the event holding the request.</summary>
        private (int, string) Cancelar(int ambiente, string chave, string corpo)
        {
            if (!Ler(corpo, "pedRegEventoXmlGZipB64", "pedRegEvento", "infPedReg", out var documento, out var inf, out string falha))
                return Erro(400, ambiente, "E9001", falha);
            string erro = AssinaturaXml.Verificar(inf, out _, out _);
            if (erro != null)
                return Erro(400, ambiente, "E9002", "Assinatura do pedido de evento inválida: " + erro);
            string Campo(string nome) => inf.SelectSingleNode("*[local-name()='" + nome + "']")?.InnerText?.Trim() ?? string.Empty;
            if (Campo("tpAmb") != ambiente.ToString(CultureInfo.InvariantCulture))
                return Erro(400, ambiente, "E9003", "Ambiente do pedido difere do ambiente do serviço.");
            if (Campo("chNFSe") != chave || inf.SelectSingleNode("*[local-name()='e101101']") == null || inf.GetAttribute("Id") != "PRE" + chave + "101101")
                return Erro(400, ambiente, "E9005", "Pedido de cancelamento (e101101) com Id PRE+chave+101101 da NFS-e da rota esperado.");
            if (!Estado.Nfse.TryGetValue(Registro.Id(ambiente, chave), out var nfse))
                return Erro(400, ambiente, "E9006", "NFS-e não emitida: " + chave);
            string autor = Campo("CNPJAutor");
            if (autor.Length == 0) autor = Campo("CPFAutor");
            if (autor != nfse.Emitente)
                return Erro(400, ambiente, "E9007", "O autor do evento não é o emitente da NFS-e.");
            if (nfse.EventoCancelamentoXml != null)
                return Erro(400, ambiente, "E9008", "Evento de cancelamento já registrado para a NFS-e.");

            var evento = new XElement(Nfse + "evento", new XAttribute("versao", documento.DocumentElement.GetAttribute("versao")),
                new XElement(Nfse + "infEvento", new XAttribute("Id", "EVT" + chave + "101101001"),
                    new XElement(Nfse + "verAplic", ServicoSefaz.VersaoAplicativo),
                    new XElement(Nfse + "ambGer", 2),
                    new XElement(Nfse + "nSeqEvento", 1),
                    new XElement(Nfse + "dhProc", Registro.Agora()),
                    new XElement(Nfse + "nDFe", _registro.Proximo("dfse:" + ambiente)),
                    XElement.Parse(documento.DocumentElement.OuterXml, LoadOptions.PreserveWhitespace)));
            nfse.EventoCancelamentoXml = evento.ToString(SaveOptions.DisableFormatting);
            _registro.Salvar();
            return Responder(201, ambiente, new { eventoXmlGZipB64 = ServidorSefaz.Compactar(nfse.EventoCancelamentoXml) });
        }

        /// <summary>vServ less the discounts and withholdings of the DPS, and the ISSQN when it is withheld (tpRetISSQN 2 or 3).</summary>
        private static decimal ValorLiquido(XmlElement inf)
        {
            decimal Valor(string nome) => decimal.TryParse(inf.SelectSingleNode(".//*[local-name()='" + nome + "']")?.InnerText, NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : 0m;
            string retencao = inf.SelectSingleNode(".//*[local-name()='tpRetISSQN']")?.InnerText;
            return Valor("vServ") - Valor("vDescIncond") - Valor("vDescCond") - Valor("vRetCP") - Valor("vRetIRRF") - Valor("vRetCSLL")
                   - (retencao == "2" || retencao == "3" ? Valor("vISSQN") : 0m);
        }

        private static bool Ler(string corpo, string campo, string raiz, string assinado, out XmlDocument documento, out XmlElement inf, out string falha)
        {
            documento = null;
            inf = null;
            try
            {
                using var json = JsonDocument.Parse(corpo);
                documento = AssinaturaXml.Carregar(ServidorSefaz.Descompactar(json.RootElement.GetProperty(campo).GetString()));
            }
            catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or FormatException or InvalidDataException or XmlException)
            {
                falha = $"Corpo inválido: {campo} com o XML compactado (gzip) em base64 esperado ({ex.Message}).";
                return false;
            }

            if (documento.DocumentElement?.LocalName != raiz || documento.DocumentElement.NamespaceURI != Nfse.NamespaceName
                || (inf = documento.DocumentElement.SelectSingleNode("*[local-name()='" + assinado + "']") as XmlElement) == null)
            {
                falha = $"XML {raiz}/{assinado} do leiaute da NFS-e esperado.";
                return false;
            }

            falha = null;
            return true;
        }

        private static (int, string) Responder(int status, int ambiente, object dados)
        {
            var corpo = new Dictionary<string, object>
            {
                ["tipoAmbiente"] = ambiente,
                ["versaoAplicativo"] = ServicoSefaz.VersaoAplicativo,
                ["dataHoraProcessamento"] = Registro.Agora()
            };
            foreach (var propriedade in dados.GetType().GetProperties())
                corpo[propriedade.Name] = propriedade.GetValue(dados);
            return (status, JsonSerializer.Serialize(corpo, Saida));
        }

        private static (int, string) Erro(int status, int ambiente, string codigo, string descricao)
            => Responder(status, ambiente, new { erros = new[] { new { codigo, descricao } } });
    }
}
