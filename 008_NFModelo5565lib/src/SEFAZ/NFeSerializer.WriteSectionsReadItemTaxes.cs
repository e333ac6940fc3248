/*
 * Builds several sections of the NF-e XML from the model held in _nfe, and reads a product and its
 * tax groups back out of an existing NF-e item node. The writers (payment, item, totals,
 * transport, purchase, additional info, export, protocol and technical contact) each create an
 * element and append it under the node they are given, so the order in which a caller runs them
 * sets the order of sections in the document. getTotal does not rely only on the model: it reads
 * the det elements already present under its node, so it gives the right sums only after every
 * item has been written. The readers take one det node, resolve children through _nsmgr with the
 * "nfe" prefix, and copy values into fresh model objects through XmlBinder, naming each target
 * property by a string.
 */
using System;
using System.Linq;
using System.Xml;


using NFModelo5565_lib.NF;
using NFModelo5565_lib.ItemNF;
using NFModelo5565_lib.ItemNF.Impostos;
using NFModelo5565_lib.TotalRTC;



namespace NFModelo5565_lib.SEFAZ
{
    public partial class NFeSerializer
    {
        /// <summary>
        /// Writes the pag group. Every payment becomes one detPag, payment values are summed to
        /// work out change (vTroco), and a payment type other than "90" on an adjustment or return
        /// NF-e stops serialization with an exception.
        /// </summary>
        private void getPagamento(XmlDocument doc, XmlNode node)
        {
            // A null collection leaves out the whole pag group. An empty collection builds a pag
            // with no children, which is then dropped by the child-count check at the end.
            if (_nfe.InfoNfe.Pagamentos != null)
            {
                // Identificacao is dereferenced without a null check, so it must be set whenever
                // payments are present.
                var finalidadeNFe = _nfe.InfoNfe.Identificacao.Finalidade;
                // The two purposes checked are adjustment and
                // return/devolution; for both, every payment must use tPag 90 and any other code
                // aborts serialization.
                bool isAjusteOuDevolucao = finalidadeNFe == eFinalidade.Nfe_ajuste || //2.03 - Ajuste
                                              finalidadeNFe == eFinalidade.Nfe_devolucao_retorno; //4.00 - Devolução

                // pag is built off-tree and attached only at the end, so it can be left out when
                // it ends up empty, and a thrown exception leaves no partial group behind.
                XmlElement pag = doc.CreateElement("pag");
                decimal totalPag = 0;
                // Nullable, so that "no change given on any payment" can be told apart from a real
                // amount. Only positive sums are ever written.
                decimal? totalTroco = null;
                foreach (var p in _nfe.InfoNfe.Pagamentos)
                {
                    // The sum covers every payment, including the one that may throw just below.
                    // It feeds the change fallback after the loop.
                    totalPag += p.ValorPagamento;
                    // Ajuste e Devolução não devem informar meio de pagamento
                    if (isAjusteOuDevolucao && p.MeioPagamento != "90")
                    {
                        // The message names the purpose code and the rejected tPag, so the caller
                        // can correct the MeioPagamento field of the offending payment.
                        throw new InvalidOperationException(
                            $"NF-e finNFe={(int)finalidadeNFe} ({finalidadeNFe}): Forma de Pagamento deve ser " +
                            $"'Sem Pagamento' (tPag=90). Informado tPag='{p.MeioPagamento}'. " +
                            $"Corrija o campo MeioPagamento da coleção Pagamentos.");
                    }
                    // Child elements are added in a fixed order: indPag, tPag, optional xPag,
                    // vPag, then the optional card group.
                    XmlElement detPag = doc.CreateElement("detPag");
                    Utils.insertXmlElement(doc, detPag, "indPag", p.IndicadorFormaPagamento);
                    Utils.insertXmlElement(doc, detPag, "tPag", p.MeioPagamento);
                    Utils.insertIfNotEmpty(doc, detPag, "xPag", p.Descricao);
                    Utils.insertXmlElement(doc, detPag, "vPag", p.ValorPagamento.dec2str(2, true));

                    //Exportados em TipoIntegracaoTEF 3 = Cartão de débito, 4 = Cartão de crédito e 17 - PIX - AUTOMAÇÃO, 
                    if (int.TryParse(p.MeioPagamento, out int meioPagamento))
                    {
                        // Only payment types 3, 4 and 17 can carry card data. Because the code is
                        // parsed as an integer first, "03" also matches 3, and a non-numeric code
                        // never gets a card group.
                        if (meioPagamento == 3 || meioPagamento == 4 || meioPagamento == 17)
                        {
                            // With no integration type, no card group is written even for card or
                            // PIX payments.
                            if (!string.IsNullOrEmpty(p.TipoIntegracaoTEF_POS))
                            {
                                XmlElement card = doc.CreateElement("card");
                                Utils.insertIfNotEmpty(doc, card, "tpIntegra", p.TipoIntegracaoTEF_POS);
                                // Only integration type "1" adds the operator fields. Any other
                                // non-empty value produces a card group holding just tpIntegra.
                                if (p.TipoIntegracaoTEF_POS == "1") //TEF integrado
                                {
                                    // Both CNPJ values go through NormalizarDocumentoAlfanumerico
                                    // before insertion, just like the technical contact's CNPJ
                                    // further down.
                                    Utils.insertIfNotEmpty(doc, card, "CNPJ", SyriVia.Utils.NormalizarDocumentoAlfanumerico(p.CnpjOperadora));
                                    Utils.insertIfNotEmpty(doc, card, "tBand", p.BandeiraOperadora);
                                    Utils.insertIfNotEmpty(doc, card, "cAut", p.NumeroOperacao);
                                    Utils.insertIfNotEmpty(doc, card, "CNPJReceb", SyriVia.Utils.NormalizarDocumentoAlfanumerico(p.CnpjBeneficiario));
                                    Utils.insertIfNotEmpty(doc, card, "idTermPag", p.IdentificacaoTerminalPagamento);
                                }
                                detPag.AppendChild(card);
                            }
                        }
                    }
                    pag.AppendChild(detPag);
                    // Only positive Troco values add to the total. For example, 5.00 on one
                    // payment and 2.50 on another give 7.50, while a zero or null Troco changes
                    // nothing.
                    if (p.Troco.HasValue && p.Troco > 0) totalTroco = (totalTroco ?? 0) + p.Troco.Value;
                }
                // When no payment declared change, the change is derived from the note total
                // instead. An explicit positive sum always wins over this calculation.
                if (!totalTroco.HasValue || totalTroco <= 0)
                {
                    // With no ICMS totals there is no total to compare against, so no derived
                    // change is produced.
                    if (_nfe.InfoNfe.Totais?.ICMS != null)
                    {
                        // Example: payments 100.00 + 50.00 = 150.00 against a Total_NF of 142.35
                        // give 7.65. Rounding away from zero turns a 0.005 difference into 0.01.
                        // The total read here is the model's Total_NF, not the value getTotal
                        // recomputes.
                        var trocoCalc = decimal.Round(totalPag - _nfe.InfoNfe.Totais.ICMS.Total_NF,
                            2, System.MidpointRounding.AwayFromZero);
                        // Paying exactly the total, or less than it, gives zero or a negative
                        // result, so vTroco is left out.
                        if (trocoCalc > 0) totalTroco = trocoCalc; // negativo ou zero: não informar
                    }
                }
                if (totalTroco.HasValue && totalTroco.Value > 0)
                {
                    // vTroco follows all the detPag elements inside pag, because it is inserted
                    // only after the loop has finished.
                    Utils.insertIfNotEmpty(doc, pag, "vTroco", totalTroco.Value.dec2str(2, true));
                }
                // Drops pag when no detPag and no vTroco were added, which can only happen with an
                // empty payment collection.
                if (pag.ChildNodes.Count > 0)
                {
                    Utils.appendChild(doc, node, pag);
                }
            }
        }
        /// <summary>
        /// Writes one det element: the nItem attribute, then prod, then imposto with its tax
        /// groups, then the returned-tax group and the item's additional info.
        /// </summary>
        private void getItemNFe(XmlDocument doc, XmlNode node, ItemNFe p_item)
        {
            XmlElement det = doc.CreateElement("det");
            XmlElement imposto = doc.CreateElement("imposto");
            XmlAttribute nItem = doc.CreateAttribute("nItem");
            // The attribute is N_Item written as is. Numbering and uniqueness across items are up
            // to the caller.
            nItem.InnerText = p_item.N_Item.ToString();
            det.Attributes.Append(nItem);
            // det is attached before it is filled. Everything after this adds children to an
            // element that is already in the tree.
            Utils.appendChild(doc, node, det);
            // prod has to come before imposto, so getProduto runs before imposto is appended. It
            // also receives the ICMS data together with the product.
            getProduto(doc, det, p_item.Produto, p_item.ICMS);

            // imposto is attached to det here, while still empty. Any tax group written into it
            // later, IS and IBSCBS included, still lands inside imposto, even though the groups
            // for det written in between come after imposto.
            det.AppendChild(imposto);

            // Informação do imposto total aproximado (Lei da Transparência).
            if (p_item.Produto.TotTrib > 0)
            {
                // vTotTrib is inserted first inside imposto. A zero or negative approximate tax
                // total leaves it out.
                Utils.insertXmlElement(doc, imposto, "vTotTrib", p_item.Produto.TotTrib.dec2str(2, true));
            }

            // The branches exclude each other: an item with ISSQN gets no ICMS and no IPI group.
            // IPI is only ever written in the ICMS branch.
            if (p_item.ISSQN == null)
            {
                // The fuel data of the product is passed in together with the ICMS group.
                getICMS(doc, imposto, p_item.ICMS, p_item.Produto.Combustiveis);

                // Incluir IPI se não for nulo
                if (p_item.IPI != null)
                {
                    getIPI(doc, imposto, p_item.IPI);
                }
            }
            else
            {
                getISSQN(doc, imposto, p_item.ISSQN);
            }
            // The import tax group is optional and is written after ICMS/IPI or ISSQN.
            if (p_item.II != null)
            {
                getII(doc, imposto, p_item.II);
            }
            // PIS, PISST, COFINS and COFINSST are called for every item, in this fixed order,
            // whatever values they hold.
            getPIS(doc, imposto, p_item.PIS);
            getPISST(doc, imposto, p_item.PIS_ST);
            getCOFINS(doc, imposto, p_item.COFINS);
            getCOFINSST(doc, imposto, p_item.COFINS_ST);

            // Incluir ICMSInteresEstadual se não for nulo

            if (p_item.ICMSInter != null)
            {
                // The interstate destination group comes after COFINSST and before the IS and
                // IBSCBS groups.
                getICMSINTERESTAUAL(doc, imposto, p_item.ICMSInter);
            }

            //Informacao_adicional
            getImpostoDevol(doc, det, p_item);
            // Together with getImpostoDevol just before it, this appends to det, so both follow
            // imposto inside det.
            getInfoAdic(doc, det, p_item.Informacao_Adic);
            // IMPOSTO SELETIVO  (IS) 
            if (p_item.IS != null)
            {
                // Although called after the groups for det, IS is written into imposto and so ends
                // up after the interstate group inside imposto.
                getIS(doc, imposto, p_item.IS);
            }
            //Reforma Tributária (IBS + IVA )
            if (p_item.IBSCBS != null)
            {
                // CompraGovernamental is read with a null-conditional, so a missing Identificacao
                // passes null instead of throwing.
                getIBSCBS(doc, imposto, p_item.IBSCBS,_nfe.InfoNfe.Identificacao?.CompraGovernamental);
            }

        }

