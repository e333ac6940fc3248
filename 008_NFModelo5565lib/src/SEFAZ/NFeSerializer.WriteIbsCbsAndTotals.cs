/*
 * Builds the IBS/CBS parts of an NF-e XML document and recomputes the invoice totals by reading
 * back item elements that were already written. The get* writers take an XmlDocument and a parent
 * node, create a child element with a fixed name, append it, and fill its leaf elements through
 * Utils.insertXmlElement, calling sub-writers for nested groups. Each writer returns early on a
 * null model object, or its caller guards it. The totaling methods walk the det children of the
 * infNFe node by local name, so namespace prefixes do not matter, and add up values parsed by
 * GetDecimalValue, which turns missing or unparseable text into zero. GetTotaisIBSCBSSomatorios
 * builds the IBSCBSTotal that getTotaisIBSCBSTot then serializes, so the det elements must already
 * be in the document when the totals are computed.
 */
using NFModelo5565_lib.ItemNF;
using NFModelo5565_lib.ItemNF.Impostos;
using NFModelo5565_lib.TotalRTC;
using System;
using System.Xml;

namespace NFModelo5565_lib.SEFAZ
{
    /// <summary>
    /// Classe auxiliar para serialização correta de campos que devem ser omitidos quando inexistentes
    /// </summary>
    public partial class NFeSerializer
    {
        /// <summary>
        /// Writes one gIBSCBSMono element under parent and leaves the document untouched when mono
        /// is null. Each of the four optional subgroups is written only when its property is set,
        /// in the fixed order padrao, retention, previously retained, deferral. The two item totals
        /// always come last, after whichever subgroups were written.
        /// </summary>
        private void getIBSCBS_Mono(XmlDocument doc, XmlNode parent, IBSCBSMono mono)
        {
            if (mono == null) return;

            XmlElement monoElem = doc.CreateElement("gIBSCBSMono");
            // The element is attached to parent before its children exist; the helpers below then
            // hang their own groups and leaf elements off monoElem.
            parent.AppendChild(monoElem);

            // The subgroup writers do not check their argument for null, so these guards are what
            // stop them from dereferencing a missing object.
            if (mono.MonoPadrao != null)
                getIBSCBS_MonoPadrao(doc, monoElem, mono.MonoPadrao);

            if (mono.MonoRetencao != null)
                getIBSCBS_MonoReten(doc, monoElem, mono.MonoRetencao);

            if (mono.MonoRetidoAnterior != null)
                getIBSCBS_MonoRet(doc, monoElem, mono.MonoRetidoAnterior);

            if (mono.MonoDiferimento != null)
                getIBSCBS_MonoDif(doc, monoElem, mono.MonoDiferimento);

            // Both item totals are taken from the model as given; nothing here recomputes them
            // from the subgroup values written above.
            Utils.insertXmlElement(doc, monoElem, "vTotIBSMonoItem", mono.TotalIBSMonoItem.dec2str(2, true));
            Utils.insertXmlElement(doc, monoElem, "vTotCBSMonoItem", mono.TotalCBSMonoItem.dec2str(2, true));
        }
        /// <summary>
        /// Expects a non-null padrao, which getIBSCBS_Mono guarantees with its check. The quantity
        /// and ad rem rates are passed 4 for dec2str, while the two money values are passed 2.
        /// </summary>
        private void getIBSCBS_MonoPadrao(XmlDocument doc, XmlNode parent, IBSCBS_MonoPadrao padrao)
        {
            XmlElement elem = doc.CreateElement("gMonoPadrao");
            parent.AppendChild(elem);
            Utils.insertXmlElement(doc, elem, "qBCMono", padrao.Quantidade.dec2str(4, true));
            Utils.insertXmlElement(doc, elem, "adRemIBS", padrao.AliquotaAdRemIBS.dec2str(4, true));
            Utils.insertXmlElement(doc, elem, "adRemCBS", padrao.AliquotaAdRemCBS.dec2str(4, true));
            Utils.insertXmlElement(doc, elem, "vIBSMono", padrao.ValorIBS.dec2str(2, true));
            Utils.insertXmlElement(doc, elem, "vCBSMono", padrao.ValorCBS.dec2str(2, true));
        }
        /// <summary>
        /// Has the same shape as gMonoPadrao, but the children alternate IBS rate, IBS value, CBS
        /// rate, CBS value instead of grouping both rates first.
        /// </summary>
        private void getIBSCBS_MonoReten(XmlDocument doc, XmlNode parent, IBSCBS_MonoReten reten)
        {
            XmlElement elem = doc.CreateElement("gMonoReten");
            parent.AppendChild(elem);
            Utils.insertXmlElement(doc, elem, "qBCMonoReten", reten.Quantidade.dec2str(4, true));
            Utils.insertXmlElement(doc, elem, "adRemIBSReten", reten.AliquotaIBS.dec2str(4, true));
            Utils.insertXmlElement(doc, elem, "vIBSMonoReten", reten.ValorIBS.dec2str(2, true));
            Utils.insertXmlElement(doc, elem, "adRemCBSReten", reten.AliquotaCBS.dec2str(4, true));
            Utils.insertXmlElement(doc, elem, "vCBSMonoReten", reten.ValorCBS.dec2str(2, true));
        }
        /// <summary>
        /// Mirrors the retention writer with the Ret suffix instead of Reten. The only difference
        /// in output is the element names, so the two must not be swapped when editing.
        /// </summary>
        private void getIBSCBS_MonoRet(XmlDocument doc, XmlNode parent, IBSCBS_MonoRet ret)
        {
            XmlElement elem = doc.CreateElement("gMonoRet");
            parent.AppendChild(elem);
            Utils.insertXmlElement(doc, elem, "qBCMonoRet", ret.Quantidade.dec2str(4, true));
            Utils.insertXmlElement(doc, elem, "adRemIBSRet", ret.AliquotaIBS.dec2str(4, true));
            Utils.insertXmlElement(doc, elem, "vIBSMonoRet", ret.ValorIBS.dec2str(2, true));
            Utils.insertXmlElement(doc, elem, "adRemCBSRet", ret.AliquotaCBS.dec2str(4, true));
            Utils.insertXmlElement(doc, elem, "vCBSMonoRet", ret.ValorCBS.dec2str(2, true));
        }
        /// <summary>
        /// Writes each deferral percentage, passed 4, followed by its deferred value, passed 2: the
        /// IBS pair first, then the CBS pair.
        /// </summary>
        private void getIBSCBS_MonoDif(XmlDocument doc, XmlNode parent, IBSCBS_MonoDif dif)
        {
            XmlElement elem = doc.CreateElement("gMonoDif");
            parent.AppendChild(elem);
            Utils.insertXmlElement(doc, elem, "pDifIBS", dif.PercentualDifIBS.dec2str(4, true));
            Utils.insertXmlElement(doc, elem, "vIBSMonoDif", dif.ValorDifIBS.dec2str(2, true));
            Utils.insertXmlElement(doc, elem, "pDifCBS", dif.PercentualDifCBS.dec2str(4, true));
            Utils.insertXmlElement(doc, elem, "vCBSMonoDif", dif.ValorDifCBS.dec2str(2, true));
        }
        /// <summary>
        /// A null transf means no gTransfCred at all. Otherwise the element is always appended, but
        /// each value is written only when it is greater than zero, so with both at zero or below
        /// the element ends up with no children.
        /// </summary>
        private void getIBSCBS_TransfCred(XmlDocument doc, XmlNode parent, IBSCBS_TransfCred transf)
        {
            if (transf == null) return;
            XmlElement elem = doc.CreateElement("gTransfCred");
            parent.AppendChild(elem);

            if (transf.ValorIBS > 0)
                Utils.insertXmlElement(doc, elem, "vIBS", transf.ValorIBS.dec2str(2, true));

            if (transf.ValorCBS > 0)
                Utils.insertXmlElement(doc, elem, "vCBS", transf.ValorCBS.dec2str(2, true));
        }

