/*
 * Builds the XML body of an NF-e/NFC-e with System.Xml. nfeSerialize creates the NFe root, and
 * getInfoNFe fills infNFe by calling one builder per group in a fixed order; that order sets the
 * order of the child elements. Each builder reads the shared _nfe model and the _versao string,
 * creates its element on the same XmlDocument, and either attaches it at once or only once it has
 * children. The finished document goes to _document, signed over infNFe when _certificate is set.
 * getIdentificacao sets _criaInfIntermed before getIntermediador runs in the same pass.
 */
using NFModelo5565_lib.NF;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using SyriVia;
using SyriVia.Classes;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using NFModelo5565_lib.SEFAZ;
using System.Globalization;
using System.Security.AccessControl;
using SyriVia.Classes.Funcoes;

namespace NFModelo5565_lib.SEFAZ
{
    public partial class NFeSerializer
    {
        /// <summary>
        /// Writes the ICMSTot totals group under node, in layout order. vFCP, vFCPST, vFCPSTRet,
        /// the monophasic pairs and vIPIDevol are emitted only when _versao is exactly "4.00".
        /// Under "3.10" they are left out entirely, not written as zero.
        /// </summary>
        private void getICMSTotal(XmlDocument doc, XmlNode node, ICMSTotal icms)
        {

            // The element is attached to node before it is filled. Children added to it afterwards
            // still appear in the output.
            XmlElement tot = doc.CreateElement("ICMSTot");
            node.AppendChild(tot);
            Utils.insertXmlElement(doc, tot, "vBC", Extensions.dec2str(icms.Base_Calculo, 2, true));
            Utils.insertXmlElement(doc, tot, "vICMS", Extensions.dec2str(icms.Valor_ICMS, 2, true));
            Utils.insertXmlElement(doc, tot, "vICMSDeson", Extensions.dec2str(icms.ICMSDeson, 2, true));
            // These three FCP/UF-share values go through insertIfNotEmpty with a false third
            // argument, unlike the neighbouring fields. They take a different path from the fields
            // written with insertXmlElement.
            Utils.insertIfNotEmpty(doc, tot, "vFCPUFDest", Extensions.dec2str(icms.Valor_ICMS_FCP_UF_Destino, 2, false));
            Utils.insertIfNotEmpty(doc, tot, "vICMSUFDest", Extensions.dec2str(icms.Valor_ICMS_UF_Destino, 2, false));
            Utils.insertIfNotEmpty(doc, tot, "vICMSUFRemet", Extensions.dec2str(icms.Valor_ICMS_UF_Remetente, 2, false));
            if (_versao == "4.00")
                Utils.insertXmlElement(doc, tot, "vFCP", Extensions.dec2str(icms.Valor_FCP, 2, true));
            Utils.insertXmlElement(doc, tot, "vBCST", Extensions.dec2str(icms.Base_Calculo_ST, 2, true));
            Utils.insertXmlElement(doc, tot, "vST", Extensions.dec2str(icms.Valor_ST, 2, true));
            if (_versao == "4.00")
            {
                Utils.insertXmlElement(doc, tot, "vFCPST", Extensions.dec2str(icms.Valor_FCP_ST, 2, true));
                Utils.insertXmlElement(doc, tot, "vFCPSTRet", Extensions.dec2str(icms.Valor_FCP_Ret, 2, true));
                // Each monophasic pair is written as a unit when either of its two values is
                // positive. For example, quantity 0 and value 12.5 still emits both qBCMono and
                // vICMSMono. If both are zero or negative, neither tag appears.
                if (icms.Qtd_Tributada_BC_Mono > 0 || icms.Valor_Tributado_BC_Mono > 0)
                {
                    Utils.insertXmlElement(doc, tot, "qBCMono", Extensions.dec2str(icms.Qtd_Tributada_BC_Mono, 2, true));
                    Utils.insertXmlElement(doc, tot, "vICMSMono", Extensions.dec2str(icms.Valor_Tributado_BC_Mono, 2, true));
                }
                if (icms.Qtd_Tributada_BC_Mono_Reten > 0 || icms.Valor_Tributado_BC_Mono_Reten > 0)
                {
                    Utils.insertXmlElement(doc, tot, "qBCMonoReten", Extensions.dec2str(icms.Qtd_Tributada_BC_Mono_Reten, 2, true));
                    Utils.insertXmlElement(doc, tot, "vICMSMonoReten", Extensions.dec2str(icms.Valor_Tributado_BC_Mono_Reten, 2, true));
                }
                if (icms.Qtd_Tributada_BC_Mono_Retido > 0 || icms.Valor_Tributado_BC_Mono_Retido > 0)
                {
                    Utils.insertXmlElement(doc, tot, "qBCMonoRet", Extensions.dec2str(icms.Qtd_Tributada_BC_Mono_Retido, 2, true));
                    Utils.insertXmlElement(doc, tot, "vICMSMonoRet", Extensions.dec2str(icms.Valor_Tributado_BC_Mono_Retido, 2, true));
                }
            }

            Utils.insertXmlElement(doc, tot, "vProd", Extensions.dec2str(icms.Total_Produtos_Servicos, 2, true));
            Utils.insertXmlElement(doc, tot, "vFrete", Extensions.dec2str(icms.Frete, 2, true));
            Utils.insertXmlElement(doc, tot, "vSeg", Extensions.dec2str(icms.Seguro, 2, true));
            Utils.insertXmlElement(doc, tot, "vDesc", Extensions.dec2str(icms.Desconto, 2, true));
            Utils.insertXmlElement(doc, tot, "vII", Extensions.dec2str(icms.Imposto_Importacao, 2, true));
            Utils.insertXmlElement(doc, tot, "vIPI", Extensions.dec2str(icms.IPI, 2, true));
            if (_versao == "4.00")
                Utils.insertXmlElement(doc, tot, "vIPIDevol", Extensions.dec2str(icms.Valor_IPI_Devolvido, 2, true));
            Utils.insertXmlElement(doc, tot, "vPIS", Extensions.dec2str(icms.PIS, 2, true));
            Utils.insertXmlElement(doc, tot, "vCOFINS", Extensions.dec2str(icms.COFINS, 2, true));
            Utils.insertXmlElement(doc, tot, "vOutro", Extensions.dec2str(icms.Outro, 2, true));
            Utils.insertXmlElement(doc, tot, "vNF", Extensions.dec2str(icms.Total_NF, 2, true));
            // vTotTrib is written when the total is positive, or whenever there is no certificate.
            // An unsigned document therefore carries the tag even with a zero total.
            if (icms.TotTrib > 0 || _certificate == null)
                Utils.insertXmlElement(doc, tot, "vTotTrib", Extensions.dec2str(icms.TotTrib, 2, true));
        }
        /// <summary>
        /// Writes the ISSQNtot group and attaches it to node before filling it, so the group is
        /// present even if every optional field is skipped. The first three values use
        /// insertXmlElement. The rest, including dCompet and cRegTrib, use insertIfNotEmpty.
        /// </summary>
        private void getISSQNTotal(XmlDocument doc, XmlNode node, ISSQNTotal iss)
        {

            XmlElement tot = doc.CreateElement("ISSQNtot");
            Utils.appendChild(doc, node, tot);
            Utils.insertXmlElement(doc, tot, "vServ", Extensions.dec2str(iss.Servico));
            Utils.insertXmlElement(doc, tot, "vBC", Extensions.dec2str(iss.Base_Calculo));
            Utils.insertXmlElement(doc, tot, "vISS", Extensions.dec2str(iss.ISS));
            Utils.insertIfNotEmpty(doc, tot, "vPIS", Extensions.dec2str(iss.PIS));
            Utils.insertIfNotEmpty(doc, tot, "vCOFINS", Extensions.dec2str(iss.COFINS));
            // Formatting a date with "yyyy-MM-dd" never yields an empty string, so the empty check
            // cannot drop this value.
            Utils.insertIfNotEmpty(doc, tot, "dCompet", iss.Data_prestacao.ToString("yyyy-MM-dd"));
            Utils.insertIfNotEmpty(doc, tot, "vDeducao", Extensions.dec2str(iss.Deducao));
            Utils.insertIfNotEmpty(doc, tot, "vOutro", Extensions.dec2str(iss.Outro));
            Utils.insertIfNotEmpty(doc, tot, "vDescIncond", Extensions.dec2str(iss.Descincond));
            Utils.insertIfNotEmpty(doc, tot, "vDescCond", Extensions.dec2str(iss.Desccond));
            Utils.insertIfNotEmpty(doc, tot, "vISSRet", Extensions.dec2str(iss.Issret));
            Utils.insertIfNotEmpty(doc, tot, "cRegTrib", iss.Regtrib.ToString());
        }
        /// <summary>
        /// Builds retTrib detached from the tree and attaches it only if at least one retention
        /// value produced a child. A note with no federal retentions gets no empty retTrib element.
        /// </summary>
        private void getRetencoes(XmlDocument doc, XmlNode node, RetencoesTrib ret)
        {
            XmlElement tot = doc.CreateElement("retTrib");
            Utils.insertIfNotEmpty(doc, tot, "vRetPIS", Extensions.dec2str(ret.PIS));
            Utils.insertIfNotEmpty(doc, tot, "vRetCOFINS", Extensions.dec2str(ret.COFINS));
            Utils.insertIfNotEmpty(doc, tot, "vRetCSLL", Extensions.dec2str(ret.CSLL));
            Utils.insertIfNotEmpty(doc, tot, "vBCIRRF", Extensions.dec2str(ret.Base_Calculo_IRRF));
            Utils.insertIfNotEmpty(doc, tot, "vIRRF", Extensions.dec2str(ret.IRRF));
            Utils.insertIfNotEmpty(doc, tot, "vBCRetPrev", Extensions.dec2str(ret.Base_INSS));
            Utils.insertIfNotEmpty(doc, tot, "vRetPrev", Extensions.dec2str(ret.INSS));
            if (tot.ChildNodes.Count > 0)
                Utils.appendChild(doc, node, tot);
        }
        /// <summary>
        /// Unlike the retention groups, transporta is attached before it is filled. It stays in the
        /// document even when every field is skipped.
        /// </summary>
        private void getTransportador(XmlDocument doc, XmlNode node, Transportador trans)
        {
            XmlElement tot = doc.CreateElement("transporta");
            Utils.appendChild(doc, node, tot);
            Utils.insertIfNotEmpty(doc, tot, "CNPJ", SyriVia.Utils.NormalizarDocumentoAlfanumerico(trans.CNPJ));
            Utils.insertIfNotEmpty(doc, tot, "CPF", trans.CPF);
            Utils.insertIfNotEmpty(doc, tot, "xNome", trans.Nome);
            Utils.insertIfNotEmpty(doc, tot, "IE", trans.IE);
            Utils.insertIfNotEmpty(doc, tot, "xEnder", trans.Endereco);
            Utils.insertIfNotEmpty(doc, tot, "xMun", trans.Municipio);
            Utils.insertIfNotEmpty(doc, tot, "UF", trans.UF);
        }
        /// <summary>
        /// Overload for transport retention: same detached build and attach-only-if-non-empty
        /// pattern as the RetencoesTrib version. It is chosen by the argument's type.
        /// </summary>
        private void getRetencoes(XmlDocument doc, XmlNode node, RetencaoTransp ret)
        {
            XmlElement tot = doc.CreateElement("retTransp");
            Utils.insertIfNotEmpty(doc, tot, "vServ", Extensions.dec2str(ret.Servico));
            Utils.insertIfNotEmpty(doc, tot, "vBCRet", Extensions.dec2str(ret.Base_ICMS));
            Utils.insertIfNotEmpty(doc, tot, "pICMSRet", Extensions.dec2str(ret.Aliquota_ICMS));
            Utils.insertIfNotEmpty(doc, tot, "vICMSRet", Extensions.dec2str(ret.ICMS));
            Utils.insertIfNotEmpty(doc, tot, "CFOP", ret.CFOP);
            // cMunFG is written only for codes above 999999, meaning seven digits or more. A code
            // of 0 or a shorter value adds no tag.
            if (ret.Codigo_Municipio > 999999)
                Utils.insertIfNotEmpty(doc, tot, "cMunFG", ret.Codigo_Municipio.ToString());
            if (tot.ChildNodes.Count > 0)
                Utils.appendChild(doc, node, tot);
        }
        /// <summary>
        /// Writes placa, UF and RNTC directly into the caller's element rather than a new one. This
        /// lets veicTransp and reboque share it; both pass their object here as a VeiculosTransp.
        /// </summary>
        private void getVeiculos(XmlDocument doc, XmlNode node, VeiculosTransp veic)
        {
            Utils.insertIfNotEmpty(doc, node, "placa", veic.Placa);
            Utils.insertIfNotEmpty(doc, node, "UF", veic.UF);
            Utils.insertIfNotEmpty(doc, node, "RNTC", veic.RNTC);
        }
        /// <summary>
        /// veicTransp is attached only if getVeiculos added at least one child.
        /// </summary>
        private void getVeiculoTransp(XmlDocument doc, XmlNode node, VeiculoTransp veic)
        {
            XmlElement tot = doc.CreateElement("veicTransp");
            getVeiculos(doc, tot, veic);
            if (tot.ChildNodes.Count > 0)
                Utils.appendChild(doc, node, tot);
        }
        /// <summary>
        /// Same pattern as getVeiculoTransp, under a reboque element.
        /// </summary>
        private void getReboque(XmlDocument doc, XmlNode node, Reboque reboque)
        {
            XmlElement tot = doc.CreateElement("reboque");
            getVeiculos(doc, tot, reboque);
            if (tot.ChildNodes.Count > 0)
                Utils.appendChild(doc, node, tot);
        }
        /// <summary>
        /// Builds one vol element detached, then attaches it only if something was written. qVol is
        /// skipped for zero or negative quantities. The weights go through dec2str with 3 as its
        /// second argument, unlike the 2 used for money totals.
        /// </summary>
        private void getVolume(XmlDocument doc, XmlNode node, Volume vol)
        {
            XmlElement tot = doc.CreateElement("vol");
            if (vol.Quantidade > 0)
                Utils.insertIfNotEmpty(doc, tot, "qVol", vol.Quantidade.ToString());
            Utils.insertIfNotEmpty(doc, tot, "esp", vol.Especie);
            Utils.insertIfNotEmpty(doc, tot, "marca", vol.Marca);
            Utils.insertIfNotEmpty(doc, tot, "nVol", vol.Numeracao);
            Utils.insertIfNotEmpty(doc, tot, "pesoL", Extensions.dec2str(vol.Peso_Liquido, 3, false));
            Utils.insertIfNotEmpty(doc, tot, "pesoB", Extensions.dec2str(vol.Peso_Bruto, 3, false));
            // One lacres per seal, as the layout has it; a blank seal still gets its lacres.
            if (vol.Lacres.Count > 0)
            {
                foreach (string val in vol.Lacres)
                {
                    XmlElement lacres = doc.CreateElement("lacres");
                    tot.AppendChild(lacres);
                    Utils.insertIfNotEmpty(doc, lacres, "nLacre", val);
                }
            }
            // A volume whose only content is lacres still counts as non-empty here, because each
            // lacres element is a child of vol.
            if (tot.ChildNodes.Count > 0)
                Utils.appendChild(doc, node, tot);
        }