        /// <summary>
        /// Writes the total group. It recomputes the note total (vNF) from the items already
        /// serialized under node, then adds ISSQN, retention, IS/IBSCBS and vNFTot totals taken
        /// either from the XML or from the model.
        /// </summary>
        private void getTotal(XmlDocument doc, XmlNode node)
        {
            // Totals summed from the XML under node, not from the model. That is why items must be
            // serialized before this call.
            var totais = GetTotaisSomatorios(node);

            // Model totals supply the ISSQN, retention, fallback ISTot and vNFTot values, and the
            // vNF kept when the imported total is preserved.
            var totaisModelo = _nfe.InfoNfe.Totais;

            decimal somaProdutosItens = 0;
            if (node != null)
            {
                // local-name() matches det and prod whatever namespace prefix the document uses.
                var destItens = node.SelectNodes("./*[local-name()='det']");
                foreach (System.Xml.XmlNode destItem in destItens)
                {
                    var prod = destItem.SelectSingleNode("./*[local-name()='prod']");
                    if (prod != null)
                    {
                        var indTot = prod.SelectSingleNode("./*[local-name()='indTot']");
                        // Only items whose indTot is exactly "1" count toward the product sum.
                        // Example: vProd 100.00 with indTot 1 and 30.00 with indTot 0 add up to
                        // 100.00.
                        if (indTot != null && indTot.InnerText == "1")
                            somaProdutosItens += GetDecimalValue(prod, "vProd");
                    }
                }
            }
            // Returned IPI is added to the total only for layout version "4.00" and the return
            // purpose. Every link of the chain is checked for null, so a missing part just makes
            // the flag false.
            bool isDevRetorno = _versao == "4.00"
                             && _nfe != null
                             && _nfe.InfoNfe != null
                             && _nfe.InfoNfe.Identificacao != null
                             && _nfe.InfoNfe.Identificacao.Finalidade == eFinalidade.Nfe_devolucao_retorno;
            // Unless the imported total is preserved, vNF = products + IPI + ST + FCP-ST + freight
            // + insurance + other − discount (+ returned IPI). Example: 100 + 10 + 5 + 1 + 20 + 0
            // + 2 − 8 = 130.00. Preserving reads totaisModelo.ICMS, which therefore must not be
            // null in that case.
            if (totais.ICMS != null)
            {
                // Quando PreservarTotalNFImportacao=true, preservar vNF oficial — não recalcular derivado.
                totais.ICMS.Total_NF = _nfe.InfoNfe.PreservarTotalNFImportacao ? totaisModelo.ICMS.Total_NF : (somaProdutosItens +
                                           totais.ICMS.IPI +
                                           totais.ICMS.Valor_ST +
                                           totais.ICMS.Valor_FCP_ST +
                                           totais.ICMS.Frete +
                                           totais.ICMS.Seguro +
                                           totais.ICMS.Outro -
                                           totais.ICMS.Desconto +
                                           (isDevRetorno ? totais.ICMS.Valor_IPI_Devolvido : 0));
            }

            XmlElement total = doc.CreateElement("total");
            // total is attached before its children are written, so it follows everything already
            // under node, including all det elements.
            Utils.appendChild(doc, node, total);

            if (totais.ICMS != null)
            {
                // The ICMS totals are written with the Total_NF just computed, not with the value
                // the XML sums gave.
                getICMSTotal(doc, total, totais.ICMS);
            }
            // ISSQN totals come from the model and appear only when the service value is positive.
            if (totaisModelo.ISSQN != null && totaisModelo.ISSQN.Servico > 0)
            {
                getISSQNTotal(doc, total, totaisModelo.ISSQN);
            }
            if (totaisModelo.Retencoes != null)
            {
                getRetencoes(doc, total, totaisModelo.Retencoes);
            }
            // Resolve o totalizador de IBSCBS a partir do XML.
            // Fallback: valor de ISTot informado nos totais.
            IBSCBSTotal tRTC = GetTotaisIBSCBSSomatorios(node);
            // When the XML yields an IBSCBS total, it takes precedence, and the model's ISTot is
            // then ignored even if the XML's IS is zero.
            if (tRTC != null)
            {
                // IS agrega SOMENTE quando há IS no XML.
                if (tRTC.IS > 0) getISTot(doc, total, tRTC.IS);
                // The IBSCBS totals group follows ISTot whenever the XML yields a total.
                getTotaisIBSCBSTot(doc, total, tRTC);
            }
            else if (totaisModelo.ISTot > 0) getISTot(doc, total, totaisModelo.ISTot);
            // vNFTot is the last element of total and is written only when positive.
            if (totaisModelo.vNFTot > 0)
            {
                Utils.insertXmlElement(doc, total, "vNFTot", totaisModelo.vNFTot.dec2str(2, true));
            }
        }