        /// <summary>
        /// competApur is inserted as the raw string from the model, with no formatting or
        /// validation. Both values are always written, even when zero.
        /// </summary>
        private void getIBSCBS_AjusteCompet(XmlDocument doc, XmlNode parent, IBSCBS_AjusteCompet ajuste)
        {
            if (ajuste == null) return;
            XmlElement elem = doc.CreateElement("gAjusteCompet");
            parent.AppendChild(elem);
            Utils.insertXmlElement(doc, elem, "competApur", ajuste.CompetenciaApuracao);
            Utils.insertXmlElement(doc, elem, "vIBS", ajuste.ValorIBS.dec2str(2, true));
            Utils.insertXmlElement(doc, elem, "vCBS", ajuste.ValorCBS.dec2str(2, true));
        }

        /// <summary>
        /// Writes the base and the code, then the IBS and CBS presumed-credit subgroups when
        /// present. Either or both may be absent, leaving gCredPresOper with only the base and the
        /// code.
        /// </summary>
        private void getIBSCBS_CredPresOper(XmlDocument doc, XmlNode parent, IBSCBS_CredPresOper cred)
        {
            if (cred == null) return;
            XmlElement elem = doc.CreateElement("gCredPresOper");
            parent.AppendChild(elem);
            Utils.insertXmlElement(doc, elem, "vBCCredPres", cred.BaseCalculo.dec2str(2, true));
            Utils.insertXmlElement(doc, elem, "cCredPres", cred.CodigoCredPres);
            if (cred.IBS != null) getIBSCBS_CredPresIBS(doc, elem, cred.IBS);
            if (cred.CBS != null) getIBSCBS_CredPresCBS(doc, elem, cred.CBS);
        }
        /// <summary>
        /// The IBS and CBS presumed-credit writers differ only in the element name. The percentage
        /// is passed 4; the value and the suspensive-condition value are passed 2.
        /// </summary>
        private void getIBSCBS_CredPresIBS(XmlDocument doc, XmlNode parent, IBSCBS_CredPres_IBS ibs)
        {
            XmlElement elem = doc.CreateElement("gIBSCredPres");
            parent.AppendChild(elem);
            Utils.insertXmlElement(doc, elem, "pCredPres", ibs.Percentual.dec2str(4, true));
            Utils.insertXmlElement(doc, elem, "vCredPres", ibs.Valor.dec2str(2, true));
            Utils.insertXmlElement(doc, elem, "vCredPresCondSus", ibs.ValorCondicaoSuspensiva.dec2str(2, true));
        }
        private void getIBSCBS_CredPresCBS(XmlDocument doc, XmlNode parent, IBSCBS_CredPres_CBS cbs)
        {
            XmlElement elem = doc.CreateElement("gCBSCredPres");
            parent.AppendChild(elem);
            Utils.insertXmlElement(doc, elem, "pCredPres", cbs.Percentual.dec2str(4, true));
            Utils.insertXmlElement(doc, elem, "vCredPres", cbs.Valor.dec2str(2, true));
            Utils.insertXmlElement(doc, elem, "vCredPresCondSus", cbs.ValorCondicaoSuspensiva.dec2str(2, true));
        }