        /// <summary>
        /// Entry point of the serialization: builds the whole document, then chooses between
        /// signing and re-encoding. With a certificate, the XML text is handed to
        /// CertLib.AssinadorXmlFiscal.AssinarOuFalhar to sign the infNFe element, and its result
        /// becomes _document. Without one, the unsigned document is kept.
        /// </summary>
        private void nfeSerialize()
        {

            XmlDocument doc = new XmlDocument();
            doc.PreserveWhitespace = false;
            // The declaration is appended before the root so it is the first node of the document.
            XmlDeclaration dec = doc.CreateXmlDeclaration("1.0", "utf-8", null);
            XmlElement root = doc.CreateElement("NFe");
            // The namespace is set as a plain xmlns attribute on an element created without a
            // namespace.
            root.SetAttribute("xmlns", "http://www.portalfiscal.inf.br/nfe");

            doc.AppendChild(dec);
            doc.AppendChild(root);
            // The whole infNFe tree must be complete before signing, since the signature is
            // computed over the text taken from doc.InnerXml.
            getInfoNFe(doc, root);

            if (_certificate != null)
            {
                // For issuer UF "MT" only, the text is first passed through a byte round trip. It
                // is encoded with ISO-8859-8, the bytes are read back as UTF-8, and the result is
                // reloaded into a fresh document. Characters that code page cannot represent are
                // replaced during encoding. Non-ASCII bytes that are not valid UTF-8 become
                // replacement characters on decoding.
                if (_nfe.InfoNfe.Identificacao.Uf != "MT")
                {
                    _document = CertLib.AssinadorXmlFiscal.AssinarOuFalhar(doc.InnerXml, "infNFe", _certificate, "NF-e/NFC-e 55/65");
                }
                else
                {
                    XmlDocument doc2 = new XmlDocument();
                    doc2.PreserveWhitespace = false;
                    string content = doc.InnerXml;
                    var bytes = Encoding.GetEncoding("ISO-8859-8").GetBytes(content);
                    var result = Encoding.UTF8.GetString(bytes);
                    doc2.LoadXml(result);
                    _document = CertLib.AssinadorXmlFiscal.AssinarOuFalhar(doc2.InnerXml, "infNFe", _certificate, "NF-e/NFC-e 55/65");
                }
            }
            else
            {
                // Same UF split as the signed branch, so an unsigned MT document goes through the
                // identical re-encoding.
                if (_nfe.InfoNfe.Identificacao.Uf != "MT")
                {
                    _document = doc;
                }
                else
                {
                    XmlDocument doc2 = new XmlDocument();
                    doc2.PreserveWhitespace = false;
                    string content = doc.InnerXml;
                    var bytes = Encoding.GetEncoding("ISO-8859-8").GetBytes(content);
                    var result = Encoding.UTF8.GetString(bytes);
                    doc2.LoadXml(result);
                    _document = doc2;
                }
            }
        }