        /// <summary>
        /// Writes the transp group: modFrete first, then the optional carrier, retention, vehicle,
        /// each trailer, and each volume, in that order. Transporte itself is dereferenced without
        /// a check, so it must be set.
        /// </summary>
        private void getTransporte(XmlDocument doc, XmlNode node)
        {
            Transporte p_transp = _nfe.InfoNfe.Transporte;
            XmlElement transp = doc.CreateElement("transp");
            Utils.appendChild(doc, node, transp);
            // The freight mode enum is written as its integer value.
            Utils.insertXmlElement(doc, transp, "modFrete", ((int)p_transp.Modalidade).ToString());
            if (p_transp.Transportador != null)
            {
                // The carrier is skipped only when both CNPJ and CPF equal the empty string. A
                // null in either one still counts as different from "" and lets the carrier
                // through.
                if (p_transp.Transportador.CNPJ != "" || p_transp.Transportador.CPF != "")
                {
                    getTransportador(doc, transp, p_transp.Transportador);
                }
            }
            if (p_transp.Retencao != null)
            {
                // Retention here uses the same writer as the retention totals in getTotal, only
                // under transp.
                getRetencoes(doc, transp, p_transp.Retencao);
            }
            if (p_transp.Veiculo != null)
            {
                getVeiculoTransp(doc, transp, p_transp.Veiculo);
            }
            if (p_transp.Reboque != null)
            {
                foreach (Reboque p_Reboque in p_transp.Reboque)
                {
                    // Trailers are written one per item of the collection, keeping the
                    // collection's order.
                    getReboque(doc, transp, p_Reboque);
                }
            }
            // Verificações e loop para informações de volume
            if (p_transp.Volume != null)
            {
                foreach (Volume p_volume in p_transp.Volume)
                {
                    // Volumes come after all trailers, one element per item.
                    getVolume(doc, transp, p_volume);
                }
            }
        }
        /// <summary>
        /// Writes the compra group only when purchase data exists. The element is created even if
        /// all three of its texts are empty.
        /// </summary>
        private void getCompra(XmlDocument doc, XmlNode node)
        {
            Compra p_compra = _nfe.InfoNfe.Compra;
            if (p_compra != null)
            {
                XmlElement compra = doc.CreateElement("compra");
                Utils.appendChild(doc, node, compra);
                Utils.insertIfNotEmpty(doc, compra, "xNEmp", p_compra.Info_Empenho);
                Utils.insertIfNotEmpty(doc, compra, "xPed", p_compra.Info_Pedido);
                Utils.insertIfNotEmpty(doc, compra, "xCont", p_compra.Info_Contrato);
            }
        }
        /// <summary>
        /// Writes infAdic when additional information exists. The tax-authority text and the
        /// taxpayer text are given limits of 2000 and 5000, and both pass through Clear before
        /// insertion.
        /// </summary>
        private void getInfoAdicional(XmlDocument doc, XmlNode node)
        {
            InformacoesAdicionais p_InfoAdional = _nfe.InfoNfe.Informacoes_Adicionais;
            if (p_InfoAdional != null)
            {
                XmlElement infAdic = doc.CreateElement("infAdic");
                Utils.appendChild(doc, node, infAdic);
                // infAdFisco is written before infCpl, whatever their lengths.
                Utils.insertIfNotEmpty(doc, infAdic, "infAdFisco", p_InfoAdional.Info_Fisco.MaxLenght(2000).Clear());
                Utils.insertIfNotEmpty(doc, infAdic, "infCpl", p_InfoAdional.Info_Contribuinte.MaxLenght(5000).Clear());
            }
        }
        /// <summary>
        /// Writes the exporta group when export data exists, with a limit of 2 for the state code
        /// and 60 for each place of shipment.
        /// </summary>
        private void getExporta(XmlDocument doc, XmlNode node)
        {
            Exportacao p_exporta = _nfe.InfoNfe.Exportacao;
            if (p_exporta != null)
            {
                XmlElement exporta = doc.CreateElement("exporta");
                Utils.appendChild(doc, node, exporta);
                Utils.insertIfNotEmpty(doc, exporta, "UFSaidaPais", p_exporta.Uf_Embarq.MaxLenght(2).Clear());
                Utils.insertIfNotEmpty(doc, exporta, "xLocExporta", p_exporta.Local_Embarq.MaxLenght(60).Clear());
                Utils.insertIfNotEmpty(doc, exporta, "xLocDespacho", p_exporta.Local_Despacho.MaxLenght(60).Clear());
            }
        }

