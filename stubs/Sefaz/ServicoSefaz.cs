// Stand-in for the tax authorities' web services: the SEFAZ services of the NF-e/NFC-e 4.00
// (NFeAutorizacao4, NFeRetAutorizacao4, NFeConsultaProtocolo4, NFeStatusServico4, NFeInutilizacao4,
// NFeRecepcaoEvento4) and of the NFCom 1.00 (NFComRecepcao, NFComConsulta, NFComStatusServico,
// NFComRecepcaoEvento). Each takes the message the 007/008 clients put in nfeDadosMsg/nfcomDadosMsg and
// answers the ret* their parsers read. A document is authorized only when its access key is well formed,
// its check digit holds, the key is what its fields compose and its signature holds for the certificate
// it carries; the protocol gets a new number and the signature's digest (digVal). A key already
// authorized is refused as a duplicate (204), another key for the same issuer/model/series/number too
// (539), with the markers [chNFe:][nRec:][nProt:] the duplicate helpers read.
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace Sefaz
{
    /// <summary>What differs between the NF-e and the NFCom messages.</summary>
    internal sealed class Leiaute
    {
        public static readonly Leiaute NFe = new()
        {
            Ns = "http://www.portalfiscal.inf.br/nfe", Prefixo = "nfe", Nome = "NF-e", Versao = "4.00", Inf = "infNFe", IdPrefixo = "NFe",
            Chave = "chNFe", Prot = "protNFe", ProcEvento = "procEventoNFe", Autorizado = "Autorizado o uso da NF-e",
            Cancelado = "Cancelamento de NF-e homologado", Vinculado = "Evento registrado e vinculado a NF-e"
        };

        public static readonly Leiaute NFCom = new()
        {
            Ns = "http://www.portalfiscal.inf.br/nfcom", Prefixo = "nfcom", Nome = "NFCom", Versao = "1.00", Inf = "infNFCom", IdPrefixo = "NFCom",
            Chave = "chNFCom", Prot = "protNFCom", ProcEvento = "procEventoNFCom", Autorizado = "Autorizado o uso da NFCom",
            Cancelado = "Cancelamento de NFCom homologado", Vinculado = "Evento registrado e vinculado a NFCom"
        };

        public XNamespace Ns;
        public string Prefixo, Nome, Versao, Inf, IdPrefixo, Chave, Prot, ProcEvento, Autorizado, Cancelado, Vinculado;

        public XElement E(string nome, object conteudo) => new(Ns + nome, conteudo);

        public XmlNamespaceManager Gerenciador(XmlDocument documento)
        {
            var ns = new XmlNamespaceManager(documento.NameTable);
            ns.AddNamespace(Prefixo, Ns.NamespaceName);
            return ns;
        }
    }

    internal sealed class ServicoSefaz
    {
        public const string VersaoAplicativo = "SefazLocal_1.00";

        private readonly Registro _registro;

        public ServicoSefaz(Registro registro) => _registro = registro;

        private Estado Estado => _registro.Estado;

        #region NF-e

        /// <summary>enviNFe: indSinc 1 answers the protocol at once (104); otherwise the batch is received (103) and read back by nRec.</summary>
        public XElement AutorizarLoteNFe(XmlDocument enviNFe)
        {
            var l = Leiaute.NFe;
            var ns = l.Gerenciador(enviNFe);
            var notas = enviNFe.DocumentElement.SelectNodes("nfe:NFe", ns).Cast<XmlElement>().ToList();
            string indSinc = Texto(enviNFe.DocumentElement, "nfe:indSinc", ns);
            int tpAmb = Ambiente(Texto(notas.FirstOrDefault(), "nfe:infNFe/nfe:ide/nfe:tpAmb", ns));
            string cUF = Padrao(Texto(notas.FirstOrDefault(), "nfe:infNFe/nfe:ide/nfe:cUF", ns), "35");
            string agora = Registro.Agora();
            XElement Retorno(int cStat, string motivo, object final = null) => new(l.Ns + "retEnviNFe", new XAttribute("versao", l.Versao),
                l.E("tpAmb", tpAmb), l.E("verAplic", VersaoAplicativo), l.E("cStat", cStat), l.E("xMotivo", motivo), l.E("cUF", cUF), l.E("dhRecbto", agora), final);

            if (notas.Count == 0)
                return Retorno(225, "Rejeição: Falha no Schema XML do lote de NFe");
            if (indSinc == "1" && notas.Count > 1)
                return Retorno(452, "Rejeição: Solicitada resposta síncrona para Lote com mais de uma NF-e (indSinc=1)");

            // Batches are processed at once: every note is checked and its protocol stored before
            // the 103 answer, so a later consReciNFe finds them ready. The real SEFAZ may still be
            // processing a batch and answer 105 ("Lote em processamento") instead.
            string recibo = _registro.NovoRecibo(cUF);
            var lote = new LoteRecebido { Ambiente = tpAmb, CUF = cUF, Data = agora };
            foreach (var nota in notas)
                lote.Protocolos.Add(Autorizar(l, nota.OuterXml, recibo, agora, out _, out _).ToString(SaveOptions.DisableFormatting));
            Estado.Lotes[Registro.Id(tpAmb, recibo)] = lote;
            _registro.Salvar();

            return indSinc == "1"
                ? Retorno(104, "Lote processado", XElement.Parse(lote.Protocolos[0]))
                : Retorno(103, "Lote recebido com sucesso", l.E("infRec", new object[] { l.E("nRec", recibo), l.E("tMed", 1) }));
        }

        /// <summary>consReciNFe: the protocols of a batch received before.</summary>
        public XElement ConsultarReciboNFe(XmlDocument consReciNFe)
        {
            var l = Leiaute.NFe;
            var ns = l.Gerenciador(consReciNFe);
            int tpAmb = Ambiente(Texto(consReciNFe.DocumentElement, "nfe:tpAmb", ns));
            string recibo = Texto(consReciNFe.DocumentElement, "nfe:nRec", ns);
            Estado.Lotes.TryGetValue(Registro.Id(tpAmb, recibo), out var lote);
            string cUF = lote?.CUF ?? Padrao(recibo.Length >= 2 ? recibo.Substring(0, 2) : "", "35");
            return new XElement(l.Ns + "retConsReciNFe", new XAttribute("versao", l.Versao),
                l.E("tpAmb", tpAmb), l.E("verAplic", VersaoAplicativo), l.E("nRec", recibo),
                l.E("cStat", lote == null ? 106 : 104), l.E("xMotivo", lote == null ? "Lote não localizado" : "Lote processado"),
                l.E("cUF", cUF), l.E("dhRecbto", Registro.Agora()),
                lote?.Protocolos.Select(p => XElement.Parse(p)));
        }

        public XElement ConsultarNFe(XmlDocument consSitNFe)
        {
            var l = Leiaute.NFe;
            var ns = l.Gerenciador(consSitNFe);
            var (cStat, motivo, conteudo) = Situacao(l, Ambiente(Texto(consSitNFe.DocumentElement, "nfe:tpAmb", ns)), Texto(consSitNFe.DocumentElement, "nfe:chNFe", ns), out int tpAmb, out string chave);
            return new XElement(l.Ns + "retConsSitNFe", new XAttribute("versao", l.Versao),
                l.E("tpAmb", tpAmb), l.E("verAplic", VersaoAplicativo), l.E("cStat", cStat), l.E("xMotivo", motivo),
                l.E("cUF", UfDaChave(chave)), l.E("dhRecbto", Registro.Agora()), l.E("chNFe", chave), conteudo);
        }

        /// <summary>
        /// This stub always answers 107 ("Serviço em Operação") with a fixed tMed of 1, whatever
        /// the request holds. The real service reports its actual state, such as 108 or 109 when it
        /// is paralysed.
        /// </summary>
        public XElement StatusNFe(XmlDocument consStatServ)
        {
            var l = Leiaute.NFe;
            var ns = l.Gerenciador(consStatServ);
            return new XElement(l.Ns + "retConsStatServ", new XAttribute("versao", l.Versao),
                l.E("tpAmb", Ambiente(Texto(consStatServ.DocumentElement, "nfe:tpAmb", ns))), l.E("verAplic", VersaoAplicativo),
                l.E("cStat", 107), l.E("xMotivo", "Serviço em Operação"), l.E("cUF", Padrao(Texto(consStatServ.DocumentElement, "nfe:cUF", ns), "35")),
                l.E("dhRecbto", Registro.Agora()), l.E("tMed", 1));
        }

        /// <summary>inutNFe: records the voided range unless one of its numbers was authorized or voided before.</summary>
        public XElement InutilizarNFe(XmlDocument inutNFe)
        {
            var l = Leiaute.NFe;
            var ns = l.Gerenciador(inutNFe);
            var inf = inutNFe.DocumentElement.SelectSingleNode("nfe:infInut", ns) as XmlElement;
            string Campo(string nome) => Texto(inf, "nfe:" + nome, ns);
            int tpAmb = Ambiente(Campo("tpAmb"));
            string cUF = Padrao(Campo("cUF"), "35");
            string cnpj = Campo("CNPJ").PadLeft(14, '0');
            int.TryParse(Campo("mod"), out int modelo);
            int.TryParse(Campo("serie"), out int serie);
            long.TryParse(Campo("nNFIni"), out long inicio);
            long.TryParse(Campo("nNFFin"), out long fim);
            string agora = Registro.Agora();
            XElement Retorno(int cStat, string motivo, string protocolo = null) => new(l.Ns + "retInutNFe", new XAttribute("versao", l.Versao),
                new XElement(l.Ns + "infInut", protocolo == null ? null : new XAttribute("Id", "ID" + protocolo),
                    l.E("tpAmb", tpAmb), l.E("verAplic", VersaoAplicativo), l.E("cStat", cStat), l.E("xMotivo", motivo), l.E("cUF", cUF),
                    l.E("ano", Campo("ano")), l.E("CNPJ", Campo("CNPJ")), l.E("mod", Campo("mod")), l.E("serie", Campo("serie")),
                    l.E("nNFIni", Campo("nNFIni")), l.E("nNFFin", Campo("nNFFin")), l.E("dhRecbto", agora), protocolo == null ? null : l.E("nProt", protocolo)));

            if (inf == null)
                return Retorno(225, "Rejeição: Falha no Schema XML");
            // The signature is checked only against the certificate carried in its own KeyInfo,
            // with no check of the chain, validity or revocation. The authorities also reject a
            // signing certificate that fails those checks.
            string erro = AssinaturaXml.Verificar(inf, out _, out _);
            if (erro != null)
                return Assinatura(erro, (c, m) => Retorno(c, m));
            bool mesmaSerie(string chave) => ChaveAcesso.Emitente(chave) == cnpj && ChaveAcesso.Modelo(chave) == modelo && ChaveAcesso.Serie(chave) == serie;
            if (Estado.Documentos.Values.Any(d => d.Ambiente == tpAmb && mesmaSerie(d.Chave) && ChaveAcesso.Numero(d.Chave) >= inicio && ChaveAcesso.Numero(d.Chave) <= fim))
                return Retorno(241, "Rejeição: Um número da faixa já foi utilizado");
            if (Estado.Inutilizacoes.Any(f => f.Ambiente == tpAmb && f.Cnpj == cnpj && f.Modelo == modelo && f.Serie == serie && f.Inicio <= fim && inicio <= f.Fim))
                return Retorno(256, "Rejeição: Uma NF-e da faixa já está inutilizada na Base de dados da SEFAZ");

            string protocolo = _registro.NovoProtocolo(cUF);
            Estado.Inutilizacoes.Add(new FaixaInutilizada { Ambiente = tpAmb, Cnpj = cnpj, Modelo = modelo, Serie = serie, Inicio = inicio, Fim = fim, Protocolo = protocolo, Data = agora });
            _registro.Salvar();
            return Retorno(102, "Inutilização de número homologado", protocolo);
        }

        /// <summary>envEvento: each evento (cancel 110111, CC-e 110110) answered by its retEvento, the batch by 128.</summary>
        public XElement EventosNFe(XmlDocument envEvento)
        {
            var l = Leiaute.NFe;
            var ns = l.Gerenciador(envEvento);
            var eventos = envEvento.DocumentElement.SelectNodes("nfe:evento", ns).Cast<XmlElement>().ToList();
            int tpAmb = Ambiente(Texto(eventos.FirstOrDefault(), "nfe:infEvento/nfe:tpAmb", ns));
            string cOrgao = Padrao(Texto(eventos.FirstOrDefault(), "nfe:infEvento/nfe:cOrgao", ns), "35");
            var retornos = eventos.Select(evento => RegistrarEvento(l, evento.OuterXml, "retEvento")).ToList();
            return new XElement(l.Ns + "retEnvEvento", new XAttribute("versao", "1.00"),
                l.E("idLote", Texto(envEvento.DocumentElement, "nfe:idLote", ns)), l.E("tpAmb", tpAmb), l.E("verAplic", VersaoAplicativo), l.E("cOrgao", cOrgao),
                l.E("cStat", eventos.Count == 0 ? 225 : 128), l.E("xMotivo", eventos.Count == 0 ? "Rejeição: Falha no Schema XML" : "Lote de Evento Processado"),
                retornos);
        }

        #endregion

        #region NFCom

        /// <summary>The NFCom (sent alone, gzip+base64): answered at once, the status of the note in retNFCom's cStat.</summary>
        public XElement AutorizarNFCom(XmlDocument nfcom)
        {
            var l = Leiaute.NFCom;
            var ns = l.Gerenciador(nfcom);
            int tpAmb = Ambiente(Texto(nfcom.DocumentElement, "nfcom:infNFCom/nfcom:ide/nfcom:tpAmb", ns));
            string cUF = Padrao(Texto(nfcom.DocumentElement, "nfcom:infNFCom/nfcom:ide/nfcom:cUF", ns), "43");
            var protocolo = Autorizar(l, nfcom.DocumentElement.OuterXml, null, Registro.Agora(), out int cStat, out string motivo);
            _registro.Salvar();
            return new XElement(l.Ns + "retNFCom", new XAttribute("versao", l.Versao),
                l.E("tpAmb", tpAmb), l.E("cUF", cUF), l.E("verAplic", VersaoAplicativo), l.E("cStat", cStat), l.E("xMotivo", motivo),
                cStat == 100 ? protocolo : null);
        }

        public XElement ConsultarNFCom(XmlDocument consSitNFCom)
        {
            var l = Leiaute.NFCom;
            var ns = l.Gerenciador(consSitNFCom);
            var (cStat, motivo, conteudo) = Situacao(l, Ambiente(Texto(consSitNFCom.DocumentElement, "nfcom:tpAmb", ns)), Texto(consSitNFCom.DocumentElement, "nfcom:chNFCom", ns), out int tpAmb, out string chave);
            return new XElement(l.Ns + "retConsSitNFCom", new XAttribute("versao", l.Versao),
                l.E("tpAmb", tpAmb), l.E("verAplic", VersaoAplicativo), l.E("cStat", cStat), l.E("xMotivo", motivo), l.E("cUF", UfDaChave(chave)), conteudo);
        }

        /// <summary>
        /// As with the NF-e, the status is fixed at 107 and tMed at 1, where the real service
        /// reports its actual state.
        /// </summary>
        public XElement StatusNFCom(XmlDocument consStatServNFCom)
        {
            var l = Leiaute.NFCom;
            var ns = l.Gerenciador(consStatServNFCom);
            return new XElement(l.Ns + "retConsStatServNFCom", new XAttribute("versao", l.Versao),
                l.E("tpAmb", Ambiente(Texto(consStatServNFCom.DocumentElement, "nfcom:tpAmb", ns))), l.E("verAplic", VersaoAplicativo),
                l.E("cStat", 107), l.E("xMotivo", "Serviço em Operação"), l.E("cUF", "43"), l.E("dhRecbto", Registro.Agora()), l.E("tMed", 1));
        }

        /// <summary>eventoNFCom (cancel 110111): answered by retEventoNFCom.</summary>
        public XElement EventoNFCom(XmlDocument eventoNFCom) => RegistrarEvento(Leiaute.NFCom, eventoNFCom.DocumentElement.OuterXml, "retEventoNFCom");

        #endregion

        #region Regras comuns

        /// <summary>Checks one signed NF-e/NFCom and authorizes it; the prot* answered for it (with digVal once the signature holds).</summary>
        private XElement Autorizar(Leiaute l, string xml, string recibo, string agora, out int cStat, out string motivo)
        {
            var documento = AssinaturaXml.Carregar(xml);
            var ns = l.Gerenciador(documento);
            var inf = documento.DocumentElement.SelectSingleNode(l.Prefixo + ":" + l.Inf, ns) as XmlElement;
            string id = inf?.GetAttribute("Id") ?? string.Empty;
            string chave = id.StartsWith(l.IdPrefixo, StringComparison.Ordinal) ? id.Substring(l.IdPrefixo.Length) : id;
            int tpAmb = Ambiente(Texto(inf, l.Prefixo + ":ide/" + l.Prefixo + ":tpAmb", ns));
            string cUF = Padrao(Texto(inf, l.Prefixo + ":ide/" + l.Prefixo + ":cUF", ns), "35");
            string digest = string.Empty;
            string protocolo = null;
            int status = 0;
            string texto = null;
            XElement Protocolo() => new(l.Ns + l.Prot, new XAttribute("versao", l.Versao),
                new XElement(l.Ns + "infProt", protocolo == null ? null : new XAttribute("Id", "ID" + protocolo),
                    l.E("tpAmb", tpAmb), l.E("verAplic", VersaoAplicativo), l.E(l.Chave, chave), l.E("dhRecbto", agora),
                    protocolo == null ? null : l.E("nProt", protocolo), string.IsNullOrEmpty(digest) ? null : l.E("digVal", digest),
                    l.E("cStat", status), l.E("xMotivo", texto)));
            XElement Resultado(int codigo, string mensagem) { status = codigo; texto = mensagem; return Protocolo(); }

            XElement resposta;
            string erro;
            // The checks run in order: Id form, check digit, composed key, signature, same key,
            // same numbering, voided number. The first that fails decides the rejection, and a
            // protocol number is drawn only when all of them hold. Unlike the real service, the
            // note's content is not validated against the schema.
            if (inf == null || !Regex.IsMatch(id, "^" + l.IdPrefixo + "[0-9A-Z]{44}$"))
                resposta = Resultado(502, "Rejeição: Erro na Chave de Acesso - Campo Id não corresponde à concatenação dos campos correspondentes");
            else if (!ChaveAcesso.Valida(chave))
                resposta = Resultado(253, "Rejeição: Digito Verificador da chave de acesso composta inválida");
            else if (ChaveAcesso.Composta(inf, ns, l.Prefixo) != chave)
                resposta = Resultado(502, "Rejeição: Erro na Chave de Acesso - Campo Id não corresponde à concatenação dos campos correspondentes");
            else if ((erro = AssinaturaXml.Verificar(inf, out digest, out _)) != null)
                resposta = Assinatura(erro, Resultado);
            else if (Estado.Documentos.TryGetValue(Registro.Id(tpAmb, chave), out var mesmo))
                resposta = Resultado(204, $"Rejeição: Duplicidade de {l.Nome} {Marcador("nRec", mesmo.Recibo)}{Marcador("nProt", mesmo.Protocolo)}");
            else if (Estado.Documentos.Values.FirstOrDefault(d => d.Ambiente == tpAmb && ChaveAcesso.Numeracao(d.Chave) == ChaveAcesso.Numeracao(chave)) is { } outro)
                resposta = Resultado(539, $"Rejeição: Duplicidade de {l.Nome} com diferença na Chave de Acesso {Marcador(l.Chave, outro.Chave)}{Marcador("nRec", outro.Recibo)}{Marcador("nProt", outro.Protocolo)}");
            else if (Estado.Inutilizacoes.Any(f => f.Ambiente == tpAmb && f.Cnpj == ChaveAcesso.Emitente(chave) && f.Modelo == ChaveAcesso.Modelo(chave)
                                                   && f.Serie == ChaveAcesso.Serie(chave) && f.Inicio <= ChaveAcesso.Numero(chave) && ChaveAcesso.Numero(chave) <= f.Fim))
                resposta = Resultado(206, $"Rejeição: {l.Nome} já está inutilizada na Base de dados da SEFAZ");
            else
            {
                protocolo = _registro.NovoProtocolo(cUF);
                resposta = Resultado(100, l.Autorizado);
                Estado.Documentos[Registro.Id(tpAmb, chave)] = new DocumentoAutorizado
                {
                    Chave = chave, Ambiente = tpAmb, Modelo = chave.Substring(20, 2), Recibo = recibo, Protocolo = protocolo, DataAutorizacao = agora,
                    ProtocoloXml = resposta.ToString(SaveOptions.DisableFormatting), DocumentoXml = xml
                };
            }

            cStat = status;
            motivo = texto;
            return resposta;
        }

        /// <summary>The status of a key: 100 authorized / 101 cancelled with its protocol and events, 217 unknown, 236 bad key.</summary>
        private (int, string, object) Situacao(Leiaute l, int tpAmbPedido, string chavePedido, out int tpAmb, out string chave)
        {
            tpAmb = tpAmbPedido;
            chave = chavePedido ?? string.Empty;
            if (!ChaveAcesso.Valida(chave))
                return (236, "Rejeição: Chave de Acesso com dígito verificador inválido", null);
            if (!Estado.Documentos.TryGetValue(Registro.Id(tpAmb, chave), out var documento))
                return (217, $"Rejeição: {l.Nome} não consta na base de dados da SEFAZ", null);
            var conteudo = new List<XElement> { XElement.Parse(documento.ProtocoloXml) };
            conteudo.AddRange(documento.Eventos.Select(e => new XElement(l.Ns + l.ProcEvento, new XAttribute("versao", "1.00"),
                XElement.Parse(e.EventoXml, LoadOptions.PreserveWhitespace), XElement.Parse(e.RetornoXml))));
            return documento.Cancelado ? (101, l.Cancelado, conteudo) : (100, l.Autorizado, conteudo);
        }

        /// <summary>One signed event: registered (135) with a new protocol when the rules hold, else refused; the retEvento / retEventoNFCom.</summary>
        private XElement RegistrarEvento(Leiaute l, string xml, string raiz)
        {
            var documento = AssinaturaXml.Carregar(xml);
            var ns = l.Gerenciador(documento);
            var inf = documento.DocumentElement.SelectSingleNode(l.Prefixo + ":infEvento", ns) as XmlElement;
            string Campo(string caminho) => Texto(inf, string.Join("/", caminho.Split('/').Select(p => l.Prefixo + ":" + p)), ns);
            int tpAmb = Ambiente(Campo("tpAmb"));
            string cOrgao = Padrao(Campo("cOrgao"), "35");
            string chave = Campo(l.Chave);
            string tipo = Campo("tpEvento");
            int.TryParse(Campo("nSeqEvento"), out int sequencia);
            string xEvento = tipo == "110111" ? "Cancelamento" : tipo == "110110" ? "Carta de Correção" : null;
            string agora = Registro.Agora();
            string protocolo = null;
            XElement Retorno(int cStat, string motivo) => new(l.Ns + raiz, new XAttribute("versao", "1.00"),
                new XElement(l.Ns + "infEvento", protocolo == null ? null : new XAttribute("Id", "ID" + protocolo),
                    l.E("tpAmb", tpAmb), l.E("verAplic", VersaoAplicativo), l.E("cOrgao", cOrgao), l.E("cStat", cStat), l.E("xMotivo", motivo),
                    l.E(l.Chave, chave), l.E("tpEvento", tipo), xEvento == null ? null : l.E("xEvento", xEvento), l.E("nSeqEvento", Campo("nSeqEvento")),
                    l.E("dhRegEvento", agora), protocolo == null ? null : l.E("nProt", protocolo)));

            if (inf == null)
                return Retorno(225, "Rejeição: Falha no Schema XML");
            string erro = AssinaturaXml.Verificar(inf, out _, out _);
            if (erro != null)
                return Assinatura(erro, Retorno);
            if (!ChaveAcesso.Valida(chave))
                return Retorno(236, "Rejeição: Chave de Acesso com dígito verificador inválido");
            if (!Estado.Documentos.TryGetValue(Registro.Id(tpAmb, chave), out var autorizado))
                return Retorno(217, $"Rejeição: {l.Nome} não consta na base de dados da SEFAZ");
            string autor = Campo("CNPJ");
            if (autor.Length == 0) autor = Campo("CPF");
            if (autor.PadLeft(14, '0') != ChaveAcesso.Emitente(chave))
                return Retorno(574, $"Rejeição: O autor do evento diverge do emissor da {l.Nome}");

            // The cancellation needs only a note that is not yet cancelled and its authorization
            // protocol, with no time limit. The real SEFAZ refuses a cancellation sent after the
            // legal deadline (501).
            if (tipo == "110111")
            {
                string protocoloInformado = l == Leiaute.NFe ? Campo("detEvento/nProt") : Campo("detEvento/evCancNFCom/nProt");
                if (autorizado.Cancelado)
                    return Retorno(573, "Rejeição: Duplicidade de Evento");
                if (protocoloInformado != autorizado.Protocolo)
                    return Retorno(222, "Rejeição: Protocolo de Autorização de Uso difere do cadastrado");
            }
            else if (tipo == "110110" && l == Leiaute.NFe)
            {
                if (autorizado.Cancelado)
                    return Retorno(218, "Rejeição: NF-e já está cancelada na base de dados da SEFAZ");
                if (sequencia < 1 || sequencia > 20)
                    return Retorno(594, "Rejeição: O número de sequencia do evento informado é maior que o permitido");
                if (autorizado.Eventos.Any(e => e.TipoEvento == tipo && e.Sequencia == sequencia))
                    return Retorno(573, "Rejeição: Duplicidade de Evento");
            }
            else
            {
                return Retorno(490, "Rejeição: Tipo de evento não previsto neste serviço");
            }

            protocolo = _registro.NovoProtocolo(cOrgao);
            var retorno = Retorno(135, l.Vinculado);
            autorizado.Cancelado |= tipo == "110111";
            autorizado.Eventos.Add(new EventoRegistrado
            {
                TipoEvento = tipo, Sequencia = sequencia, Protocolo = protocolo,
                EventoXml = documento.DocumentElement.OuterXml, RetornoXml = retorno.ToString(SaveOptions.DisableFormatting)
            });
            _registro.Salvar();
            return retorno;
        }

        private static T Assinatura<T>(string erro, Func<int, string, T> recusa)
            => erro == AssinaturaXml.DifereDoCalculado
                ? recusa(297, "Rejeição: Assinatura difere do calculado")
                : recusa(298, "Rejeição: Assinatura difere do padrão do Sistema (" + erro + ")");

        private static string Marcador(string nome, string valor) => string.IsNullOrEmpty(valor) ? string.Empty : $"[{nome}:{valor}]";

        private static string Texto(XmlNode no, string caminho, XmlNamespaceManager ns) => no?.SelectSingleNode(caminho, ns)?.InnerText?.Trim() ?? string.Empty;

        /// <summary>
        /// Any tpAmb other than "1", including an empty or missing one, counts as 2 (homologation)
        /// here. In the real services, a value outside 1 and 2 fails schema validation.
        /// </summary>
        private static int Ambiente(string tpAmb) => tpAmb == "1" ? 1 : 2;

        private static string Padrao(string valor, string padrao) => string.IsNullOrWhiteSpace(valor) ? padrao : valor;

        private static string UfDaChave(string chave) => chave != null && chave.Length >= 2 ? chave.Substring(0, 2) : "35";

        #endregion
    }
}