        /// <summary>
        /// Creates infNFe with versao and Id attributes, then calls the group builders in the
        /// sequence the layout expects. Reordering these calls reorders the output elements.
        /// getIdentificacao must also run before getIntermediador, because it sets the intermediary
        /// flag.
        /// </summary>
        private void getInfoNFe(XmlDocument doc, XmlNode node)
        {
            XmlElement infNFe = doc.CreateElement("infNFe");
            XmlAttribute atrvers = doc.CreateAttribute("versao");
            XmlAttribute attrId = doc.CreateAttribute("Id");
            // The attributes are appended first and given values afterwards. They are the same
            // attribute objects, so the values set below end up in the output.
            infNFe.Attributes.Append(atrvers);
            infNFe.Attributes.Append(attrId);
            Utils.appendChild(doc, node, infNFe);
            atrvers.InnerText = _versao;
            // Id is "NFe" followed by the access key computed by calcChaveNfe from the
            // identification data and the version.
            attrId.InnerText = String.Format("NFe{0}", calcChaveNfe(_nfe.InfoNfe, _versao));
            getIdentificacao(doc, infNFe);
            getEmitente(doc, infNFe);
            getDestinatario(doc, infNFe);
            getRetirada(doc, infNFe);
            getEntrega(doc, infNFe);
            getAutXML(doc, infNFe);
            int i = 1;// sempre começa em 1
            foreach (ItemNFe item in _nfe.InfoNfe.Produtos)
            {
                // N_Item is overwritten on the model itself. Every serialization renumbers the
                // items 1, 2, 3... in list order, whatever values they held before.
                item.N_Item = i++;
                getItemNFe(doc, infNFe, item);
            }
            getTotal(doc, infNFe);
            getTransporte(doc, infNFe);
            getCobranca(doc, infNFe);
            getPagamento(doc, infNFe);
            getIntermediador(doc, infNFe);
            getInfoAdicional(doc, infNFe);
            getExporta(doc, infNFe);
            getCompra(doc, infNFe);
            getRespTec(doc, infNFe);
            getProtocolo(doc, infNFe);
        }