        /// <summary>
        /// Writes infProt from the model's protocol data. This section is present only when a
        /// protocol has been set.
        /// </summary>
        private void getProtocolo(XmlDocument doc, XmlNode node)
        {
            Protocolo protocolo = _nfe.InfoNfe.Protocolo;
            if (protocolo != null)
            {
                XmlElement p_protocolo = doc.CreateElement("infProt");
                Utils.appendChild(doc, node, p_protocolo);
                // The environment enum is written as its integer value.
                Utils.insertIfNotEmpty(doc, p_protocolo, "tpAmb", ((int)protocolo.Ambiente).ToString());
                Utils.insertIfNotEmpty(doc, p_protocolo, "verAplic", protocolo.VersaoAplic);
                Utils.insertIfNotEmpty(doc, p_protocolo, "chNFe", protocolo.Chave);
                // 'T' is not a format specifier, so it is copied literally. The result has no
                // time-zone offset, because DateTime's format has no zone part here.
                Utils.insertIfNotEmpty(doc, p_protocolo, "dhRecbto", protocolo.Data_Autorizada.ToString("yyyy-MM-ddTHH:mm:ss"));
                Utils.insertIfNotEmpty(doc, p_protocolo, "nProt", protocolo.Numero_Protocolo);
                Utils.insertIfNotEmpty(doc, p_protocolo, "digVal", protocolo.DigValue);
                // The status code is turned into text with ToString before insertion.
                Utils.insertIfNotEmpty(doc, p_protocolo, "cStat", protocolo.Status_Protocolo.ToString());
                Utils.insertIfNotEmpty(doc, p_protocolo, "xMotivo", protocolo.Motivo_Protocolo);

            }
        }

        /// <summary>
        /// Writes infRespTec when a technical contact exists. The CNPJ is inserted with
        /// insertXmlElement after normalization, while the contact, email and phone use
        /// insertIfNotEmpty.
        /// </summary>
        private void getRespTec(XmlDocument doc, XmlNode node)
        {
            ResponsavelTecnico resptecnico = _nfe.InfoNfe.ResponsavelTecnico;
            if (resptecnico != null)
            {
                XmlElement p_infrespTec = doc.CreateElement("infRespTec");
                Utils.appendChild(doc, node, p_infrespTec);
                Utils.insertXmlElement(doc, p_infrespTec, "CNPJ", SyriVia.Utils.NormalizarDocumentoAlfanumerico(resptecnico.CNPJ)); 
                Utils.insertIfNotEmpty(doc, p_infrespTec, "xContato", resptecnico.Contato);
                Utils.insertIfNotEmpty(doc, p_infrespTec, "email", resptecnico.Email);
                Utils.insertIfNotEmpty(doc, p_infrespTec, "fone", resptecnico.TeleFone);
                Utils.insertIfNotEmpty(doc, p_infrespTec, "idCSRT", "");
                Utils.insertIfNotEmpty(doc, p_infrespTec, "hashCSRT", "");
            }
        }