        /// <summary>
        /// A null cred skips the group. tpCredPresIBSZFM takes the ToString() text of
        /// TipoCredPresZFM, so the type of that property decides which text ends up in the XML.
        /// </summary>
        private void getIBSCBS_CredPresIBSZFM(XmlDocument doc, XmlNode parent, IBSCBS_CredPresIBSZFM cred)
        {
            if (cred == null) return;
            XmlElement elem = doc.CreateElement("gCredPresIBSZFM");
            parent.AppendChild(elem);
            Utils.insertXmlElement(doc, elem, "competApur", cred.CompetenciaApuracao);
            Utils.insertXmlElement(doc, elem, "tpCredPresIBSZFM", cred.TipoCredPresZFM.ToString());
            Utils.insertXmlElement(doc, elem, "vCredPresIBSZFM", cred.ValorCredito.dec2str(2, true));
        }
        /// <summary>
        /// Appends ISTot with no condition, so a zero valorIS still produces the group with a zero
        /// vIS.
        /// </summary>
        private void getISTot(XmlDocument doc, XmlNode total, decimal valorIS)
        {
            XmlElement elem = doc.CreateElement("ISTot");
            total.AppendChild(elem);
            Utils.insertXmlElement(doc, elem, "vIS", valorIS.dec2str(2, true));
        }