        /// <summary>
        /// Builds ide fully before attaching it to node. The first tag written depends on the
        /// certificate: NotaFiscalID goes in only when _certificate is null. indPag appears only
        /// under version "3.10".
        /// </summary>
        private void getIdentificacao(XmlDocument doc, XmlNode node)
        {
            XmlElement ide = doc.CreateElement("ide");
            if (_certificate == null)
                Utils.insertXmlElement(doc, ide, "NotaFiscalID", _nfe.InfoNfe.Identificacao.NotaFiscalID.ToString());
            Utils.insertXmlElement(doc, ide, "cUF", Extensions.uf2codIBGE(_nfe.InfoNfe.Identificacao.Uf));
            // The custom format pads to eight digits. For example, Codigo 1234 becomes "00001234".
            Utils.insertXmlElement(doc, ide, "cNF", _nfe.InfoNfe.Identificacao.Codigo.ToString("0#######"));
            Utils.insertXmlElement(doc, ide, "natOp", _nfe.InfoNfe.Identificacao.NatOp);
            if (_versao == "3.10")
                Utils.insertXmlElement(doc, ide, "indPag", ((int)_nfe.InfoNfe.Identificacao.Pgto).ToString());
            // Pads to two digits, so 55 stays "55" and 5 would become "05".
            Utils.insertXmlElement(doc, ide, "mod", _nfe.InfoNfe.Identificacao.Modelo.ToString("0#"));
            Utils.insertXmlElement(doc, ide, "serie", _nfe.InfoNfe.Identificacao.Serie.ToString());
            Utils.insertXmlElement(doc, ide, "nNF", _nfe.InfoNfe.Identificacao.Numero.ToString());

            Utils.insertXmlElement(doc, ide, "dhEmi",
               _nfe.InfoNfe.Identificacao.Emissao.ToString("yyyy-MM-ddTHH:mm:sszzz"));
            // dhSaiEnt is written only for dates after 2009-08-01. A default or unset date, being
            // earlier, leaves the tag out.
            if (_nfe.InfoNfe.Identificacao.Saida_entrada > DateTime.Parse("2009-08-01"))
            {
                Utils.insertXmlElement(doc, ide, "dhSaiEnt",
                     _nfe.InfoNfe.Identificacao.Saida_entrada.ToString("yyyy-MM-ddTHH:mm:sszzz"));
            }
            Utils.insertXmlElement(doc, ide, "tpNF", ((int)_nfe.InfoNfe.Identificacao.Tipo).ToString());
            int destino = 0;
            // idDest compares the emitter's and recipient's address UF. The same UF gives 1, a
            // recipient UF of "EX" gives 3, and any other pair gives 2. For example, emitter "SP"
            // with recipient "RJ" gives 2.
            if (_nfe.InfoNfe.Emitente.Endereco.Uf == _nfe.InfoNfe.Destinatario.Endereco.Uf)
                destino = 1;
            else if (_nfe.InfoNfe.Destinatario.Endereco.Uf == "EX")
                destino = 3;
            else destino = 2;
            Utils.insertXmlElement(doc, ide, "idDest", destino.ToString());

            // Padded to seven digits, so 355030 becomes "0355030".
            Utils.insertXmlElement(doc, ide, "cMunFG", _nfe.InfoNfe.Identificacao.Codigo_Municipio.ToString("0######"));

            bool cpOk = _nfe.InfoNfe.Identificacao.PresencaConsumidor == ePresencaConsumidor.Internet;
            bool destOk = _nfe.InfoNfe.Destinatario?.Endereco != null;
            bool entregaOk = _nfe.InfoNfe.Entrega != null;

            // Inserir código do município de geração do IBS/CBS
            // apenas quando não há destinatário nem entrega e o código foi informado
            if (cpOk && !destOk && !entregaOk)
            {
                if (_nfe.InfoNfe.Identificacao.Codigo_Municipio_IBS_CBS.HasValue)
                {
                    var cMunFGIBS = _nfe.InfoNfe.Identificacao.Codigo_Municipio_IBS_CBS.Value;
                    Utils.insertXmlElement(doc, ide, "cMunFGIBS", cMunFGIBS.ToString("0000000"));
                }
            }

            Utils.insertXmlElement(doc, ide, "tpImp", ((int)_nfe.InfoNfe.Identificacao.Formato_impressao).ToString());
            Utils.insertXmlElement(doc, ide, "tpEmis", ((int)_nfe.InfoNfe.Identificacao.Forma_emissao).ToString());
            Utils.insertXmlElement(doc, ide, "cDV", _nfe.InfoNfe.Identificacao.Digito_Verificador.ToString());
            Utils.insertXmlElement(doc, ide, "tpAmb", ((int)_nfe.InfoNfe.Identificacao.Ambiente).ToString());
            Utils.insertXmlElement(doc, ide, "finNFe", ((int)_nfe.InfoNfe.Identificacao.Finalidade).ToString());
            Utils.insertXmlElement(doc, ide, "indFinal", ((int)_nfe.InfoNfe.Identificacao.Consumidor).ToString());
            Utils.insertXmlElement(doc, ide, "indPres", ((int)_nfe.InfoNfe.Identificacao.PresencaConsumidor).ToString());

            // indIntermed is written only when the presence code, read as an int, is 2, 3 or 9,
            // Tipo is 1 and Finalidade is 1. In every other case _criaInfIntermed is not touched
            // here.
            if (new List<int>() { 2, 3, 9 }.Contains((int)_nfe.InfoNfe.Identificacao.PresencaConsumidor))
            {
                if (((int)_nfe.InfoNfe.Identificacao.Tipo).Equals(1))
                {
                    if (((int)_nfe.InfoNfe.Identificacao.Finalidade).Equals(1))
                    {
                        Utils.insertXmlElement(doc, ide, "indIntermed", _nfe.InfoNfe.Identificacao.Intermediador.ToString());
                        // The flag is true for any Intermediador value above 0.
                        _criaInfIntermed = _nfe.InfoNfe.Identificacao.Intermediador > 0;
                    }
                }

            }

            if(_nfe.InfoNfe.Identificacao.CompraGovernamental != null)
            {
                CompraGovernamental compraGov = _nfe.InfoNfe.Identificacao.CompraGovernamental;

                XmlElement gCompraGov = doc.CreateElement("gCompraGov");

                Utils.insertXmlElement(doc, gCompraGov, "tpEnteGov", ((int)compraGov.TipoEnteGovernamental).ToString());
                // The invariant culture keeps the dot separator, and "0.00##" gives two to four
                // decimals. For example, 12.5 becomes "12.50" and 3.14159 becomes "3.1416".
                Utils.insertXmlElement(doc, gCompraGov, "pRedutor", compraGov.PercentualReducao.ToString("0.00##", CultureInfo.InvariantCulture));
                Utils.insertXmlElement(doc, gCompraGov, "tpOperGov", ((int)compraGov.TipoOperacaoGov).ToString());

                // gCompraGov is appended after indIntermed and before procEmi, matching the order
                // of the insert calls around it.
                ide.AppendChild(gCompraGov);
            }

            Utils.insertXmlElement(doc, ide, "procEmi", ((int)_nfe.InfoNfe.Identificacao.Processo).ToString());
            Utils.insertXmlElement(doc, ide, "verProc", "0.1");

            // References are added last, so every NFref element follows verProc inside ide.
            getReferencia(doc, ide);
            node.AppendChild(ide);
        }