        /// <summary>
        /// Reads the prod child of an item into a new Produto. Simple fields are bound by path,
        /// then each DI with its additions, then the optional fuel group with its CIDE, encerrante
        /// and origin sub-groups.
        /// </summary>
        private Produto setProduto(XmlNode item)
        {
            Produto prod = new Produto();
            // prod_node is dereferenced further down, so an item without a prod child throws
            // instead of returning an empty product.
            XmlNode prod_node = item.SelectSingleNode("./nfe:prod", _nsmgr);
            XmlBinder xmlBinder_prod = new XmlBinder(prod_node, _nsmgr, prod);
            string ind_total = Utils.getElementText(prod_node, _nsmgr, "./nfe:indTot");
            // IndTotal is true only for the exact text "1". A missing indTot, or any other value,
            // gives false.
            if (ind_total == "1")
                prod.IndTotal = true;
            else
                prod.IndTotal = false;
            // Each call pairs an XPath under prod with a Produto property named as a string, so
            // renaming a property means changing the matching string here.
            xmlBinder_prod.SetValue("./nfe:cProd", "Codigo");
            xmlBinder_prod.SetValue("./nfe:cEAN", "EAN");
            xmlBinder_prod.SetValue("./nfe:xProd", "Descricao");
            xmlBinder_prod.SetValue("./nfe:NCM", "NCM");
            xmlBinder_prod.SetValue("./nfe:EXTIPI", "Ex_tipi");
            xmlBinder_prod.SetValue("./nfe:genero", "Genero");
            xmlBinder_prod.SetValue("./nfe:CFOP", "CFOP");
            xmlBinder_prod.SetValue("./nfe:uCom", "Unidade");
            xmlBinder_prod.SetValue("./nfe:qCom", "Quantidade");
            xmlBinder_prod.SetValue("./nfe:vUnCom", "Valor_unitario");
            xmlBinder_prod.SetValue("./nfe:cEANTrib", "EAN_Tributario");
            xmlBinder_prod.SetValue("./nfe:uTrib", "Unidade_Tributaria");
            xmlBinder_prod.SetValue("./nfe:qTrib", "Qtd_Tributaria");
            xmlBinder_prod.SetValue("./nfe:vUnTrib", "Valor_Unit_tributaria");
            xmlBinder_prod.SetValue("./nfe:vFrete", "Frete");
            xmlBinder_prod.SetValue("./nfe:vSeg", "Seguro");
            xmlBinder_prod.SetValue("./nfe:vDesc", "Desconto");
            xmlBinder_prod.SetValue("./nfe:vOutro", "OutrasDesp");
            xmlBinder_prod.SetValue("./nfe:xPed", "NumPedido");
            xmlBinder_prod.SetValue("./nfe:nItemPed", "NumItemPedido");
            xmlBinder_prod.SetValue("./nfe:nFCI", "NumFCI");
            xmlBinder_prod.SetValue("./nfe:CEST", "CEST");

            //NF 4.0
            xmlBinder_prod.SetValue("./nfe:indEscala", "Indicador_Escala");
            xmlBinder_prod.SetValue("./nfe:CNPJFab", "CNPJ_Fabricante");
            xmlBinder_prod.SetValue("./nfe:cBenef", "Codigo_Beneficio");
            // Every DI child becomes one DeclaracaoImportacao, added to prod.DI in document order.
            foreach (XmlNode di in prod_node.SelectNodes("./nfe:DI", _nsmgr))
            {
                DeclaracaoImportacao p_di = new DeclaracaoImportacao();
                XmlBinder xmlBinder_DI = new XmlBinder(di, _nsmgr, p_di);
                xmlBinder_DI.SetValue("./nfe:nDI", "Numero");
                xmlBinder_DI.SetValue("./nfe:dDI", "Data");
                xmlBinder_DI.SetValue("./nfe:xLocDesemb", "Local_Desembaraco");
                xmlBinder_DI.SetValue("./nfe:UFDesemb", "UF_Desembaraco");
                xmlBinder_DI.SetValue("./nfe:dDesemb", "Data_Desembaraco");
                xmlBinder_DI.SetValue("./nfe:tpViaTransp", "Via_Transporte");
                xmlBinder_DI.SetValue("./nfe:vAFRMM", "AFRMM");
                xmlBinder_DI.SetValue("./nfe:tpIntermedio", "TipoIntermedio");
                xmlBinder_DI.SetValue("./nfe:CNPJ", "CNPJTerceito");
                xmlBinder_DI.SetValue("./nfe:UFTerceiro", "UFTerceito");
                xmlBinder_DI.SetValue("./nfe:cExportador", "Codigo_Exportador");
                // Additions are read from inside their own DI and stay attached to that
                // declaration.
                foreach (XmlNode adi in di.SelectNodes("./nfe:adi", _nsmgr))
                {
                    Adicao p_adicao = new Adicao();
                    XmlBinder xmlBinder_adi = new XmlBinder(adi, _nsmgr, p_adicao);
                    xmlBinder_adi.SetValue("./nfe:nAdicao", "Numero");
                    xmlBinder_adi.SetValue("./nfe:nSeqAdic", "Sequencia");
                    xmlBinder_adi.SetValue("./nfe:cFabricante", "CodigoFabricante");
                    xmlBinder_adi.SetValue("./nfe:vDescDI", "ValorDesconto");
                    p_di.Adicoes.Add(p_adicao);
                }
                prod.DI.Add(p_di);
            }
            // The fuel group is optional. When it is absent, Combustiveis keeps whatever value a
            // new Produto starts with.
            var xml_comb = prod_node.SelectSingleNode("./nfe:comb", _nsmgr);
            if (xml_comb != null)
            {
                OperacoesCombustiveis oComb = new OperacoesCombustiveis();
                XmlBinder xmlBinder_comb = new XmlBinder(xml_comb, _nsmgr, oComb);
                xmlBinder_comb.SetValue("./nfe:cProdANP", "Codigo_ANP");
                xmlBinder_comb.SetValue("./nfe:pMixGN", "Percentual_GasNatura_GLP");
                xmlBinder_comb.SetValue("./nfe:CODIF", "CODIF");
                xmlBinder_comb.SetValue("./nfe:qTemp", "Qtde_Combustivel_Faturada_Temperatura_Ambiente");
                xmlBinder_comb.SetValue("./nfe:UFCons", "UFConsumo");
                xmlBinder_comb.SetValue("./nfe:descANP", "Descricao_ANP");
                xmlBinder_comb.SetValue("./nfe:pGLP", "Percentual_Petroleo_GLP");
                xmlBinder_comb.SetValue("./nfe:pGNn", "Percentual_GasNatural_GLP");
                xmlBinder_comb.SetValue("./nfe:pGNi", "Percentual_GasNaturalImportado_GLP");
                xmlBinder_comb.SetValue("./nfe:vPart", "ValorPartida");

                var xmlCIDE = xml_comb.SelectSingleNode("./nfe:CIDE", _nsmgr);
                if (xmlCIDE != null)
                {
                    // CIDE values are bound into the CIDE object that oComb already holds, not
                    // into a new instance.
                    XmlBinder xmlBinder_cide = new XmlBinder(xmlCIDE, _nsmgr, oComb.CIDE);
                    xmlBinder_cide.SetValue("./nfe:qBCProd", "Base_CIDE");
                    xmlBinder_cide.SetValue("./nfe:vAliqProd", "Aliquota_CIDE");
                    xmlBinder_cide.SetValue("./nfe:vCIDE", "Valor_CIDE");
                };

                var xmlEncerrante = xml_comb.SelectSingleNode("./nfe:encerrante", _nsmgr);
                if (xmlEncerrante != null)
                {
                    // The encerrante values likewise go into the existing oComb.Encerrante object.
                    XmlBinder xmlBinder_encerrante = new XmlBinder(xmlEncerrante, _nsmgr, oComb.Encerrante);
                    xmlBinder_encerrante.SetValue("./nfe:nBico", "NumeroBico");
                    xmlBinder_encerrante.SetValue("./nfe:nBomba", "NumeroBomba");
                    xmlBinder_encerrante.SetValue("./nfe:nTanque", "NumeroTanque");
                    xmlBinder_encerrante.SetValue("./nfe:vEncIni", "Valor_Inicio_Abastecimento");
                    xmlBinder_encerrante.SetValue("./nfe:vEncFin", "Valor_Final_Abastecimento");

                };
                // pBio is read directly under comb, so running it after the sub-groups has no
                // effect on the values they bind.
                xmlBinder_comb.SetValue("./nfe:pBio", "Percentual_Mistura_BioDiesel");

                var origemComb = xml_comb.SelectSingleNode("./nfe:origComb", _nsmgr);
                if (origemComb != null)
                {
                    // The origComb fields are bound onto oComb itself, not onto a separate
                    // sub-object, so they sit next to the comb fields.
                    XmlBinder xmlBinder_origemComb = new XmlBinder(origemComb, _nsmgr, oComb);
                    xmlBinder_origemComb.SetValue("./nfe:indImport", "Indicador_Importacao");
                    xmlBinder_origemComb.SetValue("./nfe:cUFOrig", "Cod_UF_Importador");
                    xmlBinder_origemComb.SetValue("./nfe:pOrig", "Percentual_Origem_UF");
                };
                prod.Combustiveis = oComb;
            };
            return prod;
        }

