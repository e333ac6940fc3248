/*
 * Builds the ICMS part of an item's tax XML for an NF-e document. getICMS appends an ICMS wrapper
 * under the given node and picks the name of the child group from the item's CST. It then writes
 * orig and fills the group with the tags that CST uses. Two switches on the same CST value do the
 * work, the first naming the group and the second writing its content, so every code must be
 * handled consistently in both. The serializer's _versao field gates every FCP tag, pST and the
 * single-phase groups, which are written only when it equals "4.00". The fuel-operation object
 * chooses between ICMSST and ICMS60 and must be non-null for the single-phase groups to get
 * content.
 */
using System.Xml;
using System.Security.Cryptography;
using System.Xml.Serialization;
using System.Net.NetworkInformation;
using System.Security.Cryptography.X509Certificates;
using System.Security.Authentication;
using System.Net.Http;
using System.Security.Cryptography.Xml;
using System.Text.Json;
using NFModelo5565_lib.SEFAZ;
using NFModelo5565_lib.ItemNF;
using NFModelo5565_lib.ItemNF.Impostos;

namespace NFModelo5565_lib.SEFAZ
{
    public partial class NFeSerializer
    {
        #region TAG ICMS
        /// <summary>
        /// Takes the document that owns the new nodes, the parent item node, the item's ICMS data
        /// and the optional fuel-operation data. Its whole result is the ICMS subtree appended
        /// under node. p_icms must be non-null, since its CST is read at once. combu may be null:
        /// for ICMS_Anterior_ST that selects ICMS60, and for the single-phase codes it leaves the
        /// group holding only orig.
        /// </summary>
        private void getICMS(XmlDocument doc, XmlNode node, ICMS p_icms, OperacoesCombustiveis combu)
        {
            // The wrapper is attached to node before any child is built, so even a CST that gets
            // no fields still leaves an ICMS element with its group in the output.
            XmlElement ICMS = doc.CreateElement("ICMS");
            node.AppendChild(ICMS);

            // Holds the one group element that the second switch fills; every branch of the switch
            // below assigns it, default included, so it is never left unset.
            XmlElement icmsPart;
            // Maps the CST to the group tag name. Several codes share one group: Isenta,
            // N_Tributada and Suspensao all use ICMS40; SN_102, SN_103, SN_300 and SN_400 use
            // ICMSSN102; SN_202 and SN_203 use ICMSSN202. Within a shared group, only the CST or
            // CSOSN tag written later tells the codes apart in the output.
            switch (p_icms.CST)
            {
                case eTributacaoICMS.Integral:
                    icmsPart = doc.CreateElement("ICMS00");
                    break;

                case eTributacaoICMS.ICMS_ST:
                    icmsPart = doc.CreateElement("ICMS10");
                    break;

                case eTributacaoICMS.ReducaoBC:
                    icmsPart = doc.CreateElement("ICMS20");
                    break;

                case eTributacaoICMS.Isenta_ST:
                    icmsPart = doc.CreateElement("ICMS30");
                    break;

                case eTributacaoICMS.Outros:
                    icmsPart = doc.CreateElement("ICMS90");
                    break;

                case eTributacaoICMS.Isenta:
                case eTributacaoICMS.N_Tributada:
                case eTributacaoICMS.Suspensao:
                    icmsPart = doc.CreateElement("ICMS40");
                    break;

                case eTributacaoICMS.Diferimento:
                    icmsPart = doc.CreateElement("ICMS51");
                    break;

                case eTributacaoICMS.ICMS_Anterior_ST:
                    // When combu exists and its ICMSST() returns true the group is ICMSST;
                    // otherwise, including a null combu, it is ICMS60. The second switch repeats
                    // this exact test to pick the fields, so the two conditions must change
                    // together or the group name and its content stop matching.
                    if (combu != null && combu.ICMSST())
                    {
                        icmsPart = doc.CreateElement("ICMSST");
                    }
                    else
                    {
                        icmsPart = doc.CreateElement("ICMS60");
                    }
                    break;

                case eTributacaoICMS.ReducaoBC_ICMS_ST:
                    icmsPart = doc.CreateElement("ICMS70");
                    break;

                case eTributacaoICMS.SN_101:
                    icmsPart = doc.CreateElement("ICMSSN101");
                    break;

                case eTributacaoICMS.SN_102:
                case eTributacaoICMS.SN_103:
                case eTributacaoICMS.SN_300:
                case eTributacaoICMS.SN_400:
                    icmsPart = doc.CreateElement("ICMSSN102");
                    break;

                case eTributacaoICMS.SN_201:
                    icmsPart = doc.CreateElement("ICMSSN201");
                    break;

                case eTributacaoICMS.SN_202:
                case eTributacaoICMS.SN_203:
                    icmsPart = doc.CreateElement("ICMSSN202");
                    break;

                case eTributacaoICMS.SN_500:
                    icmsPart = doc.CreateElement("ICMSSN500");
                    break;

                case eTributacaoICMS.SN_900:
                    icmsPart = doc.CreateElement("ICMSSN900");
                    break;

                case eTributacaoICMS.ICMS02:
                    icmsPart = doc.CreateElement("ICMS02");
                    break;

                case eTributacaoICMS.ICMS15:
                    icmsPart = doc.CreateElement("ICMS15");
                    break;

                case eTributacaoICMS.ICMS53:
                    icmsPart = doc.CreateElement("ICMS53");
                    break;

                case eTributacaoICMS.ICMS61:
                    icmsPart = doc.CreateElement("ICMS61");
                    break;

                // Any CST value not named above gets an ICMS40 group. The second switch has no
                // default case, so such a group holds only orig and no CST tag.
                default:
                    icmsPart = doc.CreateElement("ICMS40");
                    break;
            }

            // The group is attached before it is filled; the XmlElement is a live node of the
            // document, so the tags added below still end up in the tree.
            ICMS.AppendChild(icmsPart);


            // orig is written before the case-specific switch, so it comes ahead of every other
            // tag in every group, including groups that receive nothing else. The origin enum is
            // written as its plain integer value with no padding.
            Utils.insertXmlElement(doc, icmsPart, "orig", ((int)p_icms.Origem).ToString());

            // Writes the group's content for the same CST that chose its name. Most values pass 2
            // as dec2str's second argument, while single-phase quantities and ad rem rates pass 4.
            // int2str receives 2 for CST and 3 for CSOSN. Several retained-ST and Simples credit
            // tags call dec2str with only two arguments, leaving out the true flag.
            switch (p_icms.CST)
            {
                // Integral (ICMS00) writes the operation's own base, rate and tax, and under
                // version 4.00 only pFCP and vFCP. Unlike the other own-tax cases, it never writes
                // vBCFCP, even when Base_FCP is set.
                case eTributacaoICMS.Integral:
                    Utils.insertXmlElement(doc, icmsPart, "CST", Extensions.int2str((int)(p_icms.CST), 2));
                    Utils.insertXmlElement(doc, icmsPart, "modBC", ((int)(p_icms.Modalidade)).ToString());
                    Utils.insertXmlElement(doc, icmsPart, "vBC", Extensions.dec2str(p_icms.Base_ICMS, 2, true));
                    Utils.insertXmlElement(doc, icmsPart, "pICMS", Extensions.dec2str(p_icms.Aliquota_ICMS, 2, true));
                    Utils.insertXmlElement(doc, icmsPart, "vICMS", Extensions.dec2str(p_icms.Valor_ICMS, 2, true));

                    // _versao is compared as an exact string, so any other value skips all FCP
                    // tags in this case and in every other case that checks it.
                    if (_versao == "4.00")
                    {
                        // Each FCP tag is tested on its own, so a positive value appears even when
                        // its companions are zero. For example, Aliquota_FCP 2 with Valor_FCP 0
                        // yields pFCP but no vFCP.
                        if (p_icms.Aliquota_FCP > 0)
                            Utils.insertXmlElement(doc, icmsPart, "pFCP", Extensions.dec2str(p_icms.Aliquota_FCP, 2, true));
                        if (p_icms.Valor_FCP > 0)
                            Utils.insertXmlElement(doc, icmsPart, "vFCP", Extensions.dec2str(p_icms.Valor_FCP, 2, true));
                    }

                    break;

                // ICMS_ST (ICMS10) writes the own-tax block of Integral plus vBCFCP, then a full
                // substitution block that starts at modBCST.
                case eTributacaoICMS.ICMS_ST:
                    Utils.insertXmlElement(doc, icmsPart, "CST", Extensions.int2str((int)(p_icms.CST), 2));
                    Utils.insertXmlElement(doc, icmsPart, "modBC", ((int)(p_icms.Modalidade)).ToString());
                    Utils.insertXmlElement(doc, icmsPart, "vBC", Extensions.dec2str(p_icms.Base_ICMS, 2, true));
                    Utils.insertXmlElement(doc, icmsPart, "pICMS", Extensions.dec2str(p_icms.Aliquota_ICMS, 2, true));
                    Utils.insertXmlElement(doc, icmsPart, "vICMS", Extensions.dec2str(p_icms.Valor_ICMS, 2, true));

                    if (_versao == "4.00")
                    {
                        if (p_icms.Base_FCP > 0)
                            Utils.insertXmlElement(doc, icmsPart, "vBCFCP", Extensions.dec2str(p_icms.Base_FCP, 2, true));
                        if (p_icms.Aliquota_FCP > 0)
                            Utils.insertXmlElement(doc, icmsPart, "pFCP", Extensions.dec2str(p_icms.Aliquota_FCP, 2, true));
                        if (p_icms.Valor_FCP > 0)
                            Utils.insertXmlElement(doc, icmsPart, "vFCP", Extensions.dec2str(p_icms.Valor_FCP, 2, true));
                    }

                    // The ST part starts here. The sequence modBCST, pMVAST, pRedBCST, vBCST,
                    // pICMSST, vICMSST, followed by the three FCP ST tags, recurs in Isenta_ST,
                    // ReducaoBC_ICMS_ST, Outros, SN_201, SN_202 and SN_900, and in SN_203 without
                    // the FCP ST tags. A change to one copy has to be repeated in the others to
                    // keep them alike.
                    Utils.insertXmlElement(doc, icmsPart, "modBCST", ((int)p_icms.Modalidade_ST).ToString());

                    // Wherever pMVAST appears it is never omitted: a zero or negative IVA is
                    // written as the literal 0.00 instead of going through dec2str.
                    if (p_icms.IVA > 0)
                        Utils.insertXmlElement(doc, icmsPart, "pMVAST", Extensions.dec2str(p_icms.IVA, 2, true));
                    else
                        Utils.insertXmlElement(doc, icmsPart, "pMVAST", "0.00");
                    // insertIfNotEmpty uses dec2str's default format, not the two-decimal form, so
                    // whether pRedBCST appears depends on what that overload returns for zero.
                    Utils.insertIfNotEmpty(doc, icmsPart, "pRedBCST", Extensions.dec2str(p_icms.Perc_Reducao_Base_ST));
                    // The ST base, rate and tax are written even when zero, unlike the optional
                    // pRedBCST just before them.
                    Utils.insertXmlElement(doc, icmsPart, "vBCST", Extensions.dec2str(p_icms.Valor_Base_ST, 2, true));
                    Utils.insertXmlElement(doc, icmsPart, "pICMSST", Extensions.dec2str(p_icms.Aliquota_ICMS_ST, 2, true));
                    Utils.insertXmlElement(doc, icmsPart, "vICMSST", Extensions.dec2str(p_icms.Valor_ICMS_ST, 2, true));

                    // The FCP ST tags follow vICMSST, and each is written only when positive.
                    // Example: Base_FCP_ST 100, Aliquota_FCP_ST 0 and Valor_FCP_ST 2 produce
                    // vBCFCPST and vFCPST but no pFCPST.
                    if (_versao == "4.00")
                    {
                        if (p_icms.Base_FCP_ST > 0)
                            Utils.insertXmlElement(doc, icmsPart, "vBCFCPST", Extensions.dec2str(p_icms.Base_FCP_ST, 2, true));

                        if (p_icms.Aliquota_FCP_ST > 0)
                            Utils.insertXmlElement(doc, icmsPart, "pFCPST", Extensions.dec2str(p_icms.Aliquota_FCP_ST, 2, true));

                        if (p_icms.Valor_FCP_ST > 0)
                            Utils.insertXmlElement(doc, icmsPart, "vFCPST", Extensions.dec2str(p_icms.Valor_FCP_ST, 2, true));
                    }

                    break;

                // ReducaoBC (ICMS20) writes pRedBC right after modBC and before vBC, and writes it
                // every time. In Outros, by contrast, pRedBC comes after vBC.
                case eTributacaoICMS.ReducaoBC:
                    Utils.insertXmlElement(doc, icmsPart, "CST", Extensions.int2str((int)(p_icms.CST), 2));
                    Utils.insertXmlElement(doc, icmsPart, "modBC", ((int)(p_icms.Modalidade)).ToString());
                    Utils.insertXmlElement(doc, icmsPart, "pRedBC", Extensions.dec2str(p_icms.Perc_Reducao_Base, 2, true));
                    Utils.insertXmlElement(doc, icmsPart, "vBC", Extensions.dec2str(p_icms.Base_ICMS, 2, true));
                    Utils.insertXmlElement(doc, icmsPart, "pICMS", Extensions.dec2str(p_icms.Aliquota_ICMS, 2, true));
                    Utils.insertXmlElement(doc, icmsPart, "vICMS", Extensions.dec2str(p_icms.Valor_ICMS, 2, true));

                    if (_versao == "4.00")
                    {
                        if (p_icms.Base_FCP > 0)
                            Utils.insertXmlElement(doc, icmsPart, "vBCFCP", Extensions.dec2str(p_icms.Base_FCP, 2, true));

                        if (p_icms.Aliquota_FCP > 0)
                            Utils.insertXmlElement(doc, icmsPart, "pFCP", Extensions.dec2str(p_icms.Aliquota_FCP, 2, true));

                        if (p_icms.Valor_FCP > 0)
                            Utils.insertXmlElement(doc, icmsPart, "vFCP", Extensions.dec2str(p_icms.Valor_FCP, 2, true));
                    }

                    break;

                // Isenta_ST (ICMS30) has no own-tax block: after CST it goes straight to the
                // substitution tags, so Base_ICMS, Aliquota_ICMS and Valor_ICMS are not read for
                // this code.
                case eTributacaoICMS.Isenta_ST:
                    Utils.insertXmlElement(doc, icmsPart, "CST", Extensions.int2str((int)(p_icms.CST), 2));
                    Utils.insertXmlElement(doc, icmsPart, "modBCST", ((int)p_icms.Modalidade_ST).ToString());

                    if (p_icms.IVA > 0)
                        Utils.insertXmlElement(doc, icmsPart, "pMVAST", Extensions.dec2str(p_icms.IVA, 2, true));
                    else
                        Utils.insertXmlElement(doc, icmsPart, "pMVAST", "0.00");
                    Utils.insertIfNotEmpty(doc, icmsPart, "pRedBCST", Extensions.dec2str(p_icms.Perc_Reducao_Base_ST));
                    Utils.insertXmlElement(doc, icmsPart, "vBCST", Extensions.dec2str(p_icms.Valor_Base_ST, 2, true));
                    Utils.insertXmlElement(doc, icmsPart, "pICMSST", Extensions.dec2str(p_icms.Aliquota_ICMS_ST, 2, true));
                    Utils.insertXmlElement(doc, icmsPart, "vICMSST", Extensions.dec2str(p_icms.Valor_ICMS_ST, 2, true));

                    if (_versao == "4.00")
                    {
                        if (p_icms.Base_FCP_ST > 0)
                            Utils.insertXmlElement(doc, icmsPart, "vBCFCPST", Extensions.dec2str(p_icms.Base_FCP_ST, 2, true));

                        if (p_icms.Aliquota_FCP_ST > 0)
                            Utils.insertXmlElement(doc, icmsPart, "pFCPST", Extensions.dec2str(p_icms.Aliquota_FCP_ST, 2, true));

                        if (p_icms.Valor_FCP_ST > 0)
                            Utils.insertXmlElement(doc, icmsPart, "vFCPST", Extensions.dec2str(p_icms.Valor_FCP_ST, 2, true));
                    }

                    break;

                // The three codes sharing ICMS40 write only CST, and any base, rate or tax values
                // on p_icms are not read. The CST tag carries the actual code, which is what
                // distinguishes the three within the shared group.
                case eTributacaoICMS.Isenta:
                case eTributacaoICMS.N_Tributada:
                case eTributacaoICMS.Suspensao:
                    Utils.insertXmlElement(doc, icmsPart, "CST", Extensions.int2str((int)(p_icms.CST), 2));
                    break;

                // Diferimento (ICMS51) writes the operation's ICMS, the deferral percentage and
                // the deferred amount before vICMS. None of these is derived from another here.
                // For example, ICMS_Operacao 180, Percen_Dif 33.33 and ICMS_Diferido 60 are
                // written exactly as held, and Valor_ICMS is taken separately.
                case eTributacaoICMS.Diferimento:
                    Utils.insertXmlElement(doc, icmsPart, "CST", Extensions.int2str((int)(p_icms.CST), 2));
                    Utils.insertXmlElement(doc, icmsPart, "modBC", ((int)(p_icms.Modalidade)).ToString());
                    Utils.insertXmlElement(doc, icmsPart, "pRedBC", Extensions.dec2str(p_icms.Perc_Reducao_Base, 2, true));
                    Utils.insertXmlElement(doc, icmsPart, "vBC", Extensions.dec2str(p_icms.Base_ICMS, 2, true));
                    Utils.insertXmlElement(doc, icmsPart, "pICMS", Extensions.dec2str(p_icms.Aliquota_ICMS, 2, true));
                    Utils.insertXmlElement(doc, icmsPart, "vICMSOp", Extensions.dec2str(p_icms.ICMS_Operacao, 2, true));
                    Utils.insertXmlElement(doc, icmsPart, "pDif", Extensions.dec2str(p_icms.Percen_Dif, 2, true));
                    Utils.insertXmlElement(doc, icmsPart, "vICMSDif", Extensions.dec2str(p_icms.ICMS_Diferido, 2, true));
                    Utils.insertXmlElement(doc, icmsPart, "vICMS", Extensions.dec2str(p_icms.Valor_ICMS, 2, true));

                    if (_versao == "4.00")
                    {
                        if (p_icms.Base_FCP > 0)
                            Utils.insertXmlElement(doc, icmsPart, "vBCFCP", Extensions.dec2str(p_icms.Base_FCP, 2, true));

                        if (p_icms.Aliquota_FCP > 0)
                            Utils.insertXmlElement(doc, icmsPart, "pFCP", Extensions.dec2str(p_icms.Aliquota_FCP, 2, true));

                        if (p_icms.Valor_FCP > 0)
                            Utils.insertXmlElement(doc, icmsPart, "vFCP", Extensions.dec2str(p_icms.Valor_FCP, 2, true));
                    }

                    break;

                // ICMS_Anterior_ST writes CST in both variants, then chooses its tag set with the
                // same test that named the group ICMSST or ICMS60.
                case eTributacaoICMS.ICMS_Anterior_ST:
                    Utils.insertXmlElement(doc, icmsPart, "CST", Extensions.int2str((int)(p_icms.CST), 2));

                    if (combu != null && combu.ICMSST())
                    {
                        // ICMSST branch: four retained or destination-state amounts, each written
                        // unconditionally and each passed to dec2str without the true flag. No pST
                        // or FCP tags are produced in this branch.
                        Utils.insertXmlElement(doc, icmsPart, "vBCSTRet", Extensions.dec2str(p_icms.Valor_Base_ICMS_ST_Ret, 2));
                        Utils.insertXmlElement(doc, icmsPart, "vICMSSTRet", Extensions.dec2str(p_icms.Valor_ICMS_ST_Ret, 2));
                        Utils.insertXmlElement(doc, icmsPart, "vBCSTDest", Extensions.dec2str(p_icms.Valor_Base_ICMS_ST_Ret_Dest, 2));
                        Utils.insertXmlElement(doc, icmsPart, "vICMSSTDest", Extensions.dec2str(p_icms.Valor_ICMS_ST_Ret_Dest, 2));
                    }
                    else
                    {
                        // ICMS60 branch: vBCSTRet comes first and is written even when zero. Its
                        // value also drives the choice of pST below.
                        Utils.insertXmlElement(doc, icmsPart, "vBCSTRet", Extensions.dec2str(p_icms.Valor_Base_ICMS_ST_Ret, 2));

                        if (_versao == "4.00")
                        {
                            // pST is the FCP retained rate plus the ST tax as a percentage of its
                            // base. Example: Valor_ICMS_ST_Ret 180, Valor_Base_ICMS_ST_Ret 1000
                            // and Aliquota_FCP_Ret 2 give 2 + 180/1000*100 = 20. The base > 0 test
                            // keeps the division away from a zero base. With a zero base the FCP
                            // rate alone is used, and with both zero pST is 0.00.
                            if (p_icms.Valor_Base_ICMS_ST_Ret > 0)
                                Utils.insertXmlElement(doc, icmsPart, "pST", Extensions.dec2str(p_icms.Aliquota_FCP_Ret + ((p_icms.Valor_ICMS_ST_Ret / p_icms.Valor_Base_ICMS_ST_Ret) * 100), 2));
                            else if (p_icms.Aliquota_FCP_Ret > 0)
                                Utils.insertXmlElement(doc, icmsPart, "pST", Extensions.dec2str(p_icms.Aliquota_FCP_Ret, 2));
                            else
                                Utils.insertXmlElement(doc, icmsPart, "pST", "0.00");
                        }

                        // vICMSSubstituto and vICMSSTRet follow pST and sit outside the version
                        // check. Output for any other version keeps them but has no pST.
                        Utils.insertXmlElement(doc, icmsPart, "vICMSSubstituto", Extensions.dec2str(p_icms.Valor_do_ICMS_Próprio_do_Substituto, 2));
                        Utils.insertXmlElement(doc, icmsPart, "vICMSSTRet", Extensions.dec2str(p_icms.Valor_ICMS_ST_Ret, 2));

                        // The retained FCP tags come last. Unlike the amounts above, they pass
                        // true to dec2str, and each appears only when positive.
                        if (_versao == "4.00")
                        {
                            if (p_icms.Base_FCP_Ret > 0)
                                Utils.insertXmlElement(doc, icmsPart, "vBCFCPSTRet", Extensions.dec2str(p_icms.Base_FCP_Ret, 2, true));

                            if (p_icms.Aliquota_FCP_Ret > 0)
                                Utils.insertXmlElement(doc, icmsPart, "pFCPSTRet", Extensions.dec2str(p_icms.Aliquota_FCP_Ret, 2, true));

                            if (p_icms.Valor_FCP_Ret > 0)
                                Utils.insertXmlElement(doc, icmsPart, "vFCPSTRet", Extensions.dec2str(p_icms.Valor_FCP_Ret, 2, true));
                        }
                    }

                    break;

                // ReducaoBC_ICMS_ST (ICMS70) uses the ReducaoBC layout, including pRedBC before
                // vBC. It then adds the same substitution block as ICMS_ST, and its own-tax FCP
                // tags include vBCFCP as in ICMS_ST.
                case eTributacaoICMS.ReducaoBC_ICMS_ST:
                    Utils.insertXmlElement(doc, icmsPart, "CST", Extensions.int2str((int)(p_icms.CST), 2));
                    Utils.insertXmlElement(doc, icmsPart, "modBC", ((int)(p_icms.Modalidade)).ToString());
                    Utils.insertXmlElement(doc, icmsPart, "pRedBC", Extensions.dec2str(p_icms.Perc_Reducao_Base, 2, true));
                    Utils.insertXmlElement(doc, icmsPart, "vBC", Extensions.dec2str(p_icms.Base_ICMS, 2, true));
                    Utils.insertXmlElement(doc, icmsPart, "pICMS", Extensions.dec2str(p_icms.Aliquota_ICMS, 2, true));
                    Utils.insertXmlElement(doc, icmsPart, "vICMS", Extensions.dec2str(p_icms.Valor_ICMS, 2, true));

                    if (_versao == "4.00")
                    {
                        if (p_icms.Base_FCP > 0)
                            Utils.insertXmlElement(doc, icmsPart, "vBCFCP", Extensions.dec2str(p_icms.Base_FCP, 2, true));
                        if (p_icms.Aliquota_FCP > 0)
                            Utils.insertXmlElement(doc, icmsPart, "pFCP", Extensions.dec2str(p_icms.Aliquota_FCP, 2, true));
                        if (p_icms.Valor_FCP > 0)
                            Utils.insertXmlElement(doc, icmsPart, "vFCP", Extensions.dec2str(p_icms.Valor_FCP, 2, true));
                    }


                    // The substitution block begins only after the own-tax FCP tags, so the
                    // operation's FCP values and the ST FCP values land in separate parts of the
                    // group.
                    Utils.insertXmlElement(doc, icmsPart, "modBCST", ((int)p_icms.Modalidade_ST).ToString());
                    if (p_icms.IVA > 0)
                        Utils.insertXmlElement(doc, icmsPart, "pMVAST", Extensions.dec2str(p_icms.IVA, 2, true));
                    else
                        Utils.insertXmlElement(doc, icmsPart, "pMVAST", "0.00");
                    Utils.insertIfNotEmpty(doc, icmsPart, "pRedBCST", Extensions.dec2str(p_icms.Perc_Reducao_Base_ST));
                    Utils.insertXmlElement(doc, icmsPart, "vBCST", Extensions.dec2str(p_icms.Valor_Base_ST, 2, true));
                    Utils.insertXmlElement(doc, icmsPart, "pICMSST", Extensions.dec2str(p_icms.Aliquota_ICMS_ST, 2, true));
                    Utils.insertXmlElement(doc, icmsPart, "vICMSST", Extensions.dec2str(p_icms.Valor_ICMS_ST, 2, true));

                    if (_versao == "4.00")
                    {
                        if (p_icms.Base_FCP_ST > 0)
                            Utils.insertXmlElement(doc, icmsPart, "vBCFCPST", Extensions.dec2str(p_icms.Base_FCP_ST, 2, true));

                        if (p_icms.Aliquota_FCP_ST > 0)
                            Utils.insertXmlElement(doc, icmsPart, "pFCPST", Extensions.dec2str(p_icms.Aliquota_FCP_ST, 2, true));

                        if (p_icms.Valor_FCP_ST > 0)
                            Utils.insertXmlElement(doc, icmsPart, "vFCPST", Extensions.dec2str(p_icms.Valor_FCP_ST, 2, true));
                    }
                    break;

                // In the Outros group pRedBC comes after vBC and is written only when positive.
                case eTributacaoICMS.Outros:
                    // Outros (ICMS90) writes modBC and vBC unconditionally, so a group with no own
                    // base still carries them with zero values. The same substitution block as the
                    // other ST cases follows.
                    Utils.insertXmlElement(doc, icmsPart, "CST", Extensions.int2str((int)(p_icms.CST), 2));
                    Utils.insertXmlElement(doc, icmsPart, "modBC", ((int)(p_icms.Modalidade)).ToString());
                    Utils.insertXmlElement(doc, icmsPart, "vBC", Extensions.dec2str(p_icms.Base_ICMS, 2, true));
                    if (p_icms.Perc_Reducao_Base > 0)
                        Utils.insertXmlElement(doc, icmsPart, "pRedBC", Extensions.dec2str(p_icms.Perc_Reducao_Base, 2, true));
                    Utils.insertXmlElement(doc, icmsPart, "pICMS", Extensions.dec2str(p_icms.Aliquota_ICMS, 2, true));
                    Utils.insertXmlElement(doc, icmsPart, "vICMS", Extensions.dec2str(p_icms.Valor_ICMS, 2, true));

                    if (_versao == "4.00")
                    {
                        if (p_icms.Base_FCP > 0)
                            Utils.insertXmlElement(doc, icmsPart, "vBCFCP", Extensions.dec2str(p_icms.Base_FCP, 2, true));
                        if (p_icms.Aliquota_FCP > 0)
                            Utils.insertXmlElement(doc, icmsPart, "pFCP", Extensions.dec2str(p_icms.Aliquota_FCP, 2, true));
                        if (p_icms.Valor_FCP > 0)
                            Utils.insertXmlElement(doc, icmsPart, "vFCP", Extensions.dec2str(p_icms.Valor_FCP, 2, true));
                    }

                    Utils.insertXmlElement(doc, icmsPart, "modBCST", ((int)p_icms.Modalidade_ST).ToString());
                    if (p_icms.IVA > 0)
                        Utils.insertXmlElement(doc, icmsPart, "pMVAST", Extensions.dec2str(p_icms.IVA, 2, true));
                    else
                        Utils.insertXmlElement(doc, icmsPart, "pMVAST", "0.00");
                    Utils.insertIfNotEmpty(doc, icmsPart, "pRedBCST", Extensions.dec2str(p_icms.Perc_Reducao_Base_ST));
                    Utils.insertXmlElement(doc, icmsPart, "vBCST", Extensions.dec2str(p_icms.Valor_Base_ST, 2, true));
                    Utils.insertXmlElement(doc, icmsPart, "pICMSST", Extensions.dec2str(p_icms.Aliquota_ICMS_ST, 2, true));
                    Utils.insertXmlElement(doc, icmsPart, "vICMSST", Extensions.dec2str(p_icms.Valor_ICMS_ST, 2, true));

                    if (_versao == "4.00")
                    {
                        if (p_icms.Base_FCP_ST > 0)
                            Utils.insertXmlElement(doc, icmsPart, "vBCFCPST", Extensions.dec2str(p_icms.Base_FCP_ST, 2, true));

                        if (p_icms.Aliquota_FCP_ST > 0)
                            Utils.insertXmlElement(doc, icmsPart, "pFCPST", Extensions.dec2str(p_icms.Aliquota_FCP_ST, 2, true));

                        if (p_icms.Valor_FCP_ST > 0)
                            Utils.insertXmlElement(doc, icmsPart, "vFCPST", Extensions.dec2str(p_icms.Valor_FCP_ST, 2, true));
                    }
                    break;

                #region ICMS SIMPLES

                // Simples cases write CSOSN in place of CST. When p_icms.CSOSN is nonzero it is
                // cast to the enum and used; otherwise the CST enum's own value is written.
                // Example: CSOSN 0 with CST SN_101 writes the integer value of SN_101 padded to
                // three digits.
                case eTributacaoICMS.SN_101:
                    Utils.insertXmlElement(doc, icmsPart, "CSOSN", Extensions.int2str((int)(p_icms.CSOSN != 0 ? (eTributacaoICMS)p_icms.CSOSN : p_icms.CST), 3));
                    // The credit rate and amount are written for SN_101 even when zero, with only
                    // two arguments passed to dec2str.
                    Utils.insertXmlElement(doc, icmsPart, "pCredSN", Extensions.dec2str(p_icms.Aliquota_Credito_SN, 2));
                    Utils.insertXmlElement(doc, icmsPart, "vCredICMSSN", Extensions.dec2str(p_icms.Valor_Credito_ICMSSN, 2));
                    break;

                // The four codes in ICMSSN102 write only CSOSN after orig, so the CSOSN value is
                // what separates them in the output.
                case eTributacaoICMS.SN_102:
                case eTributacaoICMS.SN_103:
                case eTributacaoICMS.SN_300:
                case eTributacaoICMS.SN_400:
                    Utils.insertXmlElement(doc, icmsPart, "CSOSN", Extensions.int2str((int)(p_icms.CSOSN != 0 ? (eTributacaoICMS)p_icms.CSOSN : p_icms.CST), 3));
                    break;

                // SN_201 writes the substitution block, including the FCP ST tags, and then the
                // credit pair. As a result, pCredSN and vCredICMSSN come after the FCP ST tags.
                case eTributacaoICMS.SN_201:
                    Utils.insertXmlElement(doc, icmsPart, "CSOSN", Extensions.int2str((int)(p_icms.CSOSN != 0 ? (eTributacaoICMS)p_icms.CSOSN : p_icms.CST), 3));
                    Utils.insertXmlElement(doc, icmsPart, "modBCST", ((int)p_icms.Modalidade_ST).ToString());
                    if (p_icms.IVA > 0)
                        Utils.insertXmlElement(doc, icmsPart, "pMVAST", Extensions.dec2str(p_icms.IVA, 2, true));
                    else
                        Utils.insertXmlElement(doc, icmsPart, "pMVAST", "0.00");
                    Utils.insertIfNotEmpty(doc, icmsPart, "pRedBCST", Extensions.dec2str(p_icms.Perc_Reducao_Base_ST));
                    Utils.insertXmlElement(doc, icmsPart, "vBCST", Extensions.dec2str(p_icms.Valor_Base_ST, 2, true));
                    Utils.insertXmlElement(doc, icmsPart, "pICMSST", Extensions.dec2str(p_icms.Aliquota_ICMS_ST, 2, true));
                    Utils.insertXmlElement(doc, icmsPart, "vICMSST", Extensions.dec2str(p_icms.Valor_ICMS_ST, 2, true));

                    if (_versao == "4.00")
                    {
                        if (p_icms.Base_FCP_ST > 0)
                            Utils.insertXmlElement(doc, icmsPart, "vBCFCPST", Extensions.dec2str(p_icms.Base_FCP_ST, 2, true));

                        if (p_icms.Aliquota_FCP_ST > 0)
                            Utils.insertXmlElement(doc, icmsPart, "pFCPST", Extensions.dec2str(p_icms.Aliquota_FCP_ST, 2, true));

                        if (p_icms.Valor_FCP_ST > 0)
                            Utils.insertXmlElement(doc, icmsPart, "vFCPST", Extensions.dec2str(p_icms.Valor_FCP_ST, 2, true));
                    }

                    Utils.insertXmlElement(doc, icmsPart, "pCredSN", Extensions.dec2str(p_icms.Aliquota_Credito_SN, 2));
                    Utils.insertXmlElement(doc, icmsPart, "vCredICMSSN", Extensions.dec2str(p_icms.Valor_Credito_ICMSSN, 2));
                    break;

                // SN_202 writes the substitution block with its FCP ST tags but has no credit
                // pair.
                case eTributacaoICMS.SN_202:
                    Utils.insertXmlElement(doc, icmsPart, "CSOSN", Extensions.int2str((int)(p_icms.CSOSN != 0 ? (eTributacaoICMS)p_icms.CSOSN : p_icms.CST), 3));
                    Utils.insertXmlElement(doc, icmsPart, "modBCST", ((int)p_icms.Modalidade_ST).ToString());
                    if (p_icms.IVA > 0)
                        Utils.insertXmlElement(doc, icmsPart, "pMVAST", Extensions.dec2str(p_icms.IVA, 2, true));
                    else
                        Utils.insertXmlElement(doc, icmsPart, "pMVAST", "0.00");
                    Utils.insertIfNotEmpty(doc, icmsPart, "pRedBCST", Extensions.dec2str(p_icms.Perc_Reducao_Base_ST));
                    Utils.insertXmlElement(doc, icmsPart, "vBCST", Extensions.dec2str(p_icms.Valor_Base_ST, 2, true));
                    Utils.insertXmlElement(doc, icmsPart, "pICMSST", Extensions.dec2str(p_icms.Aliquota_ICMS_ST, 2, true));
                    Utils.insertXmlElement(doc, icmsPart, "vICMSST", Extensions.dec2str(p_icms.Valor_ICMS_ST, 2, true));

                    if (_versao == "4.00")
                    {
                        if (p_icms.Base_FCP_ST > 0)
                            Utils.insertXmlElement(doc, icmsPart, "vBCFCPST", Extensions.dec2str(p_icms.Base_FCP_ST, 2, true));

                        if (p_icms.Aliquota_FCP_ST > 0)
                            Utils.insertXmlElement(doc, icmsPart, "pFCPST", Extensions.dec2str(p_icms.Aliquota_FCP_ST, 2, true));

                        if (p_icms.Valor_FCP_ST > 0)
                            Utils.insertXmlElement(doc, icmsPart, "vFCPST", Extensions.dec2str(p_icms.Valor_FCP_ST, 2, true));
                    }

                    break;

                // SN_203 shares the ICMSSN202 group with SN_202 but writes the substitution block
                // without the FCP ST tags, even under version 4.00. Apart from the CSOSN value,
                // that is the only difference between the two in the output.
                case eTributacaoICMS.SN_203:
                    Utils.insertXmlElement(doc, icmsPart, "CSOSN", Extensions.int2str((int)(p_icms.CSOSN != 0 ? (eTributacaoICMS)p_icms.CSOSN : p_icms.CST), 3));
                    Utils.insertXmlElement(doc, icmsPart, "modBCST", ((int)p_icms.Modalidade_ST).ToString());
                    if (p_icms.IVA > 0)
                        Utils.insertXmlElement(doc, icmsPart, "pMVAST", Extensions.dec2str(p_icms.IVA, 2, true));
                    else
                        Utils.insertXmlElement(doc, icmsPart, "pMVAST", "0.00");
                    Utils.insertIfNotEmpty(doc, icmsPart, "pRedBCST", Extensions.dec2str(p_icms.Perc_Reducao_Base_ST));
                    Utils.insertXmlElement(doc, icmsPart, "vBCST", Extensions.dec2str(p_icms.Valor_Base_ST, 2, true));
                    Utils.insertXmlElement(doc, icmsPart, "pICMSST", Extensions.dec2str(p_icms.Aliquota_ICMS_ST, 2, true));
                    Utils.insertXmlElement(doc, icmsPart, "vICMSST", Extensions.dec2str(p_icms.Valor_ICMS_ST, 2, true));

                    break;

                // SN_500 follows the ICMS60 branch with CSOSN in place of CST: vBCSTRet, the
                // derived pST, the substitute and retained amounts, then the retained FCP tags.
                case eTributacaoICMS.SN_500:
                    Utils.insertXmlElement(doc, icmsPart, "CSOSN", Extensions.int2str((int)(p_icms.CSOSN != 0 ? (eTributacaoICMS)p_icms.CSOSN : p_icms.CST), 3));
                    // vBCSTRet is written even when zero and outside the version check, as in the
                    // ICMS60 branch.
                    Utils.insertXmlElement(doc, icmsPart, "vBCSTRet", Extensions.dec2str(p_icms.Valor_Base_ICMS_ST_Ret, 2));


                    if (_versao == "4.00")
                    {
                        // Same pST rule as ICMS60. With Valor_Base_ICMS_ST_Ret 500,
                        // Valor_ICMS_ST_Ret 60 and no FCP rate, the result is 60/500*100 = 12.
                        // With a zero base, only Aliquota_FCP_Ret, or 0.00, is written.
                        if (p_icms.Valor_Base_ICMS_ST_Ret > 0)
                            Utils.insertXmlElement(doc, icmsPart, "pST", Extensions.dec2str(p_icms.Aliquota_FCP_Ret + ((p_icms.Valor_ICMS_ST_Ret / p_icms.Valor_Base_ICMS_ST_Ret) * 100), 2));
                        else if (p_icms.Aliquota_FCP_Ret > 0)
                            Utils.insertXmlElement(doc, icmsPart, "pST", Extensions.dec2str(p_icms.Aliquota_FCP_Ret, 2));
                        else
                            Utils.insertXmlElement(doc, icmsPart, "pST", "0.00");
                    }

                    Utils.insertXmlElement(doc, icmsPart, "vICMSSubstituto", Extensions.dec2str(p_icms.Valor_do_ICMS_Próprio_do_Substituto, 2));
                    Utils.insertXmlElement(doc, icmsPart, "vICMSSTRet", Extensions.dec2str(p_icms.Valor_ICMS_ST_Ret, 2));

                    if (_versao == "4.00")
                    {
                        if (p_icms.Base_FCP_Ret > 0)
                            Utils.insertXmlElement(doc, icmsPart, "vBCFCPSTRet", Extensions.dec2str(p_icms.Base_FCP_Ret, 2, true));

                        if (p_icms.Aliquota_FCP_Ret > 0)
                            Utils.insertXmlElement(doc, icmsPart, "pFCPSTRet", Extensions.dec2str(p_icms.Aliquota_FCP_Ret, 2, true));

                        if (p_icms.Valor_FCP_Ret > 0)
                            Utils.insertXmlElement(doc, icmsPart, "vFCPSTRet", Extensions.dec2str(p_icms.Valor_FCP_Ret, 2, true));
                    }

                    break;

                // SN_900 writes both the own-tax block and the ST block. Its pRedBC goes through
                // insertIfNotEmpty with an explicit false flag, so whether it is omitted depends
                // on how dec2str formats the value.
                case eTributacaoICMS.SN_900:
                    // SN_900 writes modBC, vBC, pICMS and vICMS, then moves directly to modBCST
                    // and the substitution tags. No own-tax FCP tags appear between the two
                    // blocks.
                    Utils.insertXmlElement(doc, icmsPart, "CSOSN", Extensions.int2str((int)(p_icms.CSOSN != 0 ? (eTributacaoICMS)p_icms.CSOSN : p_icms.CST), 3));
                    Utils.insertXmlElement(doc, icmsPart, "modBC", ((int)p_icms.Modalidade).ToString());
                    Utils.insertXmlElement(doc, icmsPart, "vBC", Extensions.dec2str(p_icms.Base_ICMS, 2, true));
                    Utils.insertIfNotEmpty(doc, icmsPart, "pRedBC", Extensions.dec2str(p_icms.Perc_Reducao_Base, 2, false));
                    Utils.insertXmlElement(doc, icmsPart, "pICMS", Extensions.dec2str(p_icms.Aliquota_ICMS, 2, true));
                    Utils.insertXmlElement(doc, icmsPart, "vICMS", Extensions.dec2str(p_icms.Valor_ICMS, 2, true));
                    Utils.insertXmlElement(doc, icmsPart, "modBCST", ((int)p_icms.Modalidade_ST).ToString());
                    if (p_icms.IVA > 0)
                        Utils.insertXmlElement(doc, icmsPart, "pMVAST", Extensions.dec2str(p_icms.IVA, 2, true));
                    else
                        Utils.insertXmlElement(doc, icmsPart, "pMVAST", "0.00");
                    Utils.insertIfNotEmpty(doc, icmsPart, "pRedBCST", Extensions.dec2str(p_icms.Perc_Reducao_Base_ST));
                    Utils.insertXmlElement(doc, icmsPart, "vBCST", Extensions.dec2str(p_icms.Valor_Base_ST, 2, true));
                    Utils.insertXmlElement(doc, icmsPart, "pICMSST", Extensions.dec2str(p_icms.Aliquota_ICMS_ST, 2, true));
                    Utils.insertXmlElement(doc, icmsPart, "vICMSST", Extensions.dec2str(p_icms.Valor_ICMS_ST, 2, true));

                    if (_versao == "4.00")
                    {
                        if (p_icms.Base_FCP_ST > 0)
                            Utils.insertXmlElement(doc, icmsPart, "vBCFCPST", Extensions.dec2str(p_icms.Base_FCP_ST, 2, true));

                        if (p_icms.Aliquota_FCP_ST > 0)
                            Utils.insertXmlElement(doc, icmsPart, "pFCPST", Extensions.dec2str(p_icms.Aliquota_FCP_ST, 2, true));

                        if (p_icms.Valor_FCP_ST > 0)
                            Utils.insertXmlElement(doc, icmsPart, "vFCPST", Extensions.dec2str(p_icms.Valor_FCP_ST, 2, true));
                    }

                    // The credit pair closes the SN_900 group, after the FCP ST tags.
                    Utils.insertXmlElement(doc, icmsPart, "pCredSN", Extensions.dec2str(p_icms.Aliquota_Credito_SN, 2));
                    Utils.insertXmlElement(doc, icmsPart, "vCredICMSSN", Extensions.dec2str(p_icms.Valor_Credito_ICMSSN, 2));
                    break;

                #endregion 

                #region ICMS MONOFÁSICAS

                // The single-phase groups are filled only under version 4.00 with combu present;
                // otherwise the group named above holds just orig. ICMS02 passes 4 to dec2str for
                // the taxed quantity and the ad rem rate, and 2 for the tax amount.
                case eTributacaoICMS.ICMS02:
                    if(_versao == "4.00" && combu != null)
                    {
                        Utils.insertXmlElement(doc, icmsPart, "CST", Extensions.int2str((int)(p_icms.CST), 2));
                        Utils.insertXmlElement(doc, icmsPart, "qBCMono", Extensions.dec2str(p_icms.Qtd_Tributada_BC_Mono, 4, true));
                        Utils.insertXmlElement(doc, icmsPart, "adRemICMS", Extensions.dec2str(p_icms.Aliquota_adRem_ICMS, 4, true));
                        Utils.insertXmlElement(doc, icmsPart, "vICMSMono", Extensions.dec2str(p_icms.Valor_Tributado_BC_Mono, 2, true));
                    }
                    break;

                // ICMS15 writes the ICMS02 tags, then the retention quantity, rate and amount,
                // then the ad rem reduction percentage and its reason.
                case eTributacaoICMS.ICMS15:
                    if (_versao == "4.00" && combu != null)
                    {
                        Utils.insertXmlElement(doc, icmsPart, "CST", Extensions.int2str((int)(p_icms.CST), 2));
                        Utils.insertXmlElement(doc, icmsPart, "qBCMono", Extensions.dec2str(p_icms.Qtd_Tributada_BC_Mono, 4, true));
                        Utils.insertXmlElement(doc, icmsPart, "adRemICMS", Extensions.dec2str(p_icms.Aliquota_adRem_ICMS, 4, true));
                        Utils.insertXmlElement(doc, icmsPart, "vICMSMono", Extensions.dec2str(p_icms.Valor_Tributado_BC_Mono, 2, true));
                        Utils.insertXmlElement(doc, icmsPart, "qBCMonoReten", Extensions.dec2str(p_icms.Qtd_Tributada_BC_Mono_Reten, 4, true));
                        Utils.insertXmlElement(doc, icmsPart, "adRemICMSReten", Extensions.dec2str(p_icms.Aliquota_adRem_ICMS_Reten, 4, true));
                        Utils.insertXmlElement(doc, icmsPart, "vICMSMonoReten", Extensions.dec2str(p_icms.Valor_Tributado_BC_Mono_Reten, 2, true));
                        Utils.insertXmlElement(doc, icmsPart, "pRedAdRem", Extensions.dec2str(p_icms.Percentual_Reducao_Aliquota_AdRem, 2, true));
                        // motRedAdRem is passed as the raw string from p_icms, with no formatting.
                        Utils.insertXmlElement(doc, icmsPart, "motRedAdRem", p_icms.Motivo_Reducao_AdRem);
                    }
                    break;

                // ICMS53 records the operation amount, the deferral percentage and the deferred
                // amount before vICMSMono. Its pDif passes 4 to dec2str, while the Diferimento
                // case passes 2 for the same property.
                case eTributacaoICMS.ICMS53:
                    if (_versao == "4.00" && combu != null)
                    {
                        Utils.insertXmlElement(doc, icmsPart, "CST", Extensions.int2str((int)(p_icms.CST), 2));
                        Utils.insertXmlElement(doc, icmsPart, "qBCMono", Extensions.dec2str(p_icms.Qtd_Tributada_BC_Mono, 4, true));
                        Utils.insertXmlElement(doc, icmsPart, "adRemICMS", Extensions.dec2str(p_icms.Aliquota_adRem_ICMS, 4, true));
                        Utils.insertXmlElement(doc, icmsPart, "vICMSMonoOp", Extensions.dec2str(p_icms.ICMS_Operacao, 2, true));
                        Utils.insertXmlElement(doc, icmsPart, "pDif", Extensions.dec2str(p_icms.Percen_Dif, 4, true));
                        Utils.insertXmlElement(doc, icmsPart, "vICMSMonoDif", Extensions.dec2str(p_icms.ICMS_Diferido, 2, true));
                        Utils.insertXmlElement(doc, icmsPart, "vICMSMono", Extensions.dec2str(p_icms.Valor_Tributado_BC_Mono, 2, true));
                    }
                    break;

                // ICMS61 writes only the previously retained quantity, rate and amount. It reads
                // the _Retido properties rather than the ones used by ICMS02, ICMS15 and ICMS53.
                case eTributacaoICMS.ICMS61:
                    if (_versao == "4.00" && combu != null)
                    {
                        Utils.insertXmlElement(doc, icmsPart, "CST", Extensions.int2str((int)(p_icms.CST), 2));
                        Utils.insertXmlElement(doc, icmsPart, "qBCMonoRet", Extensions.dec2str(p_icms.Qtd_Tributada_BC_Mono_Retido, 4, true));
                        Utils.insertXmlElement(doc, icmsPart, "adRemICMSRet", Extensions.dec2str(p_icms.Aliquota_adRem_ICMS_Retido, 4, true));
                        Utils.insertXmlElement(doc, icmsPart, "vICMSMonoRet", Extensions.dec2str(p_icms.Valor_Tributado_BC_Mono_Retido, 2, true));
                    }
                    break;


                    #endregion
            }
        }
        #endregion
    }
}