        /// <summary>
        /// Emits infIntermed only when CriaInfIntermed is true. That check runs after
        /// getIdentificacao in getInfoNFe.
        /// </summary>
        private void getIntermediador(XmlDocument doc, XmlNode node)
        {
            if (CriaInfIntermed)
            {
                XmlElement infI = doc.CreateElement("infIntermed");
                Utils.insertXmlElement(doc, infI, "CNPJ", SyriVia.Utils.NormalizarDocumentoAlfanumerico(_nfe.InfoNfe.Identificacao.CNPJIntermediador));
                Utils.insertXmlElement(doc, infI, "idCadIntTran", _nfe.InfoNfe.Identificacao.IDCadIntTran);
                node.AppendChild(infI);
            }
        }

        /// <summary>
        /// Writes one NFref per reference. All refNFe entries come first, followed by all refNF
        /// entries in list order. With both lists empty, ide gets no NFref.
        /// </summary>
        private void getReferencia(XmlDocument doc, XmlElement ide)
        {
            if (_nfe.InfoNfe.Identificacao.Referencia_nfe.Count > 0 ||
                _nfe.InfoNfe.Identificacao.Referencia_nf.Count > 0)
            {
                //  informações da NF-e referenciada))
                foreach (string referenciada in _nfe.InfoNfe.Identificacao.Referencia_nfe)
                {
                    XmlElement nfref = doc.CreateElement("NFref");
                    ide.AppendChild(nfref);

                    Utils.insertXmlElement(doc, nfref, "refNFe", referenciada.ToString());
                }

                //informações da NF referenciada
                //utilizado para referenciar documentos que não possuem chave de acesso
                foreach (Referencia referenciada in _nfe.InfoNfe.Identificacao.Referencia_nf)
                {
                    XmlElement nfref = doc.CreateElement("NFref");
                    ide.AppendChild(nfref);

                    XmlElement refnf = doc.CreateElement("refNF");
                    nfref.AppendChild(refnf);

                    Utils.insertXmlElement(doc, refnf, "cUF", Extensions.uf2codIBGE(referenciada.Uf));
                    // AAMM is padded to four digits, so 901 becomes "0901".
                    Utils.insertXmlElement(doc, refnf, "AAMM", referenciada.Ano_mes.ToString("0###"));
                    Utils.insertXmlElement(doc, refnf, "CNPJ", SyriVia.Utils.NormalizarDocumentoAlfanumerico(referenciada.Cnpj));
                    Utils.insertXmlElement(doc, refnf, "mod", referenciada.Modelo);
                    Utils.insertXmlElement(doc, refnf, "serie", referenciada.Serie.ToString());
                    // nNF here goes through Extensions.int2str with 9, unlike the main nNF in ide,
                    // which uses plain ToString.
                    Utils.insertXmlElement(doc, refnf, "nNF", Extensions.int2str(referenciada.Numero, 9));
                }
            }
        }