        /// <summary>
        /// Reads the single ICMS group of an item, whatever its variant, into a new ICMS object.
        /// Paths missing from that variant are simply not present in the node.
        /// </summary>
        private ICMS setICMS(XmlNode item)
        {
            // The first child of ICMS is the concrete variant element. A missing ICMS element
            // throws here, because SelectSingleNode returns null and is then dereferenced.
            XmlNode icms_child = item.SelectSingleNode("./nfe:imposto/nfe:ICMS", _nsmgr).ChildNodes[0];
            ICMS icms = new ICMS();
            XmlBinder xmlBinder_icms = new XmlBinder(icms_child, _nsmgr, icms);
            xmlBinder_icms.SetValue("./nfe:orig", "Origem");
            xmlBinder_icms.SetValue("./nfe:CST", "CST");
            xmlBinder_icms.SetValue("./nfe:modBC", "Modalidade");
            xmlBinder_icms.SetValue("./nfe:pRedBC", "Perc_Reducao_Base");
            xmlBinder_icms.SetValue("./nfe:vBC", "Base_ICMS");
            xmlBinder_icms.SetValue("./nfe:pICMS", "Aliquota_ICMS");
            xmlBinder_icms.SetValue("./nfe:vICMS", "Valor_ICMS");
            xmlBinder_icms.SetValue("./nfe:modBCST", "Modalidade_ST");
            xmlBinder_icms.SetValue("./nfe:pMVAST", "IVA");
            xmlBinder_icms.SetValue("./nfe:pRedBCST", "Perc_Reducao_Base_ST");
            xmlBinder_icms.SetValue("./nfe:vBCST", "Valor_Base_ST");
            xmlBinder_icms.SetValue("./nfe:pICMSST", "Aliquota_ICMS_ST");
            xmlBinder_icms.SetValue("./nfe:vICMSST", "Valor_ICMS_ST");
            xmlBinder_icms.SetValue("./nfe:motDesICMS", "MotivoDesoneracao");
            xmlBinder_icms.SetValue("./nfe:CSOSN", "CSOSN");
            xmlBinder_icms.SetValue("./nfe:pCredSN", "Aliquota_Credito_SN");
            xmlBinder_icms.SetValue("./nfe:vCredICMSSN", "Valor_Credito_ICMSSN");
            xmlBinder_icms.SetValue("./nfe:vBCSTRet", "Valor_Base_ICMS_ST_Ret");
            xmlBinder_icms.SetValue("./nfe:vICMSSTRet", "Valor_ICMS_ST_Ret");
            xmlBinder_icms.SetValue("./nfe:vICMSSubstituto", "Valor_do_ICMS_Próprio_do_Substituto");
            xmlBinder_icms.SetValue("./nfe:vICMSOp", "ICMS_Operacao");
            xmlBinder_icms.SetValue("./nfe:pDif", "Percen_Dif");
            xmlBinder_icms.SetValue("./nfe:vICMSDif", "ICMS_Diferido");
            xmlBinder_icms.SetValue("./nfe:vBCFCP", "Base_FCP");
            xmlBinder_icms.SetValue("./nfe:pFCP", "Aliquota_FCP");
            xmlBinder_icms.SetValue("./nfe:vFCP", "Valor_FCP");
            xmlBinder_icms.SetValue("./nfe:vBCFCPST", "Base_FCP_ST");
            xmlBinder_icms.SetValue("./nfe:pFCPST", "Aliquota_FCP_ST");
            xmlBinder_icms.SetValue("./nfe:vFCPST", "Valor_FCP_ST");
            xmlBinder_icms.SetValue("./nfe:vBCFCPSTRet", "Base_FCP_Ret");
            xmlBinder_icms.SetValue("./nfe:pFCPSTRet", "Aliquota_FCP_Ret");
            xmlBinder_icms.SetValue("./nfe:vFCPSTRet", "Valor_FCP_Ret");

            //Combustiveis monofasicos.
            xmlBinder_icms.SetValue("./nfe:qBCMono", "Qtd_Tributada_BC_Mono");
            xmlBinder_icms.SetValue("./nfe:adRemICMS","Aliquota_adRem_ICMS");
            xmlBinder_icms.SetValue("./nfe:vICMSMono", "Valor_Tributado_BC_Mono");
            xmlBinder_icms.SetValue("./nfe:qBCMonoReten", "Qtd_Tributada_BC_Mono_Reten");
            xmlBinder_icms.SetValue("./nfe:adRemICMSReten", "Aliquota_adRem_ICMS_Reten");
            xmlBinder_icms.SetValue("./nfe:vICMSMonoReten", "Valor_Tributado_BC_Mono_Reten");
            xmlBinder_icms.SetValue("./nfe:pRedAdRem", "Percentual_Reducao_Aliquota_AdRem");
            xmlBinder_icms.SetValue("./nfe:motRedAdRem", "Motivo_Reducao_AdRem");
            xmlBinder_icms.SetValue("./nfe:qBCMonoRet", "Qtd_Tributada_BC_Mono_Retido");
            xmlBinder_icms.SetValue("./nfe:adRemICMSRet", "Aliquota_adRem_ICMS_Retido");
            xmlBinder_icms.SetValue("./nfe:vICMSMonoRet", "Valor_Tributado_BC_Mono_Retido");

            // Simples Nacional codes share the CST field: a positive CSOSN such as 102 overwrites
            // CST with (eTributacaoICMS)102, after CST was bound.
            if (icms.CSOSN > 0) icms.CST = (eTributacaoICMS)(icms.CSOSN);

            return icms;
        }
        /// <summary>
        /// Reads the IPI group. The shared fields come from IPI itself, and the rate and value
        /// fields come from whichever child element's name starts with "IPI".
        /// </summary>
        private IPI setIPI(XmlNode item)
        {
            var ipi_node = item.SelectSingleNode("./nfe:imposto/nfe:IPI", _nsmgr);
            IPI ipi = new IPI();
            XmlBinder xmlBinder_ipi = new XmlBinder(ipi_node, _nsmgr, ipi);
            xmlBinder_ipi.SetValue("./nfe:clEnq", "Enquadramento");
            xmlBinder_ipi.SetValue("./nfe:CNPJProd", "CNPJ_Produtor");
            xmlBinder_ipi.SetValue("./nfe:cSelo", "Codigo_Selo");
            xmlBinder_ipi.SetValue("./nfe:qSelo", "Quantidade_Selo");
            // An item without an IPI element throws on the ChildNodes loop below, since ipi_node
            // would be null.
            xmlBinder_ipi.SetValue("./nfe:cEnq", "Codigo_Enquadramento");
            // Item obrigatorio (IPITrib or IPINT), no caso de Isento (IPINT) não foi localizado um 
            // exemplo para extração das informações, dessa maneira, vale a regra genérica de busca por qualquer filho de IPI que comece com IPI, exemplo: IPITrib
            foreach (XmlNode child in ipi_node.ChildNodes)
            {
                // Children are bound onto the same IPI object. If more than one child matched, a
                // later one would overwrite the values the earlier one set.
                if (child.Name.StartsWith("IPI"))
                {
                    XmlBinder xmlBinder_child = new XmlBinder(child, _nsmgr, ipi);
                    xmlBinder_child.SetValue("./nfe:CST", "CST");
                    xmlBinder_child.SetValue("./nfe:vBC", "Base_Calculo");
                    xmlBinder_child.SetValue("./nfe:pIPI", "Aliquota_IPI");
                    xmlBinder_child.SetValue("./nfe:qUnid", "Quantidade");
                    xmlBinder_child.SetValue("./nfe:vUnid", "Valor");
                    xmlBinder_child.SetValue("./nfe:vIPI", "Valor_IPI");
                }
            }
            return ipi;
        }
        /// <summary>
        /// Reads the import tax group into a new II. Values are bound directly from the II element,
        /// which has no variant child.
        /// </summary>
        private II setII(XmlNode item)
        {
            var ii_node = item.SelectSingleNode("./nfe:imposto/nfe:II", _nsmgr);
            II ii = new II();
            XmlBinder xmlBinder_ii = new XmlBinder(ii_node, _nsmgr, ii);
            xmlBinder_ii.SetValue("./nfe:vBC", "Base_Calculo");
            xmlBinder_ii.SetValue("./nfe:vDespAdu", "DespAdu");
            xmlBinder_ii.SetValue("./nfe:vII", "Valor");
            xmlBinder_ii.SetValue("./nfe:vIOF", "IOF");
            return ii;
        }
        private PIS setPIS(XmlNode item)
        {
            // ChildNodes[0] returns null when PIS has no children, which the check below handles.
            // A missing PIS element still throws, because SelectSingleNode's null is dereferenced.
            XmlNode pis_child = item.SelectSingleNode("./nfe:imposto/nfe:PIS", _nsmgr).ChildNodes[0];

            // When the PIS group has no child, a PIS with default values is returned instead of
            // null.
            if (pis_child != null)
            {
                PIS pis = new PIS();
                XmlBinder xmlBinder_pis = new XmlBinder(pis_child, _nsmgr, pis);
                xmlBinder_pis.SetValue("./nfe:CST", "CST");
                xmlBinder_pis.SetValue("./nfe:vBC", "Base_Calculo");
                xmlBinder_pis.SetValue("./nfe:pPIS", "Aliquota");
                xmlBinder_pis.SetValue("./nfe:qBCProd", "Quantidade");
                xmlBinder_pis.SetValue("./nfe:vAliqProd", "Aliquota_Reais");
                xmlBinder_pis.SetValue("./nfe:vPIS", "Valor");
                return pis;
            }
            else
            {
                return new PIS();
            }
        }
        private COFINS setCOFINS(XmlNode item)
        {
            // Same shape as PIS: the first child is the variant element, and an empty COFINS gives
            // a default object.
            XmlNode cofins_child = item.SelectSingleNode("./nfe:imposto/nfe:COFINS", _nsmgr).ChildNodes[0];
            if (cofins_child != null)
            {
                COFINS cofins = new COFINS();
                XmlBinder xmlBinder_cofins = new XmlBinder(cofins_child, _nsmgr, cofins);
                xmlBinder_cofins.SetValue("./nfe:CST", "CST");
                xmlBinder_cofins.SetValue("./nfe:vBC", "Base_Calculo");
                xmlBinder_cofins.SetValue("./nfe:pCOFINS", "Aliquota");
                xmlBinder_cofins.SetValue("./nfe:qBCProd", "Quantidade");
                xmlBinder_cofins.SetValue("./nfe:vAliqProd", "Aliquota_Reais");
                xmlBinder_cofins.SetValue("./nfe:vCOFINS", "Valor");
                return cofins;
            }
            else
            {
                return new COFINS();
            }
        }
        /// <summary>
        /// PISST is bound directly from the PISST element. Unlike PIS, there is no variant child to
        /// unwrap.
        /// </summary>
        private PISST setPISST(XmlNode item)
        {
            var pisst_node = item.SelectSingleNode("./nfe:imposto/nfe:PISST", _nsmgr);
            PISST pisst = new PISST();
            XmlBinder xmlBinder_pisst = new XmlBinder(pisst_node, _nsmgr, pisst);
            xmlBinder_pisst.SetValue("./nfe:vBC", "Base_Calculo");
            xmlBinder_pisst.SetValue("./nfe:pPIS", "Aliquota");
            xmlBinder_pisst.SetValue("./nfe:qBCProd", "Quantidade");
            xmlBinder_pisst.SetValue("./nfe:vAliqProd", "Aliquota_Reais");
            xmlBinder_pisst.SetValue("./nfe:vPIS", "Valor");
            return pisst;
        }
        private COFINSST setCOFINSST(XmlNode item)
        {
            // COFINSST is bound directly from its element, the same way as PISST.
            XmlNode cofinsst_child = item.SelectSingleNode("./nfe:imposto/nfe:COFINSST", _nsmgr);
            COFINSST cofinsst = new COFINSST();
            XmlBinder xmlBinder_cofinsst = new XmlBinder(cofinsst_child, _nsmgr, cofinsst);
            xmlBinder_cofinsst.SetValue("./nfe:vBC", "Base_Calculo");
            xmlBinder_cofinsst.SetValue("./nfe:pCOFINS", "Aliquota");
            xmlBinder_cofinsst.SetValue("./nfe:qBCProd", "Quantidade");
            xmlBinder_cofinsst.SetValue("./nfe:vAliqProd", "Aliquota_Reais");
            xmlBinder_cofinsst.SetValue("./nfe:vCOFINS", "Valor");
            return cofinsst;
        }
        private ICMSINTERESTAUAL setICMSICMSINTERESTAUAL(XmlNode item)
        {
            // ICMSUFDest in the XML maps to the ICMSINTERESTAUAL model. This reader pairs with
            // getICMSINTERESTAUAL on the writing side.
            XmlNode icms_inter_estadual = item.SelectSingleNode("./nfe:imposto/nfe:ICMSUFDest", _nsmgr);
            ICMSINTERESTAUAL icms_inter = new ICMSINTERESTAUAL();
            XmlBinder xmlBinder_icms_inter = new XmlBinder(icms_inter_estadual, _nsmgr, icms_inter);
            xmlBinder_icms_inter.SetValue("./nfe:vBCUFDest", "Base_Calculo_ICMS_UF_Destino");
            xmlBinder_icms_inter.SetValue("./nfe:pFCPUFDest", "Perc_ICMS_FCP_UF_Destino");
            xmlBinder_icms_inter.SetValue("./nfe:pICMSUFDest", "Aliquota_ICMS_UF_Destino");
            xmlBinder_icms_inter.SetValue("./nfe:pICMSInter", "Aliquota_Inter_Envolvidas");
            xmlBinder_icms_inter.SetValue("./nfe:pICMSInterPart", "Perc_Prov_ICMS_Interestadual");
            xmlBinder_icms_inter.SetValue("./nfe:vFCPUFDest", "Valor_ICMS_FCP_UF_Destino");
            xmlBinder_icms_inter.SetValue("./nfe:vICMSUFDest", "Valor_ICMS_UF_Destino");
            xmlBinder_icms_inter.SetValue("./nfe:vICMSUFRemet", "Valor_ICMS_UF_Remetente");
            // vBCFCPUFDest is bound last, but since each call reads its own path, the order of
            // these bindings has no effect.
            xmlBinder_icms_inter.SetValue("./nfe:vBCFCPUFDest", "Base_Calculo_FCP_UF_Destino");
            return icms_inter;
        }
    }
}
