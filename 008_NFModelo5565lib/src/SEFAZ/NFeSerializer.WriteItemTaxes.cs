/*
 * Writes the tax groups of one invoice item as XML elements under the node it is given. The groups
 * covered are interstate ICMS, IPI, import tax, PIS, COFINS and their ST forms, ISSQN, additional
 * item info, returned IPI, IS and IBS/CBS. Each writer is handed the shared XmlDocument, the
 * parent node and one tax object. Most writers return without output when the object is null.
 * Elements come out in the order the calls are made, so reordering any insert changes the element
 * order in the output. The version-dependent parts read the shared _versao field of the partial
 * class.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using NFModelo5565_lib.ItemNF.Impostos;

namespace NFModelo5565_lib.SEFAZ;

public partial class NFeSerializer
{
   /// <summary>
   /// Adds an ICMSUFDest group only when the object is non-null. Inside it, the FCP base is written
   /// only when _versao is exactly "4.00" and the base is positive. The FCP percentage and FCP
   /// value are each written only when positive. The remaining six fields are written even when
   /// zero.
   /// </summary>
   private void getICMSINTERESTAUAL(XmlDocument doc, XmlNode node, ICMSINTERESTAUAL p_icmsinter)
   {	   
	   if (p_icmsinter is not null)
       {
           XmlElement icmsinfo = doc.CreateElement("ICMSUFDest");
           node.AppendChild(icmsinfo);
           Utils.insertXmlElement(doc, icmsinfo, "vBCUFDest", p_icmsinter.Base_Calculo_ICMS_UF_Destino.dec2str(2, true));
           // A string comparison: any other version text, such as "4.0", leaves vBCFCPUFDest out.
           if ((_versao == "4.00"))
           {
               if (p_icmsinter.Base_Calculo_FCP_UF_Destino > 0)
               {
                   Utils.insertXmlElement(doc, icmsinfo, "vBCFCPUFDest", p_icmsinter.Base_Calculo_FCP_UF_Destino.dec2str(2, true));
               }
           }

           if (p_icmsinter.Perc_ICMS_FCP_UF_Destino > 0)
           {
               Utils.insertXmlElement(doc, icmsinfo, "pFCPUFDest", p_icmsinter.Perc_ICMS_FCP_UF_Destino.dec2str(2, true));
           }
           Utils.insertXmlElement(doc, icmsinfo, "pICMSUFDest", p_icmsinter.Aliquota_ICMS_UF_Destino.dec2str(2, true));
           Utils.insertXmlElement(doc, icmsinfo, "pICMSInter", p_icmsinter.Aliquota_Inter_Envolvidas.dec2str(2, true));
           Utils.insertXmlElement(doc, icmsinfo, "pICMSInterPart", p_icmsinter.Perc_Prov_ICMS_Interestadual.dec2str(2, true));
           if (p_icmsinter.Valor_ICMS_FCP_UF_Destino > 0)
           {
               Utils.insertXmlElement(doc, icmsinfo, "vFCPUFDest", p_icmsinter.Valor_ICMS_FCP_UF_Destino.dec2str(2, true));
           }
           Utils.insertXmlElement(doc, icmsinfo, "vICMSUFDest", p_icmsinter.Valor_ICMS_UF_Destino.dec2str(2, true));
           Utils.insertXmlElement(doc, icmsinfo, "vICMSUFRemet", p_icmsinter.Valor_ICMS_UF_Remetente.dec2str(2, true));
       }
   }
      
   /// <summary>
   /// Unlike most writers here, this one has no null guard, so p_ipi must be non-null. The IPI
   /// element is attached before its children are added.
   /// </summary>
   private void getIPI(XmlDocument doc, XmlNode node, IPI p_ipi)
   {
	   XmlElement ipiinfo = doc.CreateElement("IPI");
       node.AppendChild(ipiinfo);

       // clEnq is written only for version "3.10". cEnq is written for every version.
       if ((_versao == "3.10"))
       {
           if (p_ipi.Enquadramento != "")
           {
               Utils.insertIfNotEmpty(doc, ipiinfo, "clEnq", p_ipi.Enquadramento);
           }
       }
       if (p_ipi.CNPJ_Produtor != "")
       {
           // The producer's CNPJ goes through the normalizer before insertion. Only the result of
           // that call is written, not the raw field.
           Utils.insertIfNotEmpty(doc, ipiinfo, "CNPJProd", SyriVia.Utils.NormalizarDocumentoAlfanumerico(p_ipi.CNPJ_Produtor));
       }

       if (p_ipi.Codigo_Selo != "")
       {
           Utils.insertIfNotEmpty(doc, ipiinfo, "cSelo", p_ipi.Codigo_Selo);
       }

       // A zero seal quantity leaves qSelo out. A nonzero one is written with zero decimals.
       if (p_ipi.Quantidade_Selo != 0)
       {
           Utils.insertIfNotEmpty(doc, ipiinfo, "qSelo", p_ipi.Quantidade_Selo.dec2str(0));
       }

       Utils.insertXmlElement(doc, ipiinfo, "cEnq", p_ipi.Codigo_Enquadramento);

       XmlElement ipitrib;
       // Four CSTs produce the taxed IPITrib subgroup with base, rate and value. Any other value,
       // including ones not named in this switch, produces IPINT with only the CST.
       switch (p_ipi.CST)
       {
           case eCST_IPI.EntradaRecuperacaoCredito:
           case eCST_IPI.OutrasEntradas:
           case eCST_IPI.SaidaTributada:
           case eCST_IPI.OutrasSaidas:
               ipitrib = doc.CreateElement("IPITrib");
               ipiinfo.AppendChild(ipitrib);
               // The "0#" format pads the CST to two digits, so a CST of 5 is written as "05" and
               // 50 stays "50".
               Utils.insertXmlElement(doc, ipitrib, "CST", ((int)p_ipi.CST).ToString("0#"));
               // A zero base is written as the literal "0" instead of going through dec2str. A
               // nonzero base uses dec2str's default arguments.
               Utils.insertXmlElement(doc, ipitrib, "vBC", p_ipi.Base_Calculo == 0 ? "0" : p_ipi.Base_Calculo.dec2str());
               Utils.insertXmlElement(doc, ipitrib, "pIPI", p_ipi.Aliquota_IPI.dec2str(2, true));
               Utils.insertXmlElement(doc, ipitrib, "vIPI", p_ipi.Valor_IPI.dec2str(2, true));
               break;

           default:
               ipitrib = doc.CreateElement("IPINT");
               ipiinfo.AppendChild(ipitrib);
               Utils.insertXmlElement(doc, ipitrib, "CST", ((int)p_ipi.CST).ToString("0#"));
               break;
       }
   }
   
   /// <summary>
   /// Writes the import-tax group only for a non-null object. All four amounts are written with two
   /// decimals, zeros included.
   /// </summary>
   private void getII(XmlDocument doc, XmlNode node, II p_ii)
   {
	   if (p_ii is not null)
       {
           XmlElement ii = doc.CreateElement("II");
           node.AppendChild(ii);
           Utils.insertXmlElement(doc, ii, "vBC", p_ii.Base_Calculo.dec2str(2));
           Utils.insertXmlElement(doc, ii, "vDespAdu", p_ii.DespAdu.dec2str(2));
           Utils.insertXmlElement(doc, ii, "vII", p_ii.Valor.dec2str(2));
           Utils.insertXmlElement(doc, ii, "vIOF", p_ii.IOF.dec2str(2));
       }
   }

   /// <summary>
   /// Returns without output for null. A CST of 0 is replaced on the caller's object itself, so the
   /// change is still visible after the call returns.
   /// </summary>
   private void getPIS(XmlDocument doc, XmlNode node, PIS p_pis)
   {
	   if (p_pis == null)
           return;

       if (p_pis.CST == 0)
           p_pis.CST = eCST_PIS.SemIncidenciaContribuicao;

       // PIS is attached to the item first. The chosen subgroup is filled and then appended at the
       // end.
       XmlElement pisinfo = doc.CreateElement("PIS");
       node.AppendChild(pisinfo);
       XmlElement xpisaliq = null;

       // The CST picks the subgroup. PISAliq carries a percentage rate, PISQtde carries quantity
       // times a per-unit amount, and PISNT carries the CST alone. PISOutr is the fallback for
       // OutrasOperacoes and for any unlisted value.
       switch (p_pis.CST)
       {
           case eCST_PIS.AliquotaNormal:
           case eCST_PIS.AliquotaDiferenciada:
               xpisaliq = doc.CreateElement("PISAliq");
               Utils.insertXmlElement(doc, xpisaliq, "CST", ((int)p_pis.CST).int2str(2));
               Utils.insertXmlElement(doc, xpisaliq, "vBC", p_pis.Base_Calculo.dec2str());
               Utils.insertXmlElement(doc, xpisaliq, "pPIS", p_pis.Aliquota.dec2str());
               Utils.insertXmlElement(doc, xpisaliq, "vPIS", p_pis.Valor.dec2str());
               break;

           case eCST_PIS.OperacaoTributavel:
               xpisaliq = doc.CreateElement("PISQtde");
               Utils.insertXmlElement(doc, xpisaliq, "CST", ((int)p_pis.CST).int2str(2));
               // Quantity and per-unit amount use four decimals, while the value uses dec2str's
               // default.
               Utils.insertXmlElement(doc, xpisaliq, "qBCProd", p_pis.Quantidade.dec2str(4));
               Utils.insertXmlElement(doc, xpisaliq, "vAliqProd", p_pis.Aliquota_Reais.dec2str(4));
               Utils.insertXmlElement(doc, xpisaliq, "vPIS", p_pis.Valor.dec2str());
               break;

           case eCST_PIS.AliquotaZeroMono:
           case eCST_PIS.SubstituicaoTributaria:
           case eCST_PIS.AliquotaZero:
           case eCST_PIS.IsentaContribuicao:
           case eCST_PIS.SemIncidenciaContribuicao:
           case eCST_PIS.SuspensaoContribuicao:
               xpisaliq = doc.CreateElement("PISNT");
               Utils.insertXmlElement(doc, xpisaliq, "CST", ((int)p_pis.CST).int2str(2));
               break;

           case eCST_PIS.OutrasOperacoes:
           default:
               xpisaliq = doc.CreateElement("PISOutr");
               Utils.insertXmlElement(doc, xpisaliq, "CST", ((int)p_pis.CST).int2str(2));
               // In this branch the amounts use dec2str(2, true), unlike the default-argument
               // calls in PISAliq.
               Utils.insertXmlElement(doc, xpisaliq, "vBC", p_pis.Base_Calculo.dec2str(2, true));
               Utils.insertXmlElement(doc, xpisaliq, "pPIS", p_pis.Aliquota.dec2str(2, true));
               Utils.insertXmlElement(doc, xpisaliq, "vPIS", p_pis.Valor.dec2str(2, true));
               break;
       }

       if (xpisaliq != null)
           pisinfo.AppendChild(xpisaliq);
   }

   /// <summary>
   /// Mirrors getPIS with COFINS elements and the same CST-to-subgroup mapping. A CST of 0 is
   /// rewritten on the caller's object to SemIncidenciaContribuicao.
   /// </summary>
   private void getCOFINS(XmlDocument doc, XmlNode node, COFINS p_cofins)
   {
	   if (p_cofins == null)
           return;

       if (p_cofins.CST == 0)
           p_cofins.CST = eCST_COFINS.SemIncidenciaContribuicao;

       XmlElement cofinsinfo = doc.CreateElement("COFINS");
       node.AppendChild(cofinsinfo);
       XmlElement xcofinstrib = null;

       switch (p_cofins.CST)
       {
           case eCST_COFINS.AliquotaNormal:
           case eCST_COFINS.AliquotaDiferenciada:
               xcofinstrib = doc.CreateElement("COFINSAliq");
               Utils.insertXmlElement(doc, xcofinstrib, "CST", ((int)p_cofins.CST).int2str(2));
               Utils.insertXmlElement(doc, xcofinstrib, "vBC", p_cofins.Base_Calculo.dec2str());
               Utils.insertXmlElement(doc, xcofinstrib, "pCOFINS", p_cofins.Aliquota.dec2str());
               Utils.insertXmlElement(doc, xcofinstrib, "vCOFINS", p_cofins.Valor.dec2str());
               break;

           case eCST_COFINS.OperacaoTributavel:
               xcofinstrib = doc.CreateElement("COFINSQtde");
               Utils.insertXmlElement(doc, xcofinstrib, "CST", ((int)p_cofins.CST).int2str(2));
               Utils.insertXmlElement(doc, xcofinstrib, "qBCProd", p_cofins.Quantidade.dec2str(4));
               Utils.insertXmlElement(doc, xcofinstrib, "vAliqProd", p_cofins.Aliquota_Reais.dec2str(4));
               Utils.insertXmlElement(doc, xcofinstrib, "vCOFINS", p_cofins.Valor.dec2str());
               break;

           case eCST_COFINS.AliquotaZeroMono:
           case eCST_COFINS.SubstituicaoTributaria:
           case eCST_COFINS.AliquotaZero:
           case eCST_COFINS.IsentaContribuicao:
           case eCST_COFINS.SemIncidenciaContribuicao:
           case eCST_COFINS.SuspensaoContribuicao:
               xcofinstrib = doc.CreateElement("COFINSNT");
               Utils.insertXmlElement(doc, xcofinstrib, "CST", ((int)p_cofins.CST).int2str(2));
               break;

           case eCST_COFINS.OutrasOperacoes:
           default:
               xcofinstrib = doc.CreateElement("COFINSOutr");
               Utils.insertXmlElement(doc, xcofinstrib, "CST", ((int)p_cofins.CST).int2str(2));
               Utils.insertXmlElement(doc, xcofinstrib, "vBC", p_cofins.Base_Calculo.dec2str(2, true));
               Utils.insertXmlElement(doc, xcofinstrib, "pCOFINS", p_cofins.Aliquota.dec2str(2, true));
               Utils.insertXmlElement(doc, xcofinstrib, "vCOFINS", p_cofins.Valor.dec2str(2, true));
               break;
       }

       if (xcofinstrib != null)
           cofinsinfo.AppendChild(xcofinstrib);
   }

   /// <summary>
   /// Writes PISST for a non-null object. The rate-based pair and the quantity-based pair are both
   /// written, whichever one actually applies.
   /// </summary>
   private void getPISST(XmlDocument doc, XmlNode node, PISST p_pis)
   {
	   if (p_pis is not null)
       {
           XmlElement pisst = doc.CreateElement("PISST");
           node.AppendChild(pisst);
           Utils.insertXmlElement(doc, pisst, "vBC", p_pis.Base_Calculo.dec2str());
           Utils.insertXmlElement(doc, pisst, "pPIS", p_pis.Aliquota.dec2str());
           Utils.insertXmlElement(doc, pisst, "qBCProd", p_pis.Quantidade.dec2str(4));
           Utils.insertXmlElement(doc, pisst, "vAliqProd", p_pis.Aliquota_Reais.dec2str(4));
           Utils.insertXmlElement(doc, pisst, "vPIS", p_pis.Valor.dec2str());
       }
   }
   
   /// <summary>
   /// Writes COFINSST for a non-null object. Like PISST, it writes both the percentage fields and
   /// the quantity fields together.
   /// </summary>
   private void getCOFINSST(XmlDocument doc, XmlNode node, COFINSST p_cofins)
   {
	   if (p_cofins is not null)
       {
           XmlElement cofinsst = doc.CreateElement("COFINSST");
           node.AppendChild(cofinsst);
           Utils.insertXmlElement(doc, cofinsst, "vBC", p_cofins.Base_Calculo.dec2str());
           Utils.insertXmlElement(doc, cofinsst, "pCOFINS", p_cofins.Aliquota.dec2str());
           Utils.insertXmlElement(doc, cofinsst, "qBCProd", p_cofins.Quantidade.dec2str(4));
           Utils.insertXmlElement(doc, cofinsst, "vAliqProd", p_cofins.Aliquota_Reais.dec2str(4));
           Utils.insertXmlElement(doc, cofinsst, "vCOFINS", p_cofins.Valor.dec2str());
       }
   }

   /// <summary>
   /// Writes every ISSQN field unconditionally once the object is non-null. Nothing is skipped for
   /// zero or empty values at this level.
   /// </summary>
   private void getISSQN(XmlDocument doc, XmlNode node, ISSQN p_iss)
   {
	   if (p_iss is not null)
       {
           XmlElement issqn = doc.CreateElement("ISSQN");
           node.AppendChild(issqn);
           Utils.insertXmlElement(doc, issqn, "vBC", p_iss.Base_Calculo.dec2str());
           Utils.insertXmlElement(doc, issqn, "vAliq", p_iss.Aliquota.dec2str());
           Utils.insertXmlElement(doc, issqn, "vISSQN", p_iss.Valor.dec2str());
           // cMunFG and cMun below are both filled from the same municipality property.
           Utils.insertXmlElement(doc, issqn, "cMunFG", p_iss.Codidgo_municipio.ToString());
           // In "#0##" the '0' placeholder forces at least three digits, so 7 becomes "007" and
           // 1401 stays "1401".
           Utils.insertXmlElement(doc, issqn, "cListServ", p_iss.Codigo_LS.ToString("#0##"));
           Utils.insertXmlElement(doc, issqn, "vDeducao", p_iss.Deducao.dec2str());
           Utils.insertXmlElement(doc, issqn, "vOutro", p_iss.Outro.dec2str());
           Utils.insertXmlElement(doc, issqn, "vDescIncond", p_iss.DescIncond.dec2str());
           Utils.insertXmlElement(doc, issqn, "vDescCond", p_iss.DescCond.dec2str());
           Utils.insertXmlElement(doc, issqn, "vISSRet", p_iss.ISSRet.dec2str());
           Utils.insertXmlElement(doc, issqn, "indISS", p_iss.indISS.ToString());
           Utils.insertXmlElement(doc, issqn, "cServico", p_iss.Codigo_Servico);
           Utils.insertXmlElement(doc, issqn, "cMun", p_iss.Codidgo_municipio.ToString());
           Utils.insertXmlElement(doc, issqn, "cPais", p_iss.Codigo_pais.ToString());
           Utils.insertXmlElement(doc, issqn, "nProcesso", p_iss.Processo);
           // The boolean is mapped to "1" for true and "2" for false.
           Utils.insertXmlElement(doc, issqn, "indIncentivo", p_iss.Ind_Incentivo  ? "1" : "2");
       }
   }
   
   /// <summary>
   /// infAdProd is skipped when the object is null or its text is the empty string. Whitespace-only
   /// text is still written.
   /// </summary>
   private void getInfoAdic(XmlDocument doc, XmlNode node, InformacoesAdicionaisProd p_info)
   {
	   if (p_info != null && p_info.Informacoes != "")
       {
           XmlElement ia = doc.CreateElement("infAdProd");
           // Setting InnerText lets XmlDocument escape characters such as '<' and '&' in the free
           // text.
           ia.InnerText = p_info.Informacoes;
           node.AppendChild(ia);
       }
   }
   
   /// <summary>
   /// Writes the returned-IPI block only when both the percentage and the value are positive. For
   /// example, a 100% return with a value of 0 writes nothing.
   /// </summary>
   private void getImpostoDevol(XmlDocument doc, XmlNode node, ItemNFe p_info)
   {
	   if ((p_info is not null && p_info.Percentual_IPI_Devolvido > 0 && p_info.Valor_IPI_Devolvido > 0))
       {
           XmlElement impostoDevol = doc.CreateElement("impostoDevol");
           node.AppendChild(impostoDevol);
           Utils.insertXmlElement(doc, impostoDevol, "pDevol", p_info.Percentual_IPI_Devolvido.dec2str(2, true));
           // The nested IPI element here holds only vIPIDevol. It is separate from the item's main
           // IPI group.
           XmlElement ipid = doc.CreateElement("IPI");
           impostoDevol.AppendChild(ipid);
           Utils.insertXmlElement(doc, ipid, "vIPIDevol", p_info.Valor_IPI_Devolvido.dec2str(2, true));
       }
   }
   
   /// <summary>
   /// Returns without output for null. Otherwise it writes the CST and classification and then the
   /// detail fields, all directly inside the same IS element.
   /// </summary>
   private void getIS(XmlDocument doc, XmlNode imposto, IS isTrib)
   {
	   if (isTrib == null)
       {
           return;
       }

       XmlElement isElement = doc.CreateElement("IS");
       imposto.AppendChild(isElement);

       Utils.insertXmlElement(doc, isElement, "CSTIS", isTrib.CSTIS);
       Utils.insertXmlElement(doc, isElement, "cClassTribIS", isTrib.ClassificacaoTributariaIS);

       getIS_Detalhe(doc, isElement, isTrib);
   }

   /// <summary>
   /// Writes the IS amounts into parent in a fixed order. Base and value are always written once
   /// isTrib is non-null.
   /// </summary>
   private void getIS_Detalhe(XmlDocument doc, XmlNode parent, IS isTrib)
   {
	   if (isTrib == null)
       {
           return;
       }

       Utils.insertXmlElement(doc, parent, "vBCIS", isTrib.BaseCalculo.dec2str(2, true));
       
       // A percentage rate is written only when positive.
       if (isTrib.AliquotaPercentual > 0)
       {
           Utils.insertXmlElement(doc, parent, "pIS", isTrib.AliquotaPercentual.dec2str(4, true));
       }

       // A positive specific rate also brings in the taxable unit and quantity. With a specific
       // rate of 0, all three fields are left out.
       if (isTrib.AliquotaEspecifica > 0)
       {
           Utils.insertXmlElement(doc, parent, "pISEspec", isTrib.AliquotaEspecifica.dec2str(4, true));
           Utils.insertXmlElement(doc, parent, "uTrib", isTrib.UnidadeTributavel);
           Utils.insertXmlElement(doc, parent, "qTrib", isTrib.QuantidadeTributavel.dec2str(4, true));
       }

       Utils.insertXmlElement(doc, parent, "vIS", isTrib.ValorIS.dec2str(2, true));
   }

   /// <summary>
   /// Writes the IBSCBS group only when TemDadosIBSCBS accepts the object. compraGov flows down to
   /// the rate-reduction calculation and decides whether the government-purchase subgroup is
   /// written.
   /// </summary>
   private void getIBSCBS(XmlDocument doc, XmlNode imposto, IBSCBS ibs, NF.CompraGovernamental? compraGov)
   {
	   if (!TemDadosIBSCBS(ibs))
       {
           return;
       }

       XmlElement ibscbs = doc.CreateElement("IBSCBS");
       imposto.AppendChild(ibscbs);

       // CST and classification are trimmed before writing, so surrounding spaces never reach the
       // XML.
       Utils.insertXmlElement(doc, ibscbs, "CST", ibs.CST.Trim());
       Utils.insertXmlElement(doc, ibscbs, "cClassTrib", ibs.ClassificacaoTributaria.Trim());

       // A donation indicator that is null, 0 or negative is left out.
       if (ibs.IndicadorDoacao.HasValue && ibs.IndicadorDoacao.GetValueOrDefault() > 0)
       {
           Utils.insertXmlElement(doc, ibscbs, "indDoacao", ibs.IndicadorDoacao.ToString());
       }

       if (ibs.Geral != null)
       {
           // A Geral read only to carry the groups below, from an IBSCBS without gIBSCBS, has no
           // UF, municipal or CBS group and writes no gIBSCBS.
           if (ibs.Geral.IBSUF != null || ibs.Geral.IBSMun != null || ibs.Geral.CBS != null)
           {
               getIBSCBS_Geral(doc, ibscbs, ibs.Geral, compraGov);
           }

           // The subgroups after gIBSCBS are each written only when present, in this order: mono,
           // credit transfer, competence adjustment, then credit reversal and the two
           // presumed-credit groups.
           if (ibs.Geral.IBSCBSMono != null)
           {
               getIBSCBS_Mono(doc, ibscbs, ibs.Geral.IBSCBSMono);
           }

           if (ibs.Geral.TransferenciaCredito != null)
           {
               getIBSCBS_TransfCred(doc, ibscbs, ibs.Geral.TransferenciaCredito);
           }

           if (ibs.Geral.AjusteCompetencia != null)
           {
               getIBSCBS_AjusteCompet(doc, ibscbs, ibs.Geral.AjusteCompetencia);
           }
       }

       // The null-conditional access gives the same result as the enclosing check above: with no
       // Geral, none of these three groups is written.
       if (ibs.Geral?.EstornoCredito != null)
       {
           getIBSCBS_EstornoCred(doc, ibscbs, ibs.Geral.EstornoCredito);
       }

       if (ibs.Geral?.CreditoPresumido != null)
       {
           getIBSCBS_CredPresOper(doc, ibscbs, ibs.Geral.CreditoPresumido);
       }

       if (ibs.Geral?.CredPresIBSZFM != null)
       {
           getIBSCBS_CredPresIBSZFM(doc, ibscbs, ibs.Geral.CredPresIBSZFM);
       }
   }

   /// <summary>
   /// Returns true only for a non-null object whose CST and classification both contain
   /// non-whitespace text. For example, a CST of "  " makes the whole IBSCBS group disappear.
   /// </summary>
   private static bool TemDadosIBSCBS(IBSCBS? ibs)
   {
	   if (ibs is null)
       {
           return false;
       }

       return !string.IsNullOrWhiteSpace(ibs.CST) && !string.IsNullOrWhiteSpace(ibs.ClassificacaoTributaria);
   }

   /// <summary>
   /// Writes gIBSCBS with a fixed element order: vBC, the UF group, the municipal group, vIBS, the
   /// CBS group, then the optional government-purchase and regular-taxation groups. vIBS sits
   /// between the municipal and CBS groups, so moving it changes the output order.
   /// </summary>
   private void getIBSCBS_Geral(XmlDocument doc, XmlNode parent, IBSCBS_Geral geral, NF.CompraGovernamental? compraGov)
   {
	   XmlElement gIBSCBS = doc.CreateElement("gIBSCBS");
       parent.AppendChild(gIBSCBS);
       Utils.insertXmlElement(doc, gIBSCBS, "vBC", geral.BaseCalculo.dec2str(2, true));
       getIBSCBS_UF(doc, gIBSCBS, geral.IBSUF, compraGov);
       getIBSCBS_Municipio(doc, gIBSCBS, geral.IBSMun, compraGov);
       Utils.insertXmlElement(doc, gIBSCBS, "vIBS", geral.ValorIBS.dec2str(2, true));
       getIBSCBS_CBS(doc, gIBSCBS, geral.CBS, compraGov);
       // The government-purchase subgroup needs both the invoice-level compraGov and the item's
       // own data. Either one alone writes nothing.
       if (compraGov != null && geral.TribCompraGov != null)
       {
           getIBSCBS_TribCompraGov(doc, gIBSCBS, geral.TribCompraGov);
       }
       if (geral.TribRegular != null)
       {
           getIBSCBS_TribRegular(doc, gIBSCBS, geral.TribRegular);
       }
   }

   /// <summary>
   /// Writes gIBSUF for a non-null UF object: the rate first, then deferral, return and reduction
   /// subgroups when present, and the value last.
   /// </summary>
   private void getIBSCBS_UF(XmlDocument doc, XmlNode parent, IBSCBS_UF? uf, NF.CompraGovernamental? compraGov)
   {
	   if (uf is null)
       {
           return;
       }

       XmlElement gIBSUF = doc.CreateElement("gIBSUF");
       parent.AppendChild(gIBSUF);
       Utils.insertXmlElement(doc, gIBSUF, "pIBSUF", uf.Aliquota.dec2str(4, true));
       if (uf.Diferimento != null)
       {
           getIBSCBS_Diferimento(doc, gIBSUF, uf.Diferimento);
       }
       if (uf.Devolucao != null)
       {
           getIBSCBS_Devolucao(doc, gIBSUF, uf.Devolucao);
       }
       // Reduction is written only when both the group's rate and the reduction percentage are
       // positive. A reduction on a zero rate is dropped silently.
       if (uf.Reducao != null)
       {
           if (uf.Aliquota > 0 && uf.Reducao.PercentualReducao > 0)
           {
               getIBSCBS_Reducao(doc, gIBSUF, uf.Reducao, compraGov);
           }
       }
       Utils.insertXmlElement(doc, gIBSUF, "vIBSUF", uf.Valor.dec2str(2, true));
   }

   /// <summary>
   /// Same shape and conditions as the UF writer, producing gIBSMun with the municipal rate and
   /// value.
   /// </summary>
   private void getIBSCBS_Municipio(XmlDocument doc, XmlNode parent, IBSCBS_Municipio? mun, NF.CompraGovernamental? compraGov)
   {
	   if (mun is null)
       {
           return;
       }

       XmlElement gIBSMun = doc.CreateElement("gIBSMun");
       parent.AppendChild(gIBSMun);
       Utils.insertXmlElement(doc, gIBSMun, "pIBSMun", mun.Aliquota.dec2str(4, true));
       if (mun.Diferimento != null)
       {
           getIBSCBS_Diferimento(doc, gIBSMun, mun.Diferimento);
       }
       if (mun.Devolucao != null)
       {
           getIBSCBS_Devolucao(doc, gIBSMun, mun.Devolucao);
       }
       if (mun.Reducao != null)
       {
           if (mun.Aliquota > 0 && mun.Reducao.PercentualReducao > 0)
           {
               getIBSCBS_Reducao(doc, gIBSMun, mun.Reducao, compraGov);
           }
       }
       Utils.insertXmlElement(doc, gIBSMun, "vIBSMun", mun.Valor.dec2str(2, true));
   }

   /// <summary>
   /// Same shape and conditions as the UF writer, producing gCBS with the CBS rate and value.
   /// </summary>
   private void getIBSCBS_CBS(XmlDocument doc, XmlNode parent, IBSCBS_CBS? cbs, NF.CompraGovernamental? compraGov)
   {
	   if (cbs is null)
       {
           return;
       }

       XmlElement gCBS = doc.CreateElement("gCBS");
       parent.AppendChild(gCBS);
       Utils.insertXmlElement(doc, gCBS, "pCBS", cbs.Aliquota.dec2str(4, true));
       if (cbs.Diferimento != null)
       {
           getIBSCBS_Diferimento(doc, gCBS, cbs.Diferimento);
       }
       if (cbs.Devolucao != null)
       {
           getIBSCBS_Devolucao(doc, gCBS, cbs.Devolucao);
       }
       if (cbs.Reducao != null)
       {
           if (cbs.Aliquota > 0 && cbs.Reducao.PercentualReducao > 0)
           {
               getIBSCBS_Reducao(doc, gCBS, cbs.Reducao, compraGov);
           }
       }
       Utils.insertXmlElement(doc, gCBS, "vCBS", cbs.Valor.dec2str(2, true));
   }

   /// <summary>
   /// Writes gDif with the deferral percentage at four decimals and the deferred value at two.
   /// </summary>
   private void getIBSCBS_Diferimento(XmlDocument doc, XmlNode parent, IBSCBS_Diferimento? dif)
   {
	   if (dif is null)
       {
           return;
       }

       XmlElement gDif = doc.CreateElement("gDif");
       parent.AppendChild(gDif);
       Utils.insertXmlElement(doc, gDif, "pDif", dif.PercentualDiferimento.dec2str(4, true));
       Utils.insertXmlElement(doc, gDif, "vDif", dif.ValorDiferimento.dec2str(2, true));
   }

   /// <summary>
   /// Writes gDevTrib holding only the returned tax value.
   /// </summary>
   private void getIBSCBS_Devolucao(XmlDocument doc, XmlNode parent, IBSCBS_Devolucao? dev)
   {
	   if (dev is null)
       {
           return;
       }

       XmlElement gDevTrib = doc.CreateElement("gDevTrib");
       parent.AppendChild(gDevTrib);
       Utils.insertXmlElement(doc, gDevTrib, "vDevTrib", dev.ValorDevolvido.dec2str(2, true));
   }

   /// <summary>
   /// There is no null guard here; the three callers only reach this with a non-null reduction that
   /// has a positive percentage. The effective rate starts from AliquotaBase, not from the group's
   /// Aliquota used in the caller's check.
   /// </summary>
   private void getIBSCBS_Reducao(XmlDocument doc, XmlNode parent, IBSCBS_Reducao? red, NF.CompraGovernamental? compraGov)
   {
	   XmlElement gRed = doc.CreateElement("gRed");
       parent.AppendChild(gRed);
       Utils.insertXmlElement(doc, gRed, "pRedAliq", red.PercentualReducao.dec2str(4, true));

       decimal efetiva = red.AliquotaBase;

       // Applies the reduction as a multiplier. For example, a base of 17.7 with 60% reduction
       // gives 17.7 × 0.4 = 7.08.
       efetiva *= 1m - red.PercentualReducao / 100m;

       if (compraGov != null)
       {
           // A government purchase compounds a second reduction. Continuing the example, 10% more
           // gives 7.08 × 0.9 = 6.372, written at four decimals.
           efetiva *= 1m - compraGov.PercentualReducao / 100m;
       }

       Utils.insertXmlElement(doc, gRed, "pAliqEfet", efetiva.dec2str(4, true));
   }

   /// <summary>
   /// Writes the government-purchase subgroup as three rate/value pairs, in the order UF,
   /// municipal, CBS. Rates use four decimals and values use two.
   /// </summary>
   private void getIBSCBS_TribCompraGov(XmlDocument doc, XmlNode parent, IBSCBS_TribCompraGov? trib)
   {
	   if (trib is null)
       {
           return;
       }

       XmlElement gTribCompraGov = doc.CreateElement("gTribCompraGov");
       parent.AppendChild(gTribCompraGov);
       Utils.insertXmlElement(doc, gTribCompraGov, "pAliqIBSUF", trib.AliquotaIBSUF.dec2str(4, true));
       Utils.insertXmlElement(doc, gTribCompraGov, "vTribIBSUF", trib.ValorIBSUF.dec2str(2, true));
       Utils.insertXmlElement(doc, gTribCompraGov, "pAliqIBSMun", trib.AliquotaIBSMun.dec2str(4, true));
       Utils.insertXmlElement(doc, gTribCompraGov, "vTribIBSMun", trib.ValorIBSMun.dec2str(2, true));
       Utils.insertXmlElement(doc, gTribCompraGov, "pAliqCBS", trib.AliquotaCBS.dec2str(4, true));
       Utils.insertXmlElement(doc, gTribCompraGov, "vTribCBS", trib.ValorCBS.dec2str(2, true));
   }

   /// <summary>
   /// Writes the regular-taxation subgroup: its own CST and classification, then effective
   /// rate/value pairs for UF, municipal and CBS, in that order.
   /// </summary>
   private void getIBSCBS_TribRegular(XmlDocument doc, XmlNode parent, IBSCBS_TribRegular? reg)
   {
	   if (reg is null)
       {
           return;
       }

       XmlElement gTribRegular = doc.CreateElement("gTribRegular");
       parent.AppendChild(gTribRegular);
       Utils.insertXmlElement(doc, gTribRegular, "CSTReg", reg.CSTReg);
       Utils.insertXmlElement(doc, gTribRegular, "cClassTribReg", reg.ClassificacaoTributariaReg);
       Utils.insertXmlElement(doc, gTribRegular, "pAliqEfetRegIBSUF", reg.AliqEfetUF.dec2str(4, true));
       Utils.insertXmlElement(doc, gTribRegular, "vTribRegIBSUF", reg.ValorUF.dec2str(2, true));
       Utils.insertXmlElement(doc, gTribRegular, "pAliqEfetRegIBSMun", reg.AliqEfetMun.dec2str(4, true));
       Utils.insertXmlElement(doc, gTribRegular, "vTribRegIBSMun", reg.ValorMun.dec2str(2, true));
       Utils.insertXmlElement(doc, gTribRegular, "pAliqEfetRegCBS", reg.AliqEfetCBS.dec2str(4, true));
       Utils.insertXmlElement(doc, gTribRegular, "vTribRegCBS", reg.ValorCBS.dec2str(2, true));
   }

   /// <summary>
   /// Writes the credit-reversal subgroup with the reversed IBS and CBS amounts, in that order,
   /// both at two decimals.
   /// </summary>
   private void getIBSCBS_EstornoCred(XmlDocument doc, XmlNode parent, IBSCBS_EstornoCred? est)
   {
	   if (est is null)
       {
           return;
       }

       XmlElement gEstornoCred = doc.CreateElement("gEstornoCred");
       parent.AppendChild(gEstornoCred);
       Utils.insertXmlElement(doc, gEstornoCred, "vIBSEstCred", est.ValorIBSEstornado.dec2str(2, true));
       Utils.insertXmlElement(doc, gEstornoCred, "vCBSEstCred", est.ValorCBSEstornado.dec2str(2, true));
   }

}