        /// <summary>
        /// The emitter's name, document and address come from getPessoa with the "enderEmit" tag.
        /// IE and CRT are then always written, and IEST, IM and CNAE go through insertIfNotEmpty.
        /// </summary>
        private void getEmitente(XmlDocument doc, XmlNode node)
        {
            XmlElement emit = doc.CreateElement("emit");
            node.AppendChild(emit);
            getPessoa(doc, emit, _nfe.InfoNfe.Emitente, "enderEmit", true);
            Utils.insertXmlElement(doc, emit, "IE", _nfe.InfoNfe.Emitente.IE);
            Utils.insertIfNotEmpty(doc, emit, "IEST", _nfe.InfoNfe.Emitente.IE_ST);
            Utils.insertIfNotEmpty(doc, emit, "IM", _nfe.InfoNfe.Emitente.IM);
            Utils.insertIfNotEmpty(doc, emit, "CNAE", _nfe.InfoNfe.Emitente.CNAE);
            Utils.insertXmlElement(doc, emit, "CRT", _nfe.InfoNfe.Emitente.CRT.ToString());
        }

        /// <summary>
        /// Builds dest through getPessoa, then chooses indIEDest. An explicit IndicadorIE is
        /// written as given. Otherwise the value is derived from the UF, the exemption flag, the IE
        /// and CNPJ, and the final-consumer indicator.
        /// </summary>
        private void getDestinatario(XmlDocument doc, XmlNode node)
        {
            XmlElement dest = doc.CreateElement("dest");
            node.AppendChild(dest);

            getPessoa(doc, dest, _nfe.InfoNfe.Destinatario, "enderDest", false);

            // Derived path, traced as an example. UF "EX" gives 9. If IE_ISENTO is set, the result
            // is 2. If IE or Cnpj is "", the result is 9 for a final consumer and 2 otherwise, and
            // no IE is written. If both are filled, the result is 9 for a final consumer and 1
            // otherwise, and IE is written in both cases.
            if (_nfe.InfoNfe.Destinatario.IndicadorIE == null)
            {
                // 1 – Contribuinte ICMS (informar a IE do destinatário)
                // 2 – Contribuinte isento de Inscrição no cadastro de Contribuintes de ICMS
                // 9 – Não Contribuinte, que pode ou não possuir Inscrição no Cadastro de Contribuintes do ICMS
                //  a Operação com o Exterior EX
                if (_nfe.InfoNfe.Destinatario.Endereco.Uf == "EX")
                {
                    Utils.insertXmlElement(doc, dest, "indIEDest", "9");
                }
                else
                {
                    if (_nfe.InfoNfe.Destinatario.IE_ISENTO)
                    {
                        Utils.insertXmlElement(doc, dest, "indIEDest", "2");
                    }
                    else
                    {
                        if (_nfe.InfoNfe.Destinatario.IE == "" || _nfe.InfoNfe.Destinatario.Cnpj == "")
                        {
                            if (_nfe.InfoNfe.Identificacao.Consumidor == eConsumidorFinal.ConsumidorFinal)
                                Utils.insertXmlElement(doc, dest, "indIEDest", "9");
                            else
                                Utils.insertXmlElement(doc, dest, "indIEDest", "2");
                        }
                        else
                        {
                            if (_nfe.InfoNfe.Identificacao.Consumidor == eConsumidorFinal.ConsumidorFinal)
                                Utils.insertXmlElement(doc, dest, "indIEDest", "9");
                            else
                                Utils.insertXmlElement(doc, dest, "indIEDest", "1");
                            Utils.insertIfNotEmpty(doc, dest, "IE", _nfe.InfoNfe.Destinatario.IE);
                        }
                    }
                }
            }
            else
            {
                Utils.insertXmlElement(doc, dest, "indIEDest", _nfe.InfoNfe.Destinatario.IndicadorIE.ToString());
                // With an explicit indicator of 2, the IE tag is left out.
                if (_nfe.InfoNfe.Destinatario.IndicadorIE != 2)
                    Utils.insertIfNotEmpty(doc, dest, "IE", _nfe.InfoNfe.Destinatario.IE);
            }

            Utils.insertIfNotEmpty(doc, dest, "ISUF", _nfe.InfoNfe.Destinatario.Suframa);
            // The recipient's IM is written only when an ISSQN total exists with a positive
            // service value.
            if (_nfe.InfoNfe.Totais.ISSQN != null && _nfe.InfoNfe.Totais.ISSQN.Servico > 0)
                Utils.insertIfNotEmpty(doc, dest, "IM", _nfe.InfoNfe.Destinatario.IM);
            Utils.insertIfNotEmpty(doc, dest, "email", _nfe.InfoNfe.Destinatario.Email);
        }