        /// <summary>
        /// Returns the first direct child of parent whose local name equals elementName, read as a
        /// decimal. elementName is spliced into the XPath quotes unchanged, so it must not contain
        /// a single quote.
        /// </summary>
        private static decimal GetDecimalValue(XmlNode parent, string elementName)
        {
            // Busca o elemento ignorando o namespace
            var node = parent.SelectSingleNode($"./*[local-name()='{elementName}']");
            // A missing element counts as zero, which lets every running sum below skip absent
            // fields without a separate check.
            if (node == null) return 0m;

            string raw = node.InnerText?.Trim();
            // Examples: "100.00" parses in the invariant try as 100.00. "100,00" fails that try
            // because thousands separators are excluded, so pt-BR then gives 100.00. "1.234,56"
            // also falls through to pt-BR and yields 1234.56. "1.234" is accepted by the invariant
            // try as 1.234, not 1234.
            if (string.IsNullOrEmpty(raw)) return 0m;

            // 1. Tenta Invariante (formato XML: 100.00)
            if (decimal.TryParse(raw, System.Globalization.NumberStyles.Any & ~System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture, out decimal valInv))
                return valInv;

            // 2. Tenta pt-BR (formato Brasil: 100,00)
            if (decimal.TryParse(raw, System.Globalization.NumberStyles.Any, new System.Globalization.CultureInfo("pt-BR"), out decimal valBR))
                return valBR;

            // Text that neither culture can parse is treated as zero rather than raising an error,
            // so a malformed value silently drops out of the totals.
            return 0m;
        }
        /// <summary>
        /// soma os dados dos itens para os totais da tag total -aba totais da danfe
        /// </summary>
        /// <param name="infNFeNode"></param>
        private Total GetTotaisSomatorios(XmlNode infNFeNode)
        {
            // A null infNFeNode, or one with no det children, yields a Total whose summed fields
            // are all zero. Each item contributes from prod, imposto, ICMS, ICMSUFDest, IPI,
            // impostoDevol, PIS, COFINS and II independently, and a missing group simply adds
            // nothing. Sums are kept at full decimal precision, with no rounding in this method.
            decimal vProd = 0m, vFrete = 0m, vSeg = 0m, vDesc = 0m, vOutro = 0m, vICMS = 0m, vBC = 0m;
            decimal vICMSDeson = 0m, vBCST = 0m, vST = 0m, vIPI = 0m;
            decimal vFCP = 0m, vFCPST = 0m, vFCPSTRet = 0m, vII = 0m;
            decimal vICMSUFDest = 0m, vICMSUFRemet = 0m, vFCPUFDest = 0m;
            decimal PIS = 0m, COFINS = 0m, vIPIDevol = 0m;
            // The monophasic ICMS quantities and values stay zero unless _versao matches "4.00" in
            // the check inside the loop.
            decimal vICMSMonoRet = 0m, qBCMono = 0m, vICMSMono = 0m, qBCMonoReten = 0m, vICMSMonoReten = 0m, qBCMonoRet = 0m, vTotTrib = 0m;
            // Itera pelos itens (det)
            if (infNFeNode != null)
            {
                // Only det elements that are direct children of infNFeNode are matched, by local
                // name alone; items nested anywhere else are not counted.
                XmlNodeList detNodes = infNFeNode.SelectNodes("./*[local-name()='det']");
                foreach (XmlNode detNode in detNodes)
                {
                    XmlNode prodNode = detNode.SelectSingleNode("./*[local-name()='prod']");
                    if (prodNode != null)
                    {
                        // Freight, insurance, discount and other charges are summed as written in
                        // prod; a det without prod contributes none of them.
                        vProd += GetDecimalValue(prodNode, "vProd");
                        vFrete += GetDecimalValue(prodNode, "vFrete");
                        vSeg += GetDecimalValue(prodNode, "vSeg");
                        vDesc += GetDecimalValue(prodNode, "vDesc");
                        vOutro += GetDecimalValue(prodNode, "vOutro");
                    }
                    XmlNode impostoNode = detNode.SelectSingleNode("./*[local-name()='imposto']");
                    if (impostoNode != null)
                    {
                        // vTotTrib is read directly from imposto, not from any of its tax
                        // subgroups.
                        vTotTrib += GetDecimalValue(impostoNode, "vTotTrib");
                    }
                        // ICMS
                        XmlNode icmsNode = detNode.SelectSingleNode("./*[local-name()='imposto']/*[starts-with(local-name(), 'ICMS') and local-name() != 'ICMSUFDest']");
                    if (icmsNode != null)
                    {
                        XmlNode innerICMS = icmsNode.SelectSingleNode("./*");
                        if (innerICMS != null)
                        {
                            vBC += GetDecimalValue(innerICMS, "vBC");
                            vICMS += GetDecimalValue(innerICMS, "vICMS");
                            vICMSDeson += GetDecimalValue(innerICMS, "vICMSDeson");
                            vBCST += GetDecimalValue(innerICMS, "vBCST");
                            // The item field vICMSST feeds the running vST total, which later
                            // becomes Valor_ST.
                            vST += GetDecimalValue(innerICMS, "vICMSST");
                            vFCP += GetDecimalValue(innerICMS, "vFCP");
                            vFCPST += GetDecimalValue(innerICMS, "vFCPST");
                            vFCPSTRet += GetDecimalValue(innerICMS, "vFCPSTRet");

                        // This is an exact string match against _versao, so any other text,
                        // including "4.0", skips the monophasic fields.
                        if (_versao == "4.00")
                        {
                            qBCMono += GetDecimalValue(innerICMS, "qBCMono");
                            vICMSMono += GetDecimalValue(innerICMS, "vICMSMono");
                            qBCMonoReten += GetDecimalValue(innerICMS, "qBCMonoReten");
                            vICMSMonoReten += GetDecimalValue(innerICMS, "vICMSMonoReten");
                            qBCMonoRet += GetDecimalValue(innerICMS, "qBCMonoRet");
                            vICMSMonoRet += GetDecimalValue(innerICMS, "vICMSMonoRet");
                        }
                    }
                   }
                    // ICMSUFDest
                    XmlNode icmsUfDestNode = detNode.SelectSingleNode("./*[local-name()='imposto']/*[local-name()='ICMSUFDest']");
                    if (icmsUfDestNode != null)
                    {
                        // ICMSUFDest is read here on its own because the ICMS query above excludes
                        // it by name.
                        vICMSUFDest += GetDecimalValue(icmsUfDestNode, "vICMSUFDest");
                        vICMSUFRemet += GetDecimalValue(icmsUfDestNode, "vICMSUFRemet");
                        vFCPUFDest += GetDecimalValue(icmsUfDestNode, "vFCPUFDest");
                    }

                    // IPI
                    XmlNode ipiNode = detNode.SelectSingleNode("./*[local-name()='imposto']/*[local-name()='IPI']");
                    if (ipiNode != null)
                    {
                        // Only IPITrib contributes vIPI; an IPI group holding any other child adds
                        // nothing.
                        XmlNode innerIPI = ipiNode.SelectSingleNode("./*[local-name()='IPITrib']");
                        if (innerIPI != null)
                        {
                            vIPI += GetDecimalValue(innerIPI, "vIPI");
                        }
                    }

                    // IPI Devolvido
                    if (_versao == "4.00")
                    {
                        // Devolved IPI sits under impostoDevol, a sibling of imposto inside det,
                        // and is summed only when the version check passes.
                        XmlNode ipiDevNode = detNode.SelectSingleNode("./*[local-name()='impostoDevol']/*[local-name()='IPI']");
                        if (ipiDevNode != null)
                        {
                            vIPIDevol += GetDecimalValue(ipiDevNode, "vIPIDevol");
                        }
                    }
                    // PIS
                    XmlNode pisNode = detNode.SelectSingleNode("./*[local-name()='imposto']/*[local-name()='PIS']");
                    if (pisNode != null)
                    {
                        // PIS variants are tried in the order PISAliq, PISQtde, then PISOutr, and
                        // the first one found supplies vPIS. When PISNT is present the chain stops
                        // and the item adds nothing, even if a PISOutr is also there.
                        XmlNode innerPIS = pisNode.SelectSingleNode("./*[local-name()='PISAliq']");
                        if (innerPIS != null)
                        {
                            PIS += GetDecimalValue(innerPIS, "vPIS");
                        }
                        else 
                        {
                            XmlNode pisQTD = pisNode.SelectSingleNode("./*[local-name()='PISQtde']");
                            if (pisQTD != null)
                            {
                                PIS += GetDecimalValue(pisQTD, "vPIS");
                            }
                            else
                            {
                                XmlNode pisNT = pisNode.SelectSingleNode("./*[local-name()='PISNT']");
                                if (pisNT == null)
                                {
                                    XmlNode pisOutr = pisNode.SelectSingleNode("./*[local-name()='PISOutr']");
                                    if (pisOutr != null)
                                    {
                                        PIS += GetDecimalValue(pisOutr, "vPIS");
                                    }
                                }
                            }
                        }
                    }
                    // COFINS
                    XmlNode cofinsNode = detNode.SelectSingleNode("./*[local-name()='imposto']/*[local-name()='COFINS']");
                    if (cofinsNode != null)
                    {
                        // COFINS follows the same precedence as PIS: COFINSAliq, then COFINSQtde,
                        // then COFINSOutr, the last only when COFINSNT is absent.
                        XmlNode innerCOFINS = cofinsNode.SelectSingleNode("./*[local-name()='COFINSAliq']");
                        if (innerCOFINS != null)
                        {
                            COFINS += GetDecimalValue(innerCOFINS, "vCOFINS");
                        }
                        else 
                        { 
                            XmlNode innerCOFINSQTD = cofinsNode.SelectSingleNode("./*[local-name()='COFINSQtde']");
                            if (innerCOFINSQTD != null)
                            {
                                COFINS += GetDecimalValue(innerCOFINSQTD, "vCOFINS");
                            }
                            else
                            {            
                                XmlNode cofinsNT = cofinsNode.SelectSingleNode("./*[local-name()='COFINSNT']");
                                if (cofinsNT == null)
                                {
                                    XmlNode cofinsOutr = cofinsNode.SelectSingleNode("./*[local-name()='COFINSOutr']");
                                    if (cofinsOutr != null) {
                                        COFINS += GetDecimalValue(cofinsOutr, "vCOFINS");
                                    }
                                }
                            }

                        }
                    }
                    // II
                    XmlNode iiNode = detNode.SelectSingleNode("./*[local-name()='imposto']/*[local-name()='II']");
                    if (iiNode != null)
                    {
                        // vII is read directly from the II element, with no inner group to descend
                        // into.
                        vII += GetDecimalValue(iiNode, "vII");
                    }
                }
            }

            // Cria o objeto Total preenchendo os campos corretamente
            var total = new Total
            {
                ICMS = new ICMSTotal
                {
                    Base_Calculo = vBC,
                    Valor_ICMS = vICMS,
                    ICMSDeson = vICMSDeson,
                    Base_Calculo_ST = vBCST,
                    Valor_ST = vST,
                    Valor_FCP = vFCP,
                    Valor_FCP_ST = vFCPST,
                    Valor_FCP_Ret = vFCPSTRet,
                    Valor_ICMS_UF_Destino = vICMSUFDest,
                    Valor_ICMS_UF_Remetente = vICMSUFRemet,
                    Valor_ICMS_FCP_UF_Destino = vFCPUFDest,
                    Total_Produtos_Servicos = vProd,
                    Frete = vFrete,
                    Seguro = vSeg,
                    Desconto = vDesc,
                    Outro = vOutro,
                    IPI = vIPI,
                    Valor_IPI_Devolvido = vIPIDevol,
                    PIS = PIS,
                    COFINS = COFINS,
                    Imposto_Importacao = vII,
                    Qtd_Tributada_BC_Mono = qBCMono,
                    Valor_Tributado_BC_Mono = vICMSMono,
                    Qtd_Tributada_BC_Mono_Reten = qBCMonoReten,
                    Valor_Tributado_BC_Mono_Reten = vICMSMonoReten,
                    Qtd_Tributada_BC_Mono_Retido = qBCMonoRet,
                    Valor_Tributado_BC_Mono_Retido = vICMSMonoRet,
                    TotTrib = vTotTrib,
                    Total_NF = 0m 
                }
            };

            // Only the ICMS member of Total is filled. Within it, Total_NF is 0 and is not built
            // from the sums above.
            return total;
        }
        /// <summary>
        /// soma os totais de imposto dos campos IBS e CBS dos itens
        /// </summary>
        /// <param name="infNFeNode"></param>
        /// <returns></returns>
        private IBSCBSTotal GetTotaisIBSCBSSomatorios(XmlNode infNFeNode)
        {
            // Inicializa o objeto diretamente
            IBSCBSTotal getIBScbstot = new IBSCBSTotal();

            // Returns null when infNFeNode is null or when no item has an imposto/IBSCBS group;
            // getTotaisIBSCBSTot then writes no IBSCBSTot. Otherwise each numeric field is a plain
            // sum over items, and only IBS is derived afterwards.
            if (infNFeNode == null) return null;

            // Set by the first item that has IBSCBS. If no item sets it, the whole accumulated
            // result, IS included, is thrown away.
            bool existeIBSCBS = false; // Flag para controlar se a tag deve ser criada

            XmlNodeList detNodes = infNFeNode.SelectNodes("./*[local-name()='det']");

            foreach (XmlNode detNode in detNodes)
            {
                // 1. Busca o nó IS dentro do imposto do item
                XmlNode isNode = detNode.SelectSingleNode("./*[local-name()='imposto']/*[local-name()='IS']");
                if (isNode != null)
                {
                    // IS is summed from every item, even one without IBSCBS, but it survives only
                    // if some item sets the flag.
                    getIBScbstot.IS += GetDecimalValue(isNode, "vIS");
                }


                // 2. Busca o nó IBSCBS dentro do imposto do item
                XmlNode ibsNode = detNode.SelectSingleNode("./*[local-name()='imposto']/*[local-name()='IBSCBS']");

                if (ibsNode != null)
                {
                    existeIBSCBS = true;

                    // Helper local para extrair decimal de forma segura (TryParse)
                    decimal GetDec(XmlNode parent, string name) => GetDecimalValue(parent, name);

                    // --- Aba gIBSCBS (Bases e Totais de Impostos) ---
                    XmlNode gIBSCBSNode = ibsNode.SelectSingleNode("./*[local-name()='gIBSCBS']");
                    if (gIBSCBSNode != null)
                    {
                        // vBC from gIBSCBS accumulates into BaseCalculo. The UF, municipal and CBS
                        // subgroups inside it are each optional.
                        getIBScbstot.BaseCalculo += GetDec(gIBSCBSNode, "vBC");

                        // gIBSUF
                        XmlNode ufNode = gIBSCBSNode.SelectSingleNode("./*[local-name()='gIBSUF']");
                        if (ufNode != null)
                        {
                            getIBScbstot.IBSUF += GetDec(ufNode, "vIBSUF");
                            getIBScbstot.IBSUF_Diferimento += GetDec(ufNode, "vDif");     // Mapeado para preencher gIBSUF
                            getIBScbstot.IBSUF_Devolucao += GetDec(ufNode, "vDevTrib");   // Mapeado para preencher gIBSUF
                        }

                        // gIBSMun
                        XmlNode munNode = gIBSCBSNode.SelectSingleNode("./*[local-name()='gIBSMun']");
                        if (munNode != null)
                        {
                            getIBScbstot.IBSMun += GetDec(munNode, "vIBSMun");
                            getIBScbstot.IBSMun_Diferimento += GetDec(munNode, "vDif");   // Mapeado para preencher gIBSMun
                            getIBScbstot.IBSMun_Devolucao += GetDec(munNode, "vDevTrib"); // Mapeado para preencher gIBSMun
                        }

                        // gCBS
                        XmlNode cbsNode = gIBSCBSNode.SelectSingleNode("./*[local-name()='gCBS']");
                        if (cbsNode != null)
                        {
                            getIBScbstot.CBS += GetDec(cbsNode, "vCBS");
                            // The CBS deferral and devolution values use the same element names,
                            // vDif and vDevTrib, as the UF and municipal groups; only the parent
                            // node tells them apart.
                            getIBScbstot.CBS_Diferimento += GetDec(cbsNode, "vDif");
                            getIBScbstot.CBS_Devolucao += GetDec(cbsNode, "vDevTrib");
                        }
                    }

                    // --- Aba gEstornoCred ---
                    XmlNode estornoNode = ibsNode.SelectSingleNode("./*[local-name()='gEstornoCred']");
                    if (estornoNode != null)
                    {
                        // Credit reversal is summed separately for IBS and CBS, and is written
                        // later only when either total is positive.
                        getIBScbstot.IBS_Estorno += GetDec(estornoNode, "vIBSEstCred");
                        getIBScbstot.CBS_Estorno += GetDec(estornoNode, "vCBSEstCred");
                    }

                    // --- Aba gCredPresOper (Créditos Presumidos) ---
                    XmlNode credPresNode = ibsNode.SelectSingleNode("./*[local-name()='gCredPresOper']");
                    if (credPresNode != null)
                    {
                        // gIBSCredPres
                        XmlNode credPresIBS = credPresNode.SelectSingleNode("./*[local-name()='gIBSCredPres']");
                        if (credPresIBS != null)
                        {
                            // The presumed credit and its suspensive-condition part are kept in
                            // separate fields because the totals group reports them as separate
                            // elements.
                            getIBScbstot.IBS_CredPres += GetDec(credPresIBS, "vCredPres");
                            getIBScbstot.IBS_CredPresCondSus += GetDec(credPresIBS, "vCredPresCondSus");
                        }

                        // gCBSCredPres
                        XmlNode credPresCBS = credPresNode.SelectSingleNode("./*[local-name()='gCBSCredPres']");
                        if (credPresCBS != null)
                        {
                            getIBScbstot.CBS_CredPres += GetDec(credPresCBS, "vCredPres");
                            getIBScbstot.CBS_CredPresCondSus += GetDec(credPresCBS, "vCredPresCondSus");
                        }
                    }

                    // --- Aba gIBSCBSMono (Tributação Monofásica) ---
                    XmlNode tribMonoNode = ibsNode.SelectSingleNode("./*[local-name()='gIBSCBSMono']");
                    if (tribMonoNode != null)
                    {
                        // gMonoPadrao
                        XmlNode monoPadrao = tribMonoNode.SelectSingleNode("./*[local-name()='gMonoPadrao']");
                        if (monoPadrao != null)
                        {
                            // Only the standard, retention and previously retained monophasic
                            // values are totaled. gMonoDif and the per-item
                            // vTotIBSMonoItem/vTotCBSMonoItem are not read here.
                            getIBScbstot.IBS_Mono += GetDec(monoPadrao, "vIBSMono");
                            getIBScbstot.CBS_Mono += GetDec(monoPadrao, "vCBSMono");
                        }

                        // gMonoReten
                        XmlNode monoReten = tribMonoNode.SelectSingleNode("./*[local-name()='gMonoReten']");
                        if (monoReten != null)
                        {
                            getIBScbstot.IBS_MonoReten += GetDec(monoReten, "vIBSMonoReten");
                            getIBScbstot.CBS_MonoReten += GetDec(monoReten, "vCBSMonoReten");
                        }

                        // gMonoRet
                        XmlNode monoRet = tribMonoNode.SelectSingleNode("./*[local-name()='gMonoRet']");
                        if (monoRet != null)
                        {
                            getIBScbstot.IBS_MonoRet += GetDec(monoRet, "vIBSMonoRet");
                            getIBScbstot.CBS_MonoRet += GetDec(monoRet, "vCBSMonoRet");
                        }
                    }
                }
            }

            if (!existeIBSCBS) return null;


            // IBS is derived from the UF and municipal sums, rounded to 2 places with Math.Round's
            // default to-even rule. For example, 10.004 + 2.001 = 12.005 becomes 12.00, while
            // 12.015 becomes 12.02. The other fields stay unrounded.
            if (getIBScbstot != null)
                getIBScbstot.IBS = Math.Round(getIBScbstot.IBSUF + getIBScbstot.IBSMun, 2);
            // Retorna o objeto preenchido
            return getIBScbstot;
        }
        /// <summary>
        /// Serializes the aggregate from GetTotaisIBSCBSSomatorios under total. A null aggregate,
        /// which that method returns when no item had IBSCBS, writes nothing.
        /// </summary>
        private void getTotaisIBSCBSTot(XmlDocument doc, XmlNode total, IBSCBSTotal ibsTot)
        {
            if (ibsTot == null) return;

            XmlElement IBSCBSTot = doc.CreateElement("IBSCBSTot");
            total.AppendChild(IBSCBSTot);
            // Every field of every group below is written even when zero; gEstornoCred is the one
            // exception.
            Utils.insertXmlElement(doc, IBSCBSTot, "vBCIBSCBS", ibsTot.BaseCalculo.dec2str(2, true));

            // --- Grupo gIBS ---
            XmlElement gIBS = doc.CreateElement("gIBS");
            IBSCBSTot.AppendChild(gIBS);

            XmlElement gIBSUF = doc.CreateElement("gIBSUF");
            gIBS.AppendChild(gIBSUF);
            // Inside gIBSUF and gIBSMun, the deferral and devolution values come before the tax
            // value, and the elements appear in the order of these calls.
            Utils.insertXmlElement(doc, gIBSUF, "vDif", ibsTot.IBSUF_Diferimento.dec2str(2, true));
            Utils.insertXmlElement(doc, gIBSUF, "vDevTrib", ibsTot.IBSUF_Devolucao.dec2str(2, true));
            Utils.insertXmlElement(doc, gIBSUF, "vIBSUF", ibsTot.IBSUF.dec2str(2, true));

            XmlElement gIBSMun = doc.CreateElement("gIBSMun");
            gIBS.AppendChild(gIBSMun);
            Utils.insertXmlElement(doc, gIBSMun, "vDif", ibsTot.IBSMun_Diferimento.dec2str(2, true));
            Utils.insertXmlElement(doc, gIBSMun, "vDevTrib", ibsTot.IBSMun_Devolucao.dec2str(2, true));
            Utils.insertXmlElement(doc, gIBSMun, "vIBSMun", ibsTot.IBSMun.dec2str(2, true));

            // This vIBS is the rounded UF-plus-municipal sum, and it is placed after both
            // subgroups within gIBS.
            Utils.insertXmlElement(doc, gIBS, "vIBS", ibsTot.IBS.dec2str(2, true));
            Utils.insertXmlElement(doc, gIBS, "vCredPres", ibsTot.IBS_CredPres.dec2str(2, true));
            Utils.insertXmlElement(doc, gIBS, "vCredPresCondSus", ibsTot.IBS_CredPresCondSus.dec2str(2, true));

            // --- Grupo gCBS ---
            XmlElement gCBS = doc.CreateElement("gCBS");
            IBSCBSTot.AppendChild(gCBS);
            Utils.insertXmlElement(doc, gCBS, "vDif", ibsTot.CBS_Diferimento.dec2str(2, true));
            Utils.insertXmlElement(doc, gCBS, "vDevTrib", ibsTot.CBS_Devolucao.dec2str(2, true));
            Utils.insertXmlElement(doc, gCBS, "vCBS", ibsTot.CBS.dec2str(2, true));
            Utils.insertXmlElement(doc, gCBS, "vCredPres", ibsTot.CBS_CredPres.dec2str(2, true));
            Utils.insertXmlElement(doc, gCBS, "vCredPresCondSus", ibsTot.CBS_CredPresCondSus.dec2str(2, true));

            // --- Grupo gMono ---
            XmlElement gMono = doc.CreateElement("gMono");
            IBSCBSTot.AppendChild(gMono);
            // gMono is always appended, so a document without monophasic items still carries six
            // zero values.
            Utils.insertXmlElement(doc, gMono, "vIBSMono", ibsTot.IBS_Mono.dec2str(2, true));
            Utils.insertXmlElement(doc, gMono, "vCBSMono", ibsTot.CBS_Mono.dec2str(2, true));
            Utils.insertXmlElement(doc, gMono, "vIBSMonoReten", ibsTot.IBS_MonoReten.dec2str(2, true));
            Utils.insertXmlElement(doc, gMono, "vCBSMonoReten", ibsTot.CBS_MonoReten.dec2str(2, true));
            Utils.insertXmlElement(doc, gMono, "vIBSMonoRet", ibsTot.IBS_MonoRet.dec2str(2, true));
            Utils.insertXmlElement(doc, gMono, "vCBSMonoRet", ibsTot.CBS_MonoRet.dec2str(2, true));

            // --- Grupo gEstornoCred ---
            if (ibsTot.IBS_Estorno > 0 || ibsTot.CBS_Estorno > 0)
            {
                // Reached when the IBS or CBS reversal is above zero. If only one of them is, the
                // other is still written, as zero.
                XmlElement gEstorno = doc.CreateElement("gEstornoCred");
                IBSCBSTot.AppendChild(gEstorno);
                Utils.insertXmlElement(doc, gEstorno, "vIBSEstCred", ibsTot.IBS_Estorno.dec2str(2, true));
                Utils.insertXmlElement(doc, gEstorno, "vCBSEstCred", ibsTot.CBS_Estorno.dec2str(2, true));
            }
        }
    }
}
