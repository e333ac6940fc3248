/*
 * Turns a parsed NF-e XML document into the in-memory NFe model held in _nfe. setInfoNFe is the
 * entry point: it finds the infNFe element under any of three root layouts, stores the key and the
 * version, and attaches the authorization protocol when one is present. It then calls one reader
 * per section (identification, parties, items, totals, transport, billing, payments and so on),
 * each writing into _nfe.InfoNfe. Every reader queries through the shared _nsmgr namespace
 * manager, so all XPath expressions use the nfe prefix. Most readers skip their section when the
 * element is missing, leaving that model property unassigned.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace NFModelo5565_lib.SEFAZ
{
    public partial class NFeSerializer
    {
        /// <summary>
        /// Builds the IBS/CBS totals from the IBSCBSTot group under the given total node. Each
        /// value is read into the reused temp variable and copied out straight away, so a new read
        /// never overwrites an earlier result. The gMono and gEstornoCred subgroups are read only
        /// when present. When they are absent, their fields keep whatever IBSCBSTotal's constructor
        /// gives them.
        /// </summary>
        private TotalRTC.IBSCBSTotal setIBSCBSTot(XmlNode total)
        {
            var resultado = new TotalRTC.IBSCBSTotal();
            Utils.getElementText(node:total, nsmgr: _nsmgr, xpath: "./nfe:IBSCBSTot/nfe:vBCIBSCBS", value:out decimal temp);
            resultado.BaseCalculo = temp;

            // The state (UF) and municipal (Mun) parts of IBS each carry their own deferral (vDif)
            // and return (vDevTrib) amounts. The element names repeat under gIBSUF, gIBSMun and
            // gCBS, so the full path is what tells them apart.
            Utils.getElementText(node:total, nsmgr: _nsmgr, xpath: "./nfe:IBSCBSTot/nfe:gIBS/nfe:gIBSUF/nfe:vIBSUF", value:out temp);
            resultado.IBSUF = temp;

            Utils.getElementText(node:total, nsmgr: _nsmgr, xpath: "./nfe:IBSCBSTot/nfe:gIBS/nfe:gIBSUF/nfe:vDif", value:out temp);
            resultado.IBSUF_Diferimento = temp;

            Utils.getElementText(node:total, nsmgr: _nsmgr, xpath: "./nfe:IBSCBSTot/nfe:gIBS/nfe:gIBSUF/nfe:vDevTrib", value:out temp);
            resultado.IBSUF_Devolucao = temp;

            Utils.getElementText(node:total, nsmgr: _nsmgr, xpath: "./nfe:IBSCBSTot/nfe:gIBS/nfe:gIBSMun/nfe:vIBSMun", value:out temp);
            resultado.IBSMun = temp;

            Utils.getElementText(node:total, nsmgr: _nsmgr, xpath: "./nfe:IBSCBSTot/nfe:gIBS/nfe:gIBSMun/nfe:vDif", value:out temp);
            resultado.IBSMun_Diferimento = temp;

            Utils.getElementText(node:total, nsmgr: _nsmgr, xpath: "./nfe:IBSCBSTot/nfe:gIBS/nfe:gIBSMun/nfe:vDevTrib", value:out temp);
            resultado.IBSMun_Devolucao = temp;

            // The IBS total is derived from the two parts rather than read from the XML.
            // Math.Round on decimal rounds half to even by default: for example, 10.005 + 2.50 =
            // 12.505, which becomes 12.50, not 12.51.
            resultado.IBS = Math.Round(resultado.IBSUF + resultado.IBSMun, 2);

            Utils.getElementText(node:total, nsmgr: _nsmgr, xpath: "./nfe:IBSCBSTot/nfe:gIBS/nfe:vCredPres", value:out temp);
            resultado.IBS_CredPres = temp;

            Utils.getElementText(node:total, nsmgr: _nsmgr, xpath: "./nfe:IBSCBSTot/nfe:gIBS/nfe:vCredPresCondSus", value:out temp);
            resultado.IBS_CredPresCondSus = temp;

            Utils.getElementText(node:total, nsmgr: _nsmgr, xpath: "./nfe:IBSCBSTot/nfe:gCBS/nfe:vCBS", value:out temp);
            resultado.CBS = temp;

            Utils.getElementText(node:total, nsmgr: _nsmgr, xpath: "./nfe:IBSCBSTot/nfe:gCBS/nfe:vDif", value:out temp);
            resultado.CBS_Diferimento = temp;

            Utils.getElementText(node:total, nsmgr: _nsmgr, xpath: "./nfe:IBSCBSTot/nfe:gCBS/nfe:vDevTrib", value:out temp);
            resultado.CBS_Devolucao = temp;

            Utils.getElementText(node:total, nsmgr: _nsmgr, xpath: "./nfe:IBSCBSTot/nfe:gCBS/nfe:vCredPres", value:out temp);
            resultado.CBS_CredPres = temp;

            Utils.getElementText(node:total, nsmgr: _nsmgr, xpath: "./nfe:IBSCBSTot/nfe:gCBS/nfe:vCredPresCondSus", value:out temp);
            resultado.CBS_CredPresCondSus = temp;

            // The existence check keeps the six monophasic fields unassigned when the group is
            // missing, instead of filling them with whatever getElementText returns for a missing
            // element.
            if (total.SelectSingleNode("./nfe:IBSCBSTot/nfe:gMono", _nsmgr) != null)
            {
                Utils.getElementText(node:total, nsmgr: _nsmgr, xpath: "./nfe:IBSCBSTot/nfe:gMono/nfe:vIBSMono", value:out temp);
                resultado.IBS_Mono = temp;

                Utils.getElementText(node:total, nsmgr: _nsmgr, xpath: "./nfe:IBSCBSTot/nfe:gMono/nfe:vCBSMono", value:out temp);
                resultado.CBS_Mono = temp;

                Utils.getElementText(node:total, nsmgr: _nsmgr, xpath: "./nfe:IBSCBSTot/nfe:gMono/nfe:vIBSMonoReten", value:out temp);
                resultado.IBS_MonoReten = temp;

                Utils.getElementText(node:total, nsmgr: _nsmgr, xpath: "./nfe:IBSCBSTot/nfe:gMono/nfe:vCBSMonoReten", value:out temp);
                resultado.CBS_MonoReten = temp;

                Utils.getElementText(node:total, nsmgr: _nsmgr, xpath: "./nfe:IBSCBSTot/nfe:gMono/nfe:vIBSMonoRet", value:out temp);
                resultado.IBS_MonoRet = temp;

                Utils.getElementText(node:total, nsmgr: _nsmgr, xpath: "./nfe:IBSCBSTot/nfe:gMono/nfe:vCBSMonoRet", value:out temp);
                resultado.CBS_MonoRet = temp;
            }

            if (total.SelectSingleNode("./nfe:IBSCBSTot/nfe:gEstornoCred", _nsmgr) != null)
            {
                Utils.getElementText(node:total, nsmgr: _nsmgr, xpath: "./nfe:IBSCBSTot/nfe:gEstornoCred/nfe:vIBSEstCred", value:out temp);
                resultado.IBS_Estorno = temp;

                Utils.getElementText(node:total, nsmgr: _nsmgr, xpath: "./nfe:IBSCBSTot/nfe:gEstornoCred/nfe:vCBSEstCred", value:out temp);
                resultado.CBS_Estorno = temp;
            }

            return resultado;
        }

        /// <summary>
        /// Replaces the transport volume list with one Volume per vol element, in document order.
        /// An existing list is discarded, so calling this twice does not duplicate entries.
        /// </summary>
        private void setVolumes(XmlNode transporte)
        {
            _nfe.InfoNfe.Transporte.Volume = new List<Volume>();

            foreach (XmlNode node in transporte.SelectNodes("./nfe:vol", _nsmgr))
            {
                var vol = new Volume();
                // XmlBinder maps each XPath to a property named by string. The names passed below
                // must match Volume's members exactly, because a renamed property would not be
                // caught at compile time.
                var volBinder = new XmlBinder(node, _nsmgr, vol);
                volBinder.SetValue("./nfe:qVol", "Quantidade");
                volBinder.SetValue("./nfe:esp", "Especie");
                volBinder.SetValue("./nfe:marca", "Marca");
                volBinder.SetValue("./nfe:nVol", "Numeracao");
                volBinder.SetValue("./nfe:pesoL", "Peso_Liquido");
                volBinder.SetValue("./nfe:pesoB", "Peso_Bruto");

                // Each lacres element gives one seal number. Lacres is added to without being
                // created here, so Volume must supply an initialized list.
                foreach (XmlNode n in node.SelectNodes("./nfe:lacres", _nsmgr))
                {
                    vol.Lacres.Add(Utils.getElementText(node: n, nsmgr: _nsmgr, xpath: "./nfe:nLacre"));
                }

                _nfe.InfoNfe.Transporte.Volume.Add(vol);
            }
        }

        /// <summary>
        /// Replaces the trailer list with one Reboque per reboque element, in document order. If
        /// there are no reboque elements, the list is left empty.
        /// </summary>
        private void setReboques(XmlNode transporte)
        {
            _nfe.InfoNfe.Transporte.Reboque = new List<Reboque>();
            foreach (XmlNode node in transporte.SelectNodes("./nfe:reboque", _nsmgr))
            {
                _nfe.InfoNfe.Transporte.Reboque.Add(
                    new Reboque
                    {
                        Placa = Utils.getElementText(node: node, nsmgr: _nsmgr, xpath: "./nfe:placa"),
                        UF = Utils.getElementText(node: node, nsmgr: _nsmgr, xpath: "./nfe:UF"),
                        RNTC = Utils.getElementText(node: node, nsmgr: _nsmgr, xpath: "./nfe:RNTC")
                    });
            }
        }

        /// <summary>
        /// A VeiculoTransp is created on every call, even without a veicTransp element. In that
        /// case its fields hold whatever getElementText returns for missing paths.
        /// </summary>
        private void setVeiculo(XmlNode transporte)
        {
            _nfe.InfoNfe.Transporte.Veiculo =
                new VeiculoTransp
                {
                    Placa = Utils.getElementText(
                        node: transporte,
                        nsmgr: _nsmgr,
                        xpath: "./nfe:veicTransp/nfe:placa"
                     ),
                    UF = Utils.getElementText(
                        node: transporte,
                        nsmgr: _nsmgr, xpath: "./nfe:veicTransp/nfe:UF"),
                    RNTC = Utils.getElementText(
                        node: transporte,
                        nsmgr: _nsmgr,
                        xpath: "./nfe:veicTransp/nfe:RNTC")
                };
        }

        /// <summary>
        /// A RetencaoTransp is always created and bound against the transport node itself. For that
        /// reason each path starts at retTransp, and the target property names are given as
        /// strings, as in setVolumes.
        /// </summary>
        private void setRetencao(XmlNode transporte)
        {
            _nfe.InfoNfe.Transporte.Retencao = new RetencaoTransp();
            var retBinder = new XmlBinder(transporte, _nsmgr, _nfe.InfoNfe.Transporte.Retencao);
            retBinder.SetValue("./nfe:retTransp/nfe:vServ", "Servico");
            retBinder.SetValue("./nfe:retTransp/nfe:vBCRet", "Base_ICMS");
            retBinder.SetValue("./nfe:retTransp/nfe:pICMSRet", "Aliquota_ICMS");
            retBinder.SetValue("./nfe:retTransp/nfe:vICMSRet", "ICMS");
            retBinder.SetValue("./nfe:retTransp/nfe:CFOP", "CFOP");
            retBinder.SetValue("./nfe:retTransp/nfe:cMunFG", "Codigo_Municipio");
        }

        /// <summary>
        /// Tries each XPath against the whole document in the given order and returns the first
        /// match. If none match, the result is null. The order of the array sets the priority when
        /// more than one layout could match.
        /// </summary>
        private XmlNode getXmlNode(string[] xPaths)
        {
            XmlNode node = null;
            foreach (var xpath in xPaths)
            {
                node = _document.SelectSingleNode(xpath, _nsmgr);
                if (node != null) { return node; }
            }

            return node;

        }

        /// <summary>
        /// Entry point of the read. All the section readers below write into _nfe.InfoNfe, so _nfe
        /// and InfoNfe must be created before any of them runs.
        /// </summary>
        private void setInfoNFe()
        {
            string chave = "";

            // Covers a bare NFe root and two forms of the nfeProc wrapper: one where the wrapper
            // is unprefixed and one where it carries the nfe namespace.
            XmlNode infNFe = getXmlNode(new[] {
               "/nfe:NFe/nfe:infNFe",
               "/nfeProc/nfe:NFe/nfe:infNFe",
               "/nfe:nfeProc/nfe:NFe/nfe:infNFe"
           }
            );

            if (infNFe == null)
            {
                throw new Exception("O documento xml não corresponde ao formato esperado!");
            }

            // _versao is stored before any section is read.
            _versao = infNFe.Attributes.GetNamedItem("versao").InnerText;
            _nfe = new NFe();
            _nfe.InfoNfe = new NF.InfoNFe();

            //Recupera a chave.
            foreach (XmlAttribute attr in infNFe.Attributes)
            {
                if (attr.Name == "Id")
                {
                    chave = attr.InnerText.Replace("NFe", "");
                    break;
                }
            }

            // The protocol search uses the same first-match order as the infNFe search, covering
            // the NFe root and both nfeProc layouts.
            XmlNode infProt =
              getXmlNode(new string[]{
                 "/nfe:NFe/nfe:infNFe/nfe:infProt",
                 "/nfeProc/protNFe/nfe:infProt",
                 "/nfe:nfeProc/nfe:protNFe/nfe:infProt"
              }
           );

            if (infProt != null)
            {
                try
                {
                    var protocolo = new Protocolo(infProt, _nsmgr);
                    // A protocol is accepted only when its status is 100 or higher. In that case
                    // it is attached and _distribuicao is set. A lower status attaches nothing and
                    // leaves _distribuicao as it was.
                    if (protocolo.Status_Protocolo >= 100)
                    {
                        _nfe.InfoNfe.Protocolo = protocolo;
                        _distribuicao = true;
                    }
                }
                catch
                {
                    // If the protocol cannot be built, the exception is swallowed and the document
                    // is read as not distributed. The remaining sections are still parsed.
                    _distribuicao = false;
                }
            }

            // The key extracted above is passed in here, because Identificacao stores it and
            // derives its code and check digit from it.
            setIdentificacao(infNFe, chave);
            setEmitente(infNFe);
            setDestinatario(infNFe);
            setRetirada(infNFe);
            setEntrega(infNFe);
            setAutXML(infNFe);
            setItensNFe(infNFe);
            setTotal(infNFe);
            setTransporte(infNFe);
            setCobranca(infNFe);
            setInformacaoAdicional(infNFe);
            setExportacao(infNFe);
            setPagamentos(infNFe);
            setIntermediador(infNFe);
            setRespTecnico(infNFe);

        }

        /// <summary>
        /// Builds Identificacao from the ide element. Without ide it returns at once, leaving
        /// Identificacao unassigned. Numeric codes are read as integers and cast directly to their
        /// enums, so a code with no matching enum member is stored as an unnamed enum value.
        /// </summary>
        private void setIdentificacao(XmlNode infNFe, string chave)
        {
            XmlNode node = infNFe.SelectSingleNode("./nfe:ide", _nsmgr);

            if (node == null)
            {
                return;
            }

            Utils.getElementText(node: node, nsmgr: _nsmgr, xpath: "./nfe:NotaFiscalID", value:out long notaFiscal);
            Utils.getElementText(node: node, nsmgr: _nsmgr, xpath: "./nfe:indPag", value:out int _pagamento);
            Utils.getElementText(node: node, nsmgr: _nsmgr, xpath: "./nfe:tpNF", value:out int _tpNF);
            Utils.getElementText(node: node, nsmgr: _nsmgr, xpath: "./nfe:cUF", value:out int _uf);
            Utils.getElementText(node: node, nsmgr: _nsmgr, xpath: "./nfe:tpImp", value:out int _tpImp);
            Utils.getElementText(node: node, nsmgr: _nsmgr, xpath: "./nfe:tpEmis", value:out int _tpEmis);
            Utils.getElementText(node: node, nsmgr: _nsmgr, xpath: "./nfe:tpAmb", value:out int _tpAmb);
            Utils.getElementText(node: node, nsmgr: _nsmgr, xpath: "./nfe:finNFe", value:out int _finNFe);
            Utils.getElementText(node: node, nsmgr: _nsmgr, xpath: "./nfe:procEmi", value:out int _procEmi);
            Utils.getElementText(node: node, nsmgr: _nsmgr, xpath: "./nfe:mod", value:out int _mod);
            Utils.getElementText(node: node, nsmgr: _nsmgr, xpath: "./nfe:serie", value:out int serie);
            Utils.getElementText(node: node, nsmgr: _nsmgr, xpath: "./nfe:nNF", value:out int nnf);
            Utils.getElementText(node: node, nsmgr: _nsmgr, xpath: "./nfe:cMunFG", value:out int _mun);
            Utils.getElementText(node: node, nsmgr: _nsmgr, xpath: "./nfe:indFinal", value:out int _indFinal);
            Utils.getElementText(node: node, nsmgr: _nsmgr, xpath: "./nfe:indPres", value:out int _indPresencial);
            Utils.getElementText(node: node, nsmgr: _nsmgr, xpath: "./nfe:indIntermed", value:out int _indIntermediador);
            Utils.getElementText(node: node, nsmgr: _nsmgr, xpath: "./nfe:dhEmi", value:out DateTime dhEmi);
            Utils.getElementText(node: node, nsmgr: _nsmgr, xpath: "./nfe:dhSaiEnt", value:out DateTime dhSai);


            // The version is read again from infNFe rather than taken from _versao; both come from
            // the same versao attribute. The UF code is turned into a state abbreviation by
            // Extensions.codIBGE2uf.
            _nfe.InfoNfe.Identificacao = new Identificacao(infNFe.Attributes.GetNamedItem("versao").InnerText)
            {
                NotaFiscalID = notaFiscal,
                Pgto = (eTipoPgto)_pagamento,
                Tipo = (eTipoDocumento)_tpNF,
                Uf = Extensions.codIBGE2uf(_uf),
                Formato_impressao = (eFormatoImpressao)_tpImp,
                Forma_emissao = (eFormaEmissao)_tpEmis,
                Ambiente = (eAmbiente)_tpAmb,
                Finalidade = (eFinalidade)_finNFe,
                Processo = (eProcesso)_procEmi,
                Modelo = _mod,
                Serie = serie,
                Numero = nnf,
                Emissao = dhEmi,
                Saida_entrada = dhSai,
                Codigo_Municipio = _mun,
                NatOp = Utils.getElementText(node: node, nsmgr: _nsmgr, xpath: "./nfe:natOp"),
                Chave = chave,
                Consumidor = (eConsumidorFinal)_indFinal,
                PresencaConsumidor = (ePresencaConsumidor)_indPresencial,
                Intermediador = _indIntermediador
            };

            Utils.getElementText(node: node, nsmgr: _nsmgr, xpath: "./nfe:cMunFGIBS", value:out int codMunIBSCBS);
            // The IBS/CBS municipality code is set only when it parses to a positive number.
            // Otherwise the property keeps its default from Identificacao.
            if (codMunIBSCBS > 0)
            {
                _nfe.InfoNfe.Identificacao.Codigo_Municipio_IBS_CBS = codMunIBSCBS;
            }

            //Compra Governamental
            var compraGov = node.SelectSingleNode("./nfe:gCompraGov", _nsmgr);
            // The government-purchase block is built only when gCompraGov exists. Its two type
            // codes are cast straight to the NF enums.
            if (compraGov != null)
            {
                Utils.getElementText(node: compraGov, nsmgr: _nsmgr, xpath: "./nfe:tpEnteGov", value:out int tpEnteGov);
                Utils.getElementText(node: compraGov, nsmgr: _nsmgr, xpath: "./nfe:pRedutor", value:out decimal pRedutor);
                Utils.getElementText(node: compraGov, nsmgr: _nsmgr, xpath: "./nfe:tpOperGov", value:out int tpOperGov);

                _nfe.InfoNfe.Identificacao.CompraGovernamental = new NF.CompraGovernamental
                {
                    TipoEnteGovernamental = (NF.TipoEnteGovernamental)tpEnteGov,
                    PercentualReducao = pRedutor,
                    TipoOperacaoGov = (NF.TipoOperacaoGovernamental)tpOperGov
                };
            }

            // Each NFref element adds one entry to Referencia_nfe, in document order. The list is
            // not created here, so Identificacao must supply it.
            foreach (XmlNode n in node.SelectNodes("./nfe:NFref", _nsmgr))
            {
                _nfe.InfoNfe.Identificacao.Referencia_nfe.Add(Utils.getElementText(node: n, nsmgr: _nsmgr, xpath: "./nfe:refNFe"));
            }

            // A 44-digit key ends with an eight-digit numeric code at positions 35 to 42 and a
            // single check digit at position 43. The length check keeps Substring from throwing on
            // a shorter key. Each part is stored only if it parses as an int, so a malformed key
            // leaves Codigo and Digito_Verificador unset.
            if (!string.IsNullOrEmpty(chave) && chave.Length >= 44)
            {
                if (int.TryParse(chave.Substring(35, 8), out int cod))
                {
                    _nfe.InfoNfe.Identificacao.Codigo = cod;
                }
                if (int.TryParse(chave.Substring(43), out int dv))
                {
                    _nfe.InfoNfe.Identificacao.Digito_Verificador = dv;
                }
            }
        }

        /// <summary>
        /// Builds the issuer from emit, including its enderEmit address. Without an emit element,
        /// Emitente is left unassigned.
        /// </summary>
        private void setEmitente(XmlNode infNFe)
        {
            XmlNode node = infNFe.SelectSingleNode("./nfe:emit", _nsmgr);
            if (node != null)
            {

                // The numeric codes are read before the initializer because the out-parameter
                // overload cannot be used inside an object initializer.
                Utils.getElementText(node: node, nsmgr: _nsmgr, xpath: "./nfe:enderEmit/nfe:cMun", value:out int _cmun);
                Utils.getElementText(node: node, nsmgr: _nsmgr, xpath: "./nfe:enderEmit/nfe:cPais", value:out int _pais);
                Utils.getElementText(node: node, nsmgr: _nsmgr, xpath: "./nfe:CRT", value:out int _crt);

                _nfe.InfoNfe.Emitente =
                    new Emitente
                    {
                        Cnpj = Utils.getElementText(node: node, nsmgr: _nsmgr, xpath: "./nfe:CNPJ"),
                        Cpf = Utils.getElementText(node: node, nsmgr: _nsmgr, xpath: "./nfe:CPF"),
                        Nome = Utils.getElementText(node: node, nsmgr: _nsmgr, xpath: "./nfe:xNome"),
                        Fantasia = Utils.getElementText(node: node, nsmgr: _nsmgr, xpath: "./nfe:xFant"),
                        IE = Utils.getElementText(node: node, nsmgr: _nsmgr, xpath: "./nfe:IE"),
                        CRT = _crt,
                        Endereco =
                            new Endereco
                            {
                                Logradouro = Utils.getElementText(node: node, nsmgr: _nsmgr, xpath: "./nfe:enderEmit/nfe:xLgr"),
                                Numero = Utils.getElementText(node: node, nsmgr: _nsmgr, xpath: "./nfe:enderEmit/nfe:nro"),
                                Bairro = Utils.getElementText(node: node, nsmgr: _nsmgr, xpath: "./nfe:enderEmit/nfe:xBairro"),
                                Codigo_municipio = _cmun,
                                Municipio = Utils.getElementText(node: node, nsmgr: _nsmgr, xpath: "./nfe:enderEmit/nfe:xMun"),
                                Uf = Utils.getElementText(node: node, nsmgr: _nsmgr, xpath: "./nfe:enderEmit/nfe:UF"),
                                Cep = Utils.getElementText(node: node, nsmgr: _nsmgr, xpath: "./nfe:enderEmit/nfe:CEP"),
                                Codigo_pais = _pais,
                                Pais = Utils.getElementText(node: node, nsmgr: _nsmgr, xpath: "./nfe:enderEmit/nfe:xPais"),
                                Fone = Utils.getElementText(node: node, nsmgr: _nsmgr, xpath: "./nfe:enderEmit/nfe:fone")
                            }
                    };
            }
        }

        /// <summary>
        /// Builds the recipient from dest and enderDest, following the same pattern as setEmitente
        /// plus the recipient-only fields (email, foreign ID, IM and IE indicator). Without a dest
        /// element, Destinatario is left unassigned.
        /// </summary>
        private void setDestinatario(XmlNode infNFe)
        {
            XmlNode node = infNFe.SelectSingleNode("./nfe:dest", _nsmgr);
            if (node != null)
            {
                Utils.getElementText(node: node, nsmgr: _nsmgr, xpath: "./nfe:enderDest/nfe:cMun", value:out int _cmun);
                Utils.getElementText(node: node, nsmgr: _nsmgr, xpath: "./nfe:enderDest/nfe:cPais", value:out int _pais);

                _nfe.InfoNfe.Destinatario =
                    new Destinatario
                    {
                        Cnpj = Utils.getElementText(node: node, nsmgr: _nsmgr, xpath: "./nfe:CNPJ"),
                        Cpf = Utils.getElementText(node: node, nsmgr: _nsmgr, xpath: "./nfe:CPF"),
                        Nome = Utils.getElementText(node: node, nsmgr: _nsmgr, xpath: "./nfe:xNome"),
                        Fantasia = Utils.getElementText(node: node, nsmgr: _nsmgr, xpath: "./nfe:xFant"),
                        IE = Utils.getElementText(node: node, nsmgr: _nsmgr, xpath: "./nfe:IE"),
                        Email = Utils.getElementText(node: node, nsmgr: _nsmgr, xpath: "./nfe:email"),
                        IdEstrangeiro = Utils.getElementText(node: node, nsmgr: _nsmgr, xpath: "./nfe:idEstrangeiro"),
                        IM = Utils.getElementText(node: node, nsmgr: _nsmgr, xpath: "./nfe:IM"),
                        IndicadorIE = int.Parse(Utils.getElementText(node: node, nsmgr: _nsmgr, xpath: "./nfe:indIEDest")),
                        Endereco = new Endereco
                        {
                            Logradouro = Utils.getElementText(node: node, nsmgr: _nsmgr, xpath: "./nfe:enderDest/nfe:xLgr"),
                            Numero = Utils.getElementText(node: node, nsmgr: _nsmgr, xpath: "./nfe:enderDest/nfe:nro"),
                            Bairro = Utils.getElementText(node: node, nsmgr: _nsmgr, xpath: "./nfe:enderDest/nfe:xBairro"),
                            Codigo_municipio = _cmun,
                            Municipio = Utils.getElementText(node: node, nsmgr: _nsmgr, xpath: "./nfe:enderDest/nfe:xMun"),
                            Uf = Utils.getElementText(node: node, nsmgr: _nsmgr, xpath: "./nfe:enderDest/nfe:UF"),
                            Cep = Utils.getElementText(node: node, nsmgr: _nsmgr, xpath: "./nfe:enderDest/nfe:CEP"),
                            Codigo_pais = _pais,
                            Pais = Utils.getElementText(node: node, nsmgr: _nsmgr, xpath: "./nfe:enderDest/nfe:xPais"),
                            Fone = Utils.getElementText(node: node, nsmgr: _nsmgr, xpath: "./nfe:enderDest/nfe:fone")
                        }
                    };

                // An empty street number is replaced with S/N, so the recipient address never
                // carries a blank number.
                if (_nfe.InfoNfe.Destinatario.Endereco.Numero == "")
                {
                    _nfe.InfoNfe.Destinatario.Endereco.Numero = "S/N";
                }
            }
        }

        /// <summary>
        /// Builds one AutXML entry per autXML element, in document order. An entry with a CNPJ is
        /// marked J. Otherwise the CPF is used and the entry is marked F, even if the CPF text is
        /// also empty.
        /// </summary>
        private void setAutXML(XmlNode infNFe)
        {
            XmlNodeList autXMLNodeList = infNFe.SelectNodes("./nfe:autXML", _nsmgr);
            if (autXMLNodeList != null)
            {
                _nfe.InfoNfe.AutXML = new List<NF.AutXML>();
                foreach (XmlNode node in autXMLNodeList)
                {
                    var autXML = new NF.AutXML();

                    if (Utils.getElementText(node: node, nsmgr: _nsmgr, xpath: "./nfe:CNPJ") != "")
                    {
                        autXML.Documento = Utils.getElementText(node: node, nsmgr: _nsmgr, xpath: "./nfe:CNPJ");
                        autXML.Tipo = "J";
                    }
                    else
                    {
                        autXML.Documento = Utils.getElementText(node: node, nsmgr: _nsmgr, xpath: "./nfe:CPF");
                        autXML.Tipo = "F";
                    }
                    _nfe.InfoNfe.AutXML.Add(autXML);
                }
            }
        }

        /// <summary>
        /// Builds the pickup location from retirada. setEntrega reads the same fields into a second
        /// Local.
        /// </summary>
        private void setRetirada(XmlNode infNFe)
        {
            XmlNode node = infNFe.SelectSingleNode("./nfe:retirada", _nsmgr);
            if (node != null)
            {
                Utils.getElementText(node: node, nsmgr: _nsmgr, xpath: "./nfe:cMun", value:out int _cmun);
                _nfe.InfoNfe.Retirada =
                    new Local
                    {
                        Cnpj = Utils.getElementText(node: node, nsmgr: _nsmgr, xpath: "./nfe:CNPJ"),
                        CPF = Utils.getElementText(node: node, nsmgr: _nsmgr, xpath: "./nfe:CPF"),
                        Logradouro = Utils.getElementText(node: node, nsmgr: _nsmgr, xpath: "./nfe:xLgr"),
                        Numero = Utils.getElementText(node: node, nsmgr: _nsmgr, xpath: "./nfe:nro"),
                        Bairro = Utils.getElementText(node: node, nsmgr: _nsmgr, xpath: "./nfe:xBairro"),
                        Codigo_municipio = _cmun,
                        Municipio = Utils.getElementText(node: node, nsmgr: _nsmgr, xpath: "./nfe:xMun"),
                        Uf = Utils.getElementText(node: node, nsmgr: _nsmgr, xpath: "./nfe:UF"),
                    };
            }
        }

        /// <summary>
        /// Builds the delivery location from entrega, with the same fields and mapping as
        /// setRetirada.
        /// </summary>
        private void setEntrega(XmlNode infNFe)
        {
            XmlNode node = infNFe.SelectSingleNode("./nfe:entrega", _nsmgr);
            if (node != null)
            {
                Utils.getElementText(node: node, nsmgr: _nsmgr, xpath: "./nfe:cMun", value:out int _cmun);
                _nfe.InfoNfe.Entrega =
                    new Local
                    {
                        Cnpj = Utils.getElementText(node: node, nsmgr: _nsmgr, xpath: "./nfe:CNPJ"),
                        CPF = Utils.getElementText(node: node, nsmgr: _nsmgr, xpath: "./nfe:CPF"),
                        Logradouro = Utils.getElementText(node: node, nsmgr: _nsmgr, xpath: "./nfe:xLgr"),
                        Numero = Utils.getElementText(node: node, nsmgr: _nsmgr, xpath: "./nfe:nro"),
                        Bairro = Utils.getElementText(node: node, nsmgr: _nsmgr, xpath: "./nfe:xBairro"),
                        Codigo_municipio = _cmun,
                        Municipio = Utils.getElementText(node: node, nsmgr: _nsmgr, xpath: "./nfe:xMun"),
                        Uf = Utils.getElementText(node: node, nsmgr: _nsmgr, xpath: "./nfe:UF")
                    };
            }
        }

        /// <summary>
        /// Billing is read only when cobr/fat exists. The invoice totals come from fat, while the
        /// installments are read from the sibling dup elements under cobr. As a result,
        /// installments are ignored when fat is missing.
        /// </summary>
        private void setCobranca(XmlNode infNFe)
        {
            XmlNode node = infNFe.SelectSingleNode("./nfe:cobr/nfe:fat", _nsmgr);

            if (node != null)
            {
                Utils.getElementText(node: node, nsmgr: _nsmgr, xpath: "./nfe:vOrig", value:out decimal vorig);
                Utils.getElementText(node: node, nsmgr: _nsmgr, xpath: "./nfe:vLiq", value:out decimal vLiq);
                Utils.getElementText(node: node, nsmgr: _nsmgr, xpath: "./nfe:vDesc", value:out decimal vDesc);
                _nfe.InfoNfe.Cobranca =
                    new Cobranca
                    {
                        Numero = Utils.getElementText(node: node, nsmgr: _nsmgr, xpath: "./nfe:nFat"),
                        Desconto = vDesc,
                        Valor_Bruto = vorig,
                        Valor_Liquido = vLiq
                    };
                // One Duplicata is added per dup element, in document order. The installment list
                // is created whenever fat exists, even if it stays empty.
                XmlNodeList duplicatas = infNFe.SelectNodes("./nfe:cobr/nfe:dup", _nsmgr);
                if (duplicatas != null)
                {
                    _nfe.InfoNfe.Cobranca.Duplicatas = new List<Duplicata>();

                    foreach (XmlNode n in duplicatas)
                    {
                        Utils.getElementText(node: n, nsmgr: _nsmgr, xpath: "./nfe:dVenc", value:out DateTime dvenc);
                        Utils.getElementText(node: n, nsmgr: _nsmgr, xpath: "./nfe:vDup", value:out decimal vDup);
                        var dup = new Duplicata
                        {
                            Numero = Utils.getElementText(node: n, nsmgr: _nsmgr, xpath: "./nfe:nDup"),
                            Vencimento = dvenc,
                            Valor = vDup
                        };

                        _nfe.InfoNfe.Cobranca.Duplicatas.Add(dup);
                    }
                }
            }
        }

        /// <summary>
        /// Builds one Pagamentos entry per detPag element. Without pag, or without any detPag, it
        /// returns before creating the list, so Pagamentos keeps whatever it held before.
        /// </summary>
        private void setPagamentos(XmlNode infNFe)
        {
            XmlNode pagNode = infNFe.SelectSingleNode("./nfe:pag", _nsmgr);

            if (pagNode == null)
            {
                return;
            }

            decimal troco = 0;
            // Change (vTroco) belongs to the whole pag group, so it is read once here and then
            // copied into every payment entry.
            Utils.getElementText(node: pagNode, nsmgr: _nsmgr, xpath: "./nfe:vTroco", value:out troco);

            XmlNodeList detPagNodes = pagNode.SelectNodes("./nfe:detPag", _nsmgr);

            if (detPagNodes == null || detPagNodes.Count == 0)
            {
                return;
            }

            _nfe.InfoNfe.Pagamentos = new List<NF.Pagamentos>();

            foreach (XmlNode n in detPagNodes)
            {
                string indicadorForma = Utils.getElementText(node: n, nsmgr: _nsmgr, xpath: "./nfe:indPag");
                string tipoPagamento = Utils.getElementText(node: n, nsmgr: _nsmgr, xpath: "./nfe:tPag");
                string descPagamento = Utils.getElementText(node: n, nsmgr: _nsmgr, xpath: "./nfe:xPag");
                Utils.getElementText(node: n, nsmgr: _nsmgr, xpath: "./nfe:vPag", value:out decimal valor);

                XmlNode cardNode = n.SelectSingleNode("./nfe:card", _nsmgr);
                // Card fields start as null rather than empty strings, so a payment without a card
                // block can be told apart from one whose card fields are blank.
                string tpIntegracao = null, cnpj = null, bandeira = null, cAut = null, cnpjReceb = null, idTerm = null;

                if (cardNode != null)
                {
                    tpIntegracao = Utils.getElementText(node: cardNode, nsmgr: _nsmgr, xpath: "./nfe:tpIntegra");
                    cnpj = Utils.getElementText(node: cardNode, nsmgr: _nsmgr, xpath: "./nfe:CNPJ");
                    bandeira = Utils.getElementText(node: cardNode, nsmgr: _nsmgr, xpath: "./nfe:tBand");
                    cAut = Utils.getElementText(node: cardNode, nsmgr: _nsmgr, xpath: "./nfe:cAut");
                    cnpjReceb = Utils.getElementText(node: cardNode, nsmgr: _nsmgr, xpath: "./nfe:CNPJReceb");
                    idTerm = Utils.getElementText(node: cardNode, nsmgr: _nsmgr, xpath: "./nfe:idTermPag");
                }

                var pagItem = new NF.Pagamentos
                {
                    IndicadorFormaPagamento = indicadorForma,
                    MeioPagamento = tipoPagamento,
                    ValorPagamento = valor,
                    Descricao = descPagamento,
                    TipoIntegracaoTEF_POS = tpIntegracao,
                    CnpjOperadora = cnpj,
                    BandeiraOperadora = bandeira,
                    NumeroOperacao = cAut,
                    Troco = troco > 0 ? troco : null,
                    CnpjBeneficiario = cnpjReceb,
                    IdentificacaoTerminalPagamento = idTerm
                };

                _nfe.InfoNfe.Pagamentos.Add(pagItem);
            }
        }

        /// <summary>
        /// Builds one ItemNFe per det element, in document order. Each tax group is handed to its
        /// own reader only when that group exists, and properties for missing groups stay
        /// unassigned.
        /// </summary>
        private void setItensNFe(XmlNode infNFe)
        {
            XmlNodeList itemNodes = infNFe.SelectNodes("./nfe:det", _nsmgr);

            if (itemNodes != null)
            {

                _nfe.InfoNfe.Produtos = new List<ItemNFe>();

                foreach (XmlNode node in itemNodes)
                {
                    var item = new ItemNFe();

                    if (node.SelectSingleNode("./nfe:prod", _nsmgr) != null)
                    {
                        // The product part is read first, because the total-tax value below is
                        // written onto item.Produto.
                        item.Produto = setProduto(node);
                    }

                    if (node.SelectNodes("./nfe:imposto/nfe:vTotTrib", _nsmgr) != null)
                    {
                        Utils.getElementText(node: node, nsmgr: _nsmgr, xpath: "./nfe:imposto/nfe:vTotTrib", value:out decimal vTotTrib);
                        item.Produto.TotTrib = vTotTrib;
                    }

                    if (node.SelectSingleNode("./nfe:imposto/nfe:ICMS", _nsmgr) != null)
                    {
                        item.ICMS = setICMS(node);
                    }

                    if (node.SelectSingleNode("./nfe:imposto/nfe:ICMSUFDest", _nsmgr) != null)
                    {
                        item.ICMSInter = setICMSICMSINTERESTAUAL(node);
                    }

                    if (node.SelectSingleNode("./nfe:imposto/nfe:IPI", _nsmgr) != null)
                    {
                        item.IPI = setIPI(node);
                    }

                    if (node.SelectSingleNode("./nfe:imposto/nfe:II", _nsmgr) != null)
                    {
                        item.II = setII(node);
                    }

                    if (node.SelectSingleNode("./nfe:imposto/nfe:PIS", _nsmgr) != null)
                    {
                        item.PIS = setPIS(node);
                    }

                    if (node.SelectSingleNode("./nfe:imposto/nfe:PISST", _nsmgr) != null)
                    {
                        item.PIS_ST = setPISST(node);
                    }

                    if (node.SelectSingleNode("./nfe:imposto/nfe:COFINS", _nsmgr) != null)
                    {
                        item.COFINS = setCOFINS(node);
                    }

                    if (node.SelectSingleNode("./nfe:imposto/nfe:COFINSST", _nsmgr) != null)
                    {
                        item.COFINS_ST = setCOFINSST(node);
                    }

                    if (node.SelectSingleNode("./nfe:imposto/nfe:ISSQN", _nsmgr) != null)
                    {
                        item.ISSQN = setISSQN(node);
                    }

                    // Additional item information is always created, even when infAdProd is
                    // missing.
                    item.Informacao_Adic = new InformacoesAdicionaisProd();

                    item.Informacao_Adic.Informacoes = Utils.getElementText(node: node, nsmgr: _nsmgr, xpath: "./nfe:infAdProd");

                    // pDevol is stored whenever impostoDevol exists. The returned IPI value is
                    // read only when its own element is present as well.
                    if (node.SelectSingleNode("./nfe:impostoDevol", _nsmgr) != null)
                    {
                        Utils.getElementText(node: node, nsmgr: _nsmgr, xpath: "./nfe:impostoDevol/nfe:pDevol", value:out decimal _pDevol);
                        item.Percentual_IPI_Devolvido = _pDevol;
                        if (node.SelectSingleNode("./nfe:impostoDevol/nfe:IPI/nfe:vIPIDevol", _nsmgr) != null)
                        {
                            Utils.getElementText(node: node, nsmgr: _nsmgr, xpath: "./nfe:impostoDevol/nfe:IPI/nfe:vIPIDevol", value:out decimal _vIPIDevol);
                            item.Valor_IPI_Devolvido = _vIPIDevol;
                        }
                    }

                    // IBS/CBS/IS Parsing
                    var impNode = node.SelectSingleNode("./nfe:imposto", _nsmgr);
                    // setIS and setIBSCBS both receive the imposto node itself, not the det node
                    // that the other tax readers take.
                    if (impNode != null)
                    {
                        item.IS = setIS(impNode);
                        item.IBSCBS = setIBSCBS(impNode);
                    }


                    _nfe.InfoNfe.Produtos.Add(item);
                }
            }
        }

        /// <summary>
        /// Replaces Totais with a new Total whenever a total element exists. Each subgroup is read
        /// only when present. Without a total element, Totais is left as it was.
        /// </summary>
        private void setTotal(XmlNode infNFe)
        {
            XmlNode totalNode = infNFe.SelectSingleNode("./nfe:total", _nsmgr);
            if (totalNode != null)
            {
                _nfe.InfoNfe.Totais = new Total();

                // setICMSTot, setISSTot and setRetTrib receive the total node itself and pick out
                // their own subgroup.
                if (totalNode.SelectSingleNode("./nfe:ICMSTot", _nsmgr) != null)
                {
                    setICMSTot(totalNode);
                }

                if (totalNode.SelectSingleNode("./nfe:ISSQNtot", _nsmgr) != null)
                {
                    setISSTot(totalNode);
                }

                if (totalNode.SelectSingleNode("./nfe:retTrib", _nsmgr) != null)
                {
                    setRetTrib(totalNode);
                }

                if (totalNode.SelectSingleNode("./nfe:ISTot", _nsmgr) != null)
                {
                    // The IS total is read directly from ISTot/vIS rather than through a separate
                    // reader.
                    Utils.getElementText(node: totalNode, nsmgr: _nsmgr, xpath: "./nfe:ISTot/nfe:vIS", value:out decimal _vis);
                    _nfe.InfoNfe.Totais.ISTot = _vis;
                }

                if (totalNode.SelectSingleNode("./nfe:IBSCBSTot", _nsmgr) != null)
                {
                    _nfe.InfoNfe.Totais.IBSCBSTot = setIBSCBSTot(totalNode);
                }

                // vNFTot is read only when the element exists, so documents without it keep the
                // default value in Totais.
                if (totalNode.SelectSingleNode("./nfe:vNFTot", _nsmgr) != null)
                {
                    Utils.getElementText(node: totalNode, nsmgr: _nsmgr, xpath: "./nfe:vNFTot", value:out decimal _vNFTot);
                    _nfe.InfoNfe.Totais.vNFTot = _vNFTot;
                }

            }
        }
    }
}