        /// <summary>
        /// Adds one autXML per authorised party. A Tipo of "J" in either case gives a CNPJ tag, and
        /// anything else gives CPF. Dots, slashes, hyphens and spaces are stripped, so "123.456-7"
        /// becomes "1234567".
        /// </summary>
        private void getAutXML(XmlDocument doc, XmlNode node)
        {
            if (_nfe.InfoNfe.AutXML != null && _nfe.InfoNfe.AutXML.Count > 0)
            {
                foreach (AutXML autXML in _nfe.InfoNfe.AutXML)
                {
                    XmlElement autxml = doc.CreateElement("autXML");
                    node.AppendChild(autxml);
                    Utils.insertXmlElement(doc, autxml, autXML.Tipo.ToUpper() == "J" ? "CNPJ" : "CPF",
                        autXML.Documento.Replace(".", "").Replace("/", "").Replace("-", "").Replace(" ", ""));
                }
            }
        }

        /// <summary>
        /// The pickup place is written through getLocal and attached only if that produced
        /// children.
        /// </summary>
        private void getRetirada(XmlDocument doc, XmlNode node)
        {
            if (_nfe.InfoNfe.Retirada != null)
            {
                XmlElement tot = doc.CreateElement("retirada");
                getLocal(doc, tot, _nfe.InfoNfe.Retirada);
                if (tot.ChildNodes.Count > 0)
                    Utils.appendChild(doc, node, tot);
            }
        }

        /// <summary>
        /// Same pattern as getRetirada, for the delivery place.
        /// </summary>
        private void getEntrega(XmlDocument doc, XmlNode node)
        {
            if (_nfe.InfoNfe.Entrega != null)
            {
                XmlElement tot = doc.CreateElement("entrega");
                getLocal(doc, tot, _nfe.InfoNfe.Entrega);
                if (tot.ChildNodes.Count > 0)
                    Utils.appendChild(doc, node, tot);
            }
        }

        /// <summary>
        /// Writes cobr only when Cobranca is set. The fat block is built the same way whether or
        /// not there are duplicates, and dup elements are added only when Duplicatas is non-null.
        /// </summary>
        private void getCobranca(XmlDocument doc, XmlNode node)
        {
            if (_nfe.InfoNfe.Cobranca != null)
            {
                XmlElement cobr = doc.CreateElement("cobr");
                if (_nfe.InfoNfe.Cobranca.Duplicatas == null)
                {
                    XmlElement fat = doc.CreateElement("fat");
                    Utils.insertXmlElement(doc, fat, "nFat", _nfe.InfoNfe.Cobranca.Numero);
                    Utils.insertXmlElement(doc, fat, "vOrig", Extensions.dec2str(_nfe.InfoNfe.Cobranca.Valor_Bruto, 2, true));
                    // vDesc is formatted with the current culture and any comma is then swapped
                    // for a dot. For example, 1234.5 under a comma-decimal culture gives
                    // "1234,50", which becomes "1234.50".
                    Utils.insertXmlElement(doc, fat, "vDesc", _nfe.InfoNfe.Cobranca.Desconto.ToString("0.00").Replace(",", "."));
                    Utils.insertXmlElement(doc, fat, "vLiq", Extensions.dec2str(_nfe.InfoNfe.Cobranca.Valor_Liquido, 2, true));
                    cobr.AppendChild(fat);
                }
                else
                {
                    if (_nfe.InfoNfe.Cobranca.Duplicatas != null)
                    {
                        XmlElement fat = doc.CreateElement("fat");
                        Utils.insertXmlElement(doc, fat, "nFat", _nfe.InfoNfe.Cobranca.Numero);
                        Utils.insertXmlElement(doc, fat, "vOrig", Extensions.dec2str(_nfe.InfoNfe.Cobranca.Valor_Bruto, 2, true));
                        Utils.insertXmlElement(doc, fat, "vDesc", _nfe.InfoNfe.Cobranca.Desconto.ToString("0.00").Replace(",","."));
                        Utils.insertXmlElement(doc, fat, "vLiq", Extensions.dec2str(_nfe.InfoNfe.Cobranca.Valor_Liquido, 2, true));
                        cobr.AppendChild(fat);

                        // Each duplicate becomes a dup sibling placed after fat inside cobr, in
                        // list order.
                        foreach (Duplicata duplicata in _nfe.InfoNfe.Cobranca.Duplicatas)
                        {
                            XmlElement dup = doc.CreateElement("dup");

                            // nDup is left out only for an exactly empty number.
                            if (duplicata.Numero!="")
                                Utils.insertXmlElement(doc, dup, "nDup", duplicata.Numero);

                            // The due date is written as year-month-day with no time part.
                            Utils.insertXmlElement(doc, dup, "dVenc", duplicata.Vencimento.ToString("yyyy-MM-dd"));
                            Utils.insertXmlElement(doc, dup, "vDup", Extensions.dec2str(duplicata.Valor, 2, true));
                            cobr.AppendChild(dup);
                        }
                    }
                }
                if (cobr.ChildNodes.Count > 0)
                    Utils.appendChild(doc, node, cobr);
            }
        }
    } //classe
} //namespace
