/*
 * Reads the tax groups of an NF-e item and the totals block of the note from XML into the
 * library's model, as part of NFeSerializer. The totals (ICMSTot, ISSQNtot, retTrib) and the item
 * ISSQN are mapped with XmlBinder, which pairs a relative XPath with a property name. The IS and
 * IBSCBS groups are read field by field with Utils.getElementText. The totals methods receive the
 * total node and write new objects into _nfe.InfoNfe.Totais. The item methods receive an item or
 * imposto node and return a fresh object. Every XPath query uses the prefix nfe, so _nsmgr must
 * map that prefix before any call.
 */
using NFModelo5565_lib.ItemNF.Impostos;
using System.Xml;

namespace NFModelo5565_lib.SEFAZ
{
    /// <summary>
    /// Implementa métodos de serialização e desserialização de um objeto NFe
    /// </summary>
    public partial class NFeSerializer
    {
        /// <summary>
        /// Extrai os dados do ISSQN de um item da XML da nota
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        private ISSQN setISSQN(XmlNode item)
        {
            // Unlike setIS and setIBSCBS, this method receives the item node itself and descends
            // through imposto, so callers pass a different node here than they pass to those two
            // methods.
            var el = item.SelectSingleNode("./nfe:imposto/nfe:ISSQN", _nsmgr);
            var issqn = new ISSQN();

            // The binder is rooted at the ISSQN element, so each path below is relative to it.
            // nameof yields only the final identifier, for example "Base_Calculo", which keeps
            // these property-name strings in step with the ISSQN class if a property is renamed.
            var binder = new XmlBinder(el, _nsmgr, issqn);
            binder.SetValue("./nfe:vBC", nameof(issqn.Base_Calculo));
            binder.SetValue("./nfe:vAliq", nameof(issqn.Aliquota));
            binder.SetValue("./nfe:vISSQN", nameof(issqn.Valor));
            binder.SetValue("./nfe:cMunFG", nameof(issqn.Codidgo_municipio));
            binder.SetValue("./nfe:cListServ", nameof(issqn.Codigo_LS));
            binder.SetValue("./nfe:cSitTrib", nameof(issqn.Trib_ISS));
            binder.SetValue("./nfe:vDeducao", nameof(issqn.Deducao));
            binder.SetValue("./nfe:vOutro", nameof(issqn.Outro));
            binder.SetValue("./nfe:vDescIncond", nameof(issqn.DescIncond));
            binder.SetValue("./nfe:vDescCond", nameof(issqn.DescCond));
            binder.SetValue("./nfe:vISSRet", nameof(issqn.ISSRet));
            binder.SetValue("./nfe:indISS", nameof(issqn.indISS));
            binder.SetValue("./nfe:cServico", nameof(issqn.Codigo_Servico));
            binder.SetValue("./nfe:cMun", nameof(issqn.Codidgo_municipio));
            binder.SetValue("./nfe:cPais", nameof(issqn.Codigo_pais));
            binder.SetValue("./nfe:nProcesso", nameof(issqn.Processo));
            binder.SetValue("./nfe:indIncentivo", nameof(issqn.Ind_Incentivo));

            // A new ISSQN is returned on each call and nothing is stored on the serializer, so the
            // caller decides where it is attached.
            return issqn;
        }

        /// <summary>
        /// Extrai os dados da retenção de tributos da XML da nota
        /// </summary>
        /// <param name="total"></param>
        private void setRetTrib(XmlNode total)
        {
            // Any previous Retencoes object is replaced, so values from an earlier read do not mix
            // with this note's. Totais itself must already exist, because it is dereferenced here.
            _nfe.InfoNfe.Totais.Retencoes = new RetencoesTrib();

            // The binder is rooted at the total node rather than at retTrib, which is why every
            // path below carries the retTrib/ step.
            var binder = new NFModelo5565_lib.XmlBinder(total, _nsmgr, _nfe.InfoNfe.Totais.Retencoes);
            // nameof does not evaluate the property chain at run time; it only produces the string
            // "PIS", so no null check is involved in building these arguments.
            binder.SetValue("./nfe:retTrib/nfe:vRetPIS", nameof(_nfe.InfoNfe.Totais.Retencoes.PIS));
            binder.SetValue("./nfe:retTrib/nfe:vRetCOFINS", nameof(_nfe.InfoNfe.Totais.Retencoes.COFINS));
            binder.SetValue("./nfe:retTrib/nfe:vRetCSLL", nameof(_nfe.InfoNfe.Totais.Retencoes.CSLL));
            binder.SetValue("./nfe:retTrib/nfe:vBCIRRF", nameof(_nfe.InfoNfe.Totais.Retencoes.Base_Calculo_IRRF));
            binder.SetValue("./nfe:retTrib/nfe:vIRRF", nameof(_nfe.InfoNfe.Totais.Retencoes.IRRF));
            binder.SetValue("./nfe:retTrib/nfe:vBCRetPrev", nameof(_nfe.InfoNfe.Totais.Retencoes.Base_INSS));
            binder.SetValue("./nfe:retTrib/nfe:vRetPrev", nameof(_nfe.InfoNfe.Totais.Retencoes.INSS));
        }

        /// <summary>
        /// Extrai os dados de ISS do XML da nota
        /// </summary>
        /// <param name="total"></param>
        private void setISSTot(XmlNode total)
        {
            // A fresh ISSQNTotal replaces whatever Totais held before, so each call starts from
            // the class's default values.
            _nfe.InfoNfe.Totais.ISSQN = new ISSQNTotal();

            // Rooted at total, as in setRetTrib; the ISSQNtot/ step in each path selects the
            // service-tax totals group.
            var binder = new NFModelo5565_lib.XmlBinder(total, _nsmgr, _nfe.InfoNfe.Totais.ISSQN);
            binder.SetValue("./nfe:ISSQNtot/nfe:vServ", nameof(_nfe.InfoNfe.Totais.ISSQN.Servico));
            binder.SetValue("./nfe:ISSQNtot/nfe:vBC", nameof(_nfe.InfoNfe.Totais.ISSQN.Base_Calculo));
            binder.SetValue("./nfe:ISSQNtot/nfe:vISS", nameof(_nfe.InfoNfe.Totais.ISSQN.ISS));
            binder.SetValue("./nfe:ISSQNtot/nfe:vPIS", nameof(_nfe.InfoNfe.Totais.ISSQN.PIS));
            binder.SetValue("./nfe:ISSQNtot/nfe:vCOFINS", nameof(_nfe.InfoNfe.Totais.ISSQN.COFINS));
            // dCompet is bound to Data_prestacao in the same way as the monetary fields, and any
            // conversion of its text is left to XmlBinder.
            binder.SetValue("./nfe:ISSQNtot/nfe:dCompet", nameof(_nfe.InfoNfe.Totais.ISSQN.Data_prestacao));
            binder.SetValue("./nfe:ISSQNtot/nfe:vDeducao", nameof(_nfe.InfoNfe.Totais.ISSQN.Deducao));
            binder.SetValue("./nfe:ISSQNtot/nfe:vOutro", nameof(_nfe.InfoNfe.Totais.ISSQN.Outro));
            binder.SetValue("./nfe:ISSQNtot/nfe:vDescIncond", nameof(_nfe.InfoNfe.Totais.ISSQN.Descincond));
            binder.SetValue("./nfe:ISSQNtot/nfe:vDescCond", nameof(_nfe.InfoNfe.Totais.ISSQN.Desccond));
            binder.SetValue("./nfe:ISSQNtot/nfe:vISSRet", nameof(_nfe.InfoNfe.Totais.ISSQN.Issret));
            binder.SetValue("./nfe:ISSQNtot/nfe:cRegTrib", nameof(_nfe.InfoNfe.Totais.ISSQN.Regtrib));
        }

        /// <summary>
        /// Extrai os dados de ICMS do XML da nota
        /// </summary>
        /// <param name="total"></param>
        private void setICMSTot(XmlNode total)
        {
            // The new ICMSTotal must be assigned to Totais before the binder is built, because the
            // binder's target is read through _nfe.InfoNfe.Totais.ICMS on the next line.
            _nfe.InfoNfe.Totais.ICMS = new ICMSTotal();

            var binder = new NFModelo5565_lib.XmlBinder(total, _nsmgr, _nfe.InfoNfe.Totais.ICMS);
            // Each path is relative to total and walks into ICMSTot; the property names come from
            // nameof and are matched by XmlBinder.
            binder.SetValue("./nfe:ICMSTot/nfe:vBC", nameof(_nfe.InfoNfe.Totais.ICMS.Base_Calculo));
            binder.SetValue("./nfe:ICMSTot/nfe:vICMS", nameof(_nfe.InfoNfe.Totais.ICMS.Valor_ICMS));
            binder.SetValue("./nfe:ICMSTot/nfe:vICMSDeson", nameof(_nfe.InfoNfe.Totais.ICMS.ICMSDeson));
            binder.SetValue("./nfe:ICMSTot/nfe:vBCST", nameof(_nfe.InfoNfe.Totais.ICMS.Base_Calculo_ST));
            binder.SetValue("./nfe:ICMSTot/nfe:vST", nameof(_nfe.InfoNfe.Totais.ICMS.Valor_ST));
            binder.SetValue("./nfe:ICMSTot/nfe:vProd", nameof(_nfe.InfoNfe.Totais.ICMS.Total_Produtos_Servicos));
            binder.SetValue("./nfe:ICMSTot/nfe:vFrete", nameof(_nfe.InfoNfe.Totais.ICMS.Frete));
            binder.SetValue("./nfe:ICMSTot/nfe:vSeg", nameof(_nfe.InfoNfe.Totais.ICMS.Seguro));
            binder.SetValue("./nfe:ICMSTot/nfe:vDesc", nameof(_nfe.InfoNfe.Totais.ICMS.Desconto));
            binder.SetValue("./nfe:ICMSTot/nfe:vII", nameof(_nfe.InfoNfe.Totais.ICMS.Imposto_Importacao));
            binder.SetValue("./nfe:ICMSTot/nfe:vIPI", nameof(_nfe.InfoNfe.Totais.ICMS.IPI));
            binder.SetValue("./nfe:ICMSTot/nfe:vPIS", nameof(_nfe.InfoNfe.Totais.ICMS.PIS));
            binder.SetValue("./nfe:ICMSTot/nfe:vCOFINS", nameof(_nfe.InfoNfe.Totais.ICMS.COFINS));
            binder.SetValue("./nfe:ICMSTot/nfe:vOutro", nameof(_nfe.InfoNfe.Totais.ICMS.Outro));
            binder.SetValue("./nfe:ICMSTot/nfe:vICMSDeson", nameof(_nfe.InfoNfe.Totais.ICMS.ICMSDeson));
            binder.SetValue("./nfe:ICMSTot/nfe:vNF", nameof(_nfe.InfoNfe.Totais.ICMS.Total_NF));
            binder.SetValue("./nfe:ICMSTot/nfe:vTotTrib", nameof(_nfe.InfoNfe.Totais.ICMS.TotTrib));
            binder.SetValue("./nfe:ICMSTot/nfe:vFCPUFDest", nameof(_nfe.InfoNfe.Totais.ICMS.Valor_ICMS_FCP_UF_Destino));
            binder.SetValue("./nfe:ICMSTot/nfe:vICMSUFDest", nameof(_nfe.InfoNfe.Totais.ICMS.Valor_ICMS_UF_Destino));
            binder.SetValue("./nfe:ICMSTot/nfe:vICMSUFRemet", nameof(_nfe.InfoNfe.Totais.ICMS.Valor_ICMS_UF_Remetente));
            binder.SetValue("./nfe:ICMSTot/nfe:vFCP", nameof(_nfe.InfoNfe.Totais.ICMS.Valor_FCP));
            binder.SetValue("./nfe:ICMSTot/nfe:vFCPST", nameof(_nfe.InfoNfe.Totais.ICMS.Valor_FCP_ST));
            binder.SetValue("./nfe:ICMSTot/nfe:vFCPSTRet", nameof(_nfe.InfoNfe.Totais.ICMS.Valor_FCP_Ret));
            binder.SetValue("./nfe:ICMSTot/nfe:vIPIDevol", nameof(_nfe.InfoNfe.Totais.ICMS.Valor_IPI_Devolvido));

            // These three pairs each bind a taxed quantity (q…) and a value (v…) for the plain,
            // Reten and Ret variants of the Mono fields.
            binder.SetValue("./nfe:ICMSTot/nfe:qBCMono", nameof(_nfe.InfoNfe.Totais.ICMS.Qtd_Tributada_BC_Mono));
            binder.SetValue("./nfe:ICMSTot/nfe:vICMSMono", nameof(_nfe.InfoNfe.Totais.ICMS.Valor_Tributado_BC_Mono));
            binder.SetValue("./nfe:ICMSTot/nfe:qBCMonoReten", nameof(_nfe.InfoNfe.Totais.ICMS.Qtd_Tributada_BC_Mono_Reten));
            binder.SetValue("./nfe:ICMSTot/nfe:vICMSMonoReten", nameof(_nfe.InfoNfe.Totais.ICMS.Valor_Tributado_BC_Mono_Reten));
            binder.SetValue("./nfe:ICMSTot/nfe:qBCMonoRet", nameof(_nfe.InfoNfe.Totais.ICMS.Qtd_Tributada_BC_Mono_Retido));
            binder.SetValue("./nfe:ICMSTot/nfe:vICMSMonoRet", nameof(_nfe.InfoNfe.Totais.ICMS.Valor_Tributado_BC_Mono_Retido));
        }

        /// <summary>
        /// Extrai os dados do IS de um item da XML da nota
        /// </summary>
        /// <param name="imposto"></param>
        /// <returns></returns>
        private IS? setIS(XmlNode imposto)
        {
            // The IS group is optional. Its absence is reported as null rather than as an object
            // with zero values, so callers can tell a missing group from one whose amounts are
            // zero.
            var el = imposto.SelectSingleNode("./nfe:IS", _nsmgr);
            if (el == null)
            {
                return null;
            }

            // The text fields are read with the overload that returns a string; the numeric fields
            // below use the overload with an out parameter.
            var val = new IS()
            {
                CSTIS = Utils.getElementText(el, this._nsmgr, "./nfe:CSTIS"),
                ClassificacaoTributariaIS = Utils.getElementText(el, this._nsmgr, "./nfe:cClassTribIS"),
                UnidadeTributavel = Utils.getElementText(el, this._nsmgr, "./nfe:uTrib")
            };

            // num1 is reused for every numeric read. Because it is an out argument, each call must
            // assign it before returning, so a value from a previous element cannot leak into the
            // next property.
            decimal num1;

            // BaseCalculo and ValorIS are copied whatever the parsed value is, zero included.
            Utils.getElementText(el, this._nsmgr, "./nfe:vBCIS", out num1);
            val.BaseCalculo = num1;

            // The rate, the specific rate and the quantity are copied only when greater than zero.
            // For example, pIS read as 0 leaves AliquotaPercentual untouched, while 2.5 sets it to
            // 2.5.
            Utils.getElementText(el, this._nsmgr, "./nfe:pIS", out num1);
            if (num1 > 0)
            {
                val.AliquotaPercentual = num1;
            }

            Utils.getElementText(el, this._nsmgr, "./nfe:pISEspec", out num1);
            if (num1 > 0)
            {
                val.AliquotaEspecifica = num1;
            }

            // qTrib goes with the UnidadeTributavel string read above. Unlike that string, the
            // quantity is set only when positive.
            Utils.getElementText(el, this._nsmgr, "./nfe:qTrib", out num1);
            if (num1 > 0)
            {
                val.QuantidadeTributavel = num1;
            }

            Utils.getElementText(el, this._nsmgr, "./nfe:vIS", out num1);
            val.ValorIS = num1;

            return val;
        }

        /// <summary>
        /// Extrai os dados do IBSCBS de um item da XML da nota
        /// </summary>
        /// <param name="imposto"></param>
        /// <returns></returns>
        private IBSCBS? setIBSCBS(XmlNode imposto)
        {
            // As in setIS, a missing IBSCBS group yields null for the whole group.
            var el = imposto.SelectSingleNode("./nfe:IBSCBS", _nsmgr);
            if (el == null)
            {
                return null;
            }

            var val = new IBSCBS()
            {
                CST = Utils.getElementText(el, this._nsmgr, "./nfe:CST"),
                ClassificacaoTributaria = Utils.getElementText(el, this._nsmgr, "./nfe:cClassTrib")
            };

            // indDoacao is read as an integer and copied only when positive, so 0 leaves
            // IndicadorDoacao unset.
            int num1;
            Utils.getElementText(el, this._nsmgr, "./nfe:indDoacao", out num1);
            if (num1 > 0)
            {
                val.IndicadorDoacao = num1;
            }

            var gIBSCBS = el.SelectSingleNode("./nfe:gIBSCBS", _nsmgr);
            if (gIBSCBS != null)
            {
                // Geral is only read from gIBSCBS here. When gIBSCBS is missing, an empty Geral is
                // created below if a dependent group needs it.
                val.Geral = setIBSCBS_Geral(gIBSCBS);
            }

            // The XPath union matches when at least one of the six dependent groups is a child of
            // IBSCBS. SelectSingleNode returns the first match in document order, but only the
            // null check matters here.
            if (val.Geral == null && el.SelectSingleNode("./nfe:gIBSCBSMono | ./nfe:gTransfCred | ./nfe:gAjusteCompet | ./nfe:gEstornoCred | ./nfe:gCredPresOper | ./nfe:gCredPresIBSZFM", _nsmgr) != null)
            {
                // This empty Geral has no base, no IBS value and no gIBSCBS subgroups; it serves
                // only as the holder for the groups attached below.
                val.Geral = new IBSCBS_Geral();
            }

            // Only the group blocks for single-phase tax, credit transfer, period adjustment,
            // credit reversal, presumed credit and presumed credit of the Manaus free zone are
            // attached to Geral. If gIBSCBS is absent and any of these groups appears in the XML,
            // they are attached to an empty Geral.
            if (val.Geral != null)
            {
                // gMono is reused as the lookup variable for each of the six groups in turn. Every
                // group is looked up directly under IBSCBS, not under gIBSCBS.
                var gMono = el.SelectSingleNode("./nfe:gIBSCBSMono", _nsmgr);
                if (gMono != null)
                {
                    val.Geral!.IBSCBSMono = setIBSCBS_Mono(gMono);
                }

                gMono = el.SelectSingleNode("./nfe:gTransfCred", _nsmgr);
                if (gMono != null)
                {
                    val.Geral!.TransferenciaCredito = setIBSCBS_TransfCred(gMono);
                }

                gMono = el.SelectSingleNode("./nfe:gAjusteCompet", _nsmgr);
                if (gMono != null)
                {
                    val.Geral!.AjusteCompetencia = setIBSCBS_AjusteCompet(gMono);
                }

                gMono = el.SelectSingleNode("./nfe:gEstornoCred", _nsmgr);
                if (gMono != null)
                {
                    val.Geral!.EstornoCredito = setIBSCBS_EstornoCred(gMono);
                }

                gMono = el.SelectSingleNode("./nfe:gCredPresOper", _nsmgr);
                if (gMono != null)
                {
                    val.Geral!.CreditoPresumido = setIBSCBS_CredPresOper(gMono);
                }

                // The order of these lookups does not affect the result, because each group writes
                // a different property of Geral.
                gMono = el.SelectSingleNode("./nfe:gCredPresIBSZFM", _nsmgr);
                if (gMono != null)
                {
                    val.Geral!.CredPresIBSZFM = setIBSCBS_CredPresIBSZFM(gMono);
                }
            }

            // When IBSCBS is present with neither gIBSCBS nor any of the six groups, Geral stays
            // as the IBSCBS class leaves it, and only the code fields and the donation indicator
            // are read.
            return val;
        }

        /// <summary>
        /// Extrai os dados do IBSCBS_Geral de um item da XML da nota
        /// </summary>
        /// <param name="g"></param>
        /// <returns></returns>
        private IBSCBS_Geral setIBSCBS_Geral(XmlNode g)
        {
            // Called only when gIBSCBS exists, so the base, the IBS total and the nested subgroups
            // below are never read for the empty Geral that setIBSCBS may create.
            var geral = new IBSCBS_Geral();

            decimal val;
            // vBC is copied without a zero check, unlike the optional IS rates.
            Utils.getElementText(g, this._nsmgr, "./nfe:vBC", out val);
            geral.BaseCalculo = val;

            // The state, municipal and CBS parts share one layout. They are read by parallel
            // methods that all delegate deferral, return and reduction to the same three helpers.
            var uf = g.SelectSingleNode("./nfe:gIBSUF", _nsmgr);
            if (uf != null)
            {
                geral.IBSUF = setIBSCBS_UF(uf);
            }

            var mun = g.SelectSingleNode("./nfe:gIBSMun", _nsmgr);
            if (mun != null)
            {
                geral.IBSMun = setIBSCBS_Municipio(mun);
            }

            // vIBS is copied from the XML as read; it is not derived from the state and municipal
            // values parsed above.
            Utils.getElementText(g, this._nsmgr, "./nfe:vIBS", out val);
            geral.ValorIBS = val;

            var cbs = g.SelectSingleNode("./nfe:gCBS", _nsmgr);
            if (cbs != null)
            {
                geral.CBS = setIBSCBS_CBS(cbs);
            }

            var compra = g.SelectSingleNode("./nfe:gTribCompraGov", _nsmgr);
            if (compra != null)
            {
                // gTribCompraGov and gTribRegular are looked up only inside gIBSCBS, so they are
                // not read at all when gIBSCBS is absent.
                geral.TribCompraGov = setIBSCBS_TribCompraGov(compra);
            }

            var regular = g.SelectSingleNode("./nfe:gTribRegular", _nsmgr);
            if (regular != null)
            {
                geral.TribRegular = setIBSCBS_TribRegular(regular);
            }

            return geral;
        }

        /// <summary>
        /// Extrai os dados do IBSCBS_UF de um item da XML da nota
        /// </summary>
        /// <param name="n"></param>
        /// <returns></returns>
        private IBSCBS_UF setIBSCBS_UF(XmlNode n)
        {
            // Same shape as setIBSCBS_Municipio and setIBSCBS_CBS, with only the rate and value
            // element names differing. A change to the optional subgroups should therefore be made
            // in all three.
            var val = new IBSCBS_UF();

            decimal aux;
            Utils.getElementText(n, _nsmgr, "./nfe:pIBSUF", out aux);
            val.Aliquota = aux;

            Utils.getElementText(n, _nsmgr, "./nfe:vIBSUF", out aux);
            val.Valor = aux;

            // Each optional subgroup is searched only among the children of this node, so a gDif
            // under gIBSMun is never picked up for the state part.
            var dif = n.SelectSingleNode("./nfe:gDif", _nsmgr);
            if (dif != null)
            {
                val.Diferimento = setIBSCBS_Diferimento(dif);
            }

            var dev = n.SelectSingleNode("./nfe:gDevTrib", _nsmgr);
            if (dev != null)
            {
                val.Devolucao = setIBSCBS_Devolucao(dev);
            }

            var red = n.SelectSingleNode("./nfe:gRed", _nsmgr);
            if (red != null)
            {
                val.Reducao = setIBSCBS_Reducao(red);
            }

            return val;
        }

        /// <summary>
        /// Extrai os dados do IBSCBS_Municipio de um item da XML da nota
        /// </summary>
        /// <param name="n"></param>
        /// <returns></returns>
        private IBSCBS_Municipio setIBSCBS_Municipio(XmlNode n)
        {
            // Mirrors setIBSCBS_UF, using the pIBSMun and vIBSMun elements for the rate and the
            // value.
            var val = new IBSCBS_Municipio();

            decimal aux;
            Utils.getElementText(n, _nsmgr, "./nfe:pIBSMun", out aux);
            val.Aliquota = aux;

            Utils.getElementText(n, _nsmgr, "./nfe:vIBSMun", out aux);
            val.Valor = aux;

            var dif = n.SelectSingleNode("./nfe:gDif", _nsmgr);
            if (dif != null)
            {
                val.Diferimento = setIBSCBS_Diferimento(dif);
            }

            var dev = n.SelectSingleNode("./nfe:gDevTrib", _nsmgr);
            if (dev != null)
            {
                val.Devolucao = setIBSCBS_Devolucao(dev);
            }

            var red = n.SelectSingleNode("./nfe:gRed", _nsmgr);
            if (red != null)
            {
                val.Reducao = setIBSCBS_Reducao(red);
            }

            return val;
        }

        /// <summary>
        /// Extrai os dados do IBSCBS_CBS de um item da XML da nota
        /// </summary>
        /// <param name="n"></param>
        /// <returns></returns>
        private IBSCBS_CBS setIBSCBS_CBS(XmlNode n)
        {
            // Mirrors setIBSCBS_UF, using pCBS and vCBS for the rate and the value.
            var val = new IBSCBS_CBS();

            decimal aux;
            Utils.getElementText(n, _nsmgr, "./nfe:pCBS", out aux);
            val.Aliquota = aux;

            Utils.getElementText(n, _nsmgr, "./nfe:vCBS", out aux);
            val.Valor = aux;

            var dif = n.SelectSingleNode("./nfe:gDif", _nsmgr);
            if (dif != null)
            {
                val.Diferimento = setIBSCBS_Diferimento(dif);
            }

            var dev = n.SelectSingleNode("./nfe:gDevTrib", _nsmgr);
            if (dev != null)
            {
                val.Devolucao = setIBSCBS_Devolucao(dev);
            }

            var red = n.SelectSingleNode("./nfe:gRed", _nsmgr);
            if (red != null)
            {
                val.Reducao = setIBSCBS_Reducao(red);
            }

            return val;
        }

        /// <summary>
        /// Extrai os dados do IBSCBS_Diferimento de um item da XML da nota
        /// </summary>
        /// <param name="n"></param>
        /// <returns></returns>
        private IBSCBS_Diferimento setIBSCBS_Diferimento(XmlNode n)
        {
            // Shared by the state, municipal and CBS readers. Each caller passes its own gDif node
            // and gets a new object, so no two parts share a deferral instance.
            var val = new NFModelo5565_lib.ItemNF.Impostos.IBSCBS_Diferimento();

            decimal aux;
            Utils.getElementText(n, this._nsmgr, "./nfe:pDif", out aux);
            val.PercentualDiferimento = aux;

            Utils.getElementText(n, this._nsmgr, "./nfe:vDif", out aux);
            val.ValorDiferimento = aux;

            return val;
        }

        /// <summary>
        /// Extrai os dados do IBSCBS_Devolucao de um item da XML da nota
        /// </summary>
        /// <param name="n"></param>
        /// <returns></returns>
        private IBSCBS_Devolucao setIBSCBS_Devolucao(XmlNode n)
        {
            // Reads only vDevTrib and, like setIBSCBS_Diferimento, is shared by the three rate
            // groups.
            var val = new NFModelo5565_lib.ItemNF.Impostos.IBSCBS_Devolucao();

            decimal aux;
            Utils.getElementText(n, this._nsmgr, "./nfe:vDevTrib", out aux);
            val.ValorDevolvido = aux;

            return val;
        }

        /// <summary>
        /// Extrai os dados do IBSCBS_Reducao de um item da XML da nota
        /// </summary>
        /// <param name="n"></param>
        /// <returns></returns>
        private IBSCBS_Reducao setIBSCBS_Reducao(XmlNode n)
        {
            // pRedAliq and pAliqEfet are stored as read; the effective rate is not recomputed from
            // the reduction percentage.
            var val = new NFModelo5565_lib.ItemNF.Impostos.IBSCBS_Reducao();

            decimal aux;
            Utils.getElementText(n, this._nsmgr, "./nfe:pRedAliq", out aux);
            val.PercentualReducao = aux;

            Utils.getElementText(n, this._nsmgr, "./nfe:pAliqEfet", out aux);
            val.AliquotaEfetiva = aux;

            return val;
        }

        /// <summary>
        /// Extrai os dados do IBSCBS_TribCompraGov de um item da XML da nota
        /// </summary>
        /// <param name="n"></param>
        /// <returns></returns>
        private IBSCBS_TribCompraGov setIBSCBS_TribCompraGov(XmlNode n)
        {
            // Reads three rate and value pairs, in the order state IBS, municipal IBS and CBS,
            // each copied without a zero check.
            var val = new NFModelo5565_lib.ItemNF.Impostos.IBSCBS_TribCompraGov();

            decimal aux;
            Utils.getElementText(n, _nsmgr, "./nfe:pAliqIBSUF", out aux);
            val.AliquotaIBSUF = aux;

            Utils.getElementText(n, _nsmgr, "./nfe:vTribIBSUF", out aux);
            val.ValorIBSUF = aux;

            Utils.getElementText(n, _nsmgr, "./nfe:pAliqIBSMun", out aux);
            val.AliquotaIBSMun = aux;

            Utils.getElementText(n, _nsmgr, "./nfe:vTribIBSMun", out aux);
            val.ValorIBSMun = aux;

            Utils.getElementText(n, _nsmgr, "./nfe:pAliqCBS", out aux);
            val.AliquotaCBS = aux;

            Utils.getElementText(n, _nsmgr, "./nfe:vTribCBS", out aux);
            val.ValorCBS = aux;

            return val;
        }

        /// <summary>
        /// Extrai os dados do IBSCBS_TribRegular de um item da XML da nota
        /// </summary>
        /// <param name="n"></param>
        /// <returns></returns>
        private IBSCBS_TribRegular setIBSCBS_TribRegular(XmlNode n)
        {
            // The CST and classification strings are set in the initializer. The six numbers that
            // follow are rate and value pairs for the state, the municipality and CBS.
            var val = new NFModelo5565_lib.ItemNF.Impostos.IBSCBS_TribRegular()
            {
                CSTReg = Utils.getElementText(n, this._nsmgr, "./nfe:CSTReg"),
                ClassificacaoTributariaReg = Utils.getElementText(n, this._nsmgr, "./nfe:cClassTribReg")
            };

            decimal aux;
            Utils.getElementText(n, _nsmgr, "./nfe:pAliqEfetRegIBSUF", out aux);
            val.AliqEfetUF = aux;

            Utils.getElementText(n, _nsmgr, "./nfe:vTribRegIBSUF", out aux);
            val.ValorUF = aux;

            Utils.getElementText(n, _nsmgr, "./nfe:pAliqEfetRegIBSMun", out aux);
            val.AliqEfetMun = aux;

            Utils.getElementText(n, _nsmgr, "./nfe:vTribRegIBSMun", out aux);
            val.ValorMun = aux;

            Utils.getElementText(n, _nsmgr, "./nfe:pAliqEfetRegCBS", out aux);
            val.AliqEfetCBS = aux;

            Utils.getElementText(n, _nsmgr, "./nfe:vTribRegCBS", out aux);
            val.ValorCBS = aux;

            return val;
        }

        /// <summary>
        /// Extrai os dados do IBSCBS_EstornoCred de um item da XML da nota
        /// </summary>
        /// <param name="n"></param>
        /// <returns></returns>
        private IBSCBS_EstornoCred setIBSCBS_EstornoCred(XmlNode n)
        {
            // Both reversed amounts are copied as read, zero included.
            var val = new NFModelo5565_lib.ItemNF.Impostos.IBSCBS_EstornoCred();

            decimal aux;
            Utils.getElementText(n, this._nsmgr, "./nfe:vIBSEstCred", out aux);
            val.ValorIBSEstornado = aux;

            Utils.getElementText(n, this._nsmgr, "./nfe:vCBSEstCred", out aux);
            val.ValorCBSEstornado = aux;

            return val;
        }

        /// <summary>
        /// Extrai os dados do IBSCBS_Mono de um item da XML da nota
        /// </summary>
        /// <param name="n"></param>
        /// <returns></returns>
        private IBSCBSMono setIBSCBS_Mono(XmlNode n)
        {
            // Each of the four subgroups is optional and is parsed only when present. The item
            // totals vTotIBSMonoItem and vTotCBSMonoItem are read in every case.
            var val = new IBSCBSMono();

            // aux is reused for the four child lookups, and each assignment replaces the previous
            // node.
            var aux = n.SelectSingleNode("./nfe:gMonoPadrao", _nsmgr);
            if (aux != null)
            {
                val.MonoPadrao = setIBSCBS_MonoPadrao(aux);
            }

            aux = n.SelectSingleNode("./nfe:gMonoReten", _nsmgr);
            if (aux != null)
            {
                val.MonoRetencao = setIBSCBS_MonoReten(aux);
            }

            aux = n.SelectSingleNode("./nfe:gMonoRet", _nsmgr);
            if (aux != null)
            {
                val.MonoRetidoAnterior = setIBSCBS_MonoRet(aux);
            }

            aux = n.SelectSingleNode("./nfe:gMonoDif", _nsmgr);
            if (aux != null)
            {
                val.MonoDiferimento = setIBSCBS_MonoDif(aux);
            }

            // These totals are copied from the XML, not summed from the subgroups parsed above.
            decimal val0;
            Utils.getElementText(n, this._nsmgr, "./nfe:vTotIBSMonoItem", out val0);
            val.TotalIBSMonoItem = val0;

            Utils.getElementText(n, this._nsmgr, "./nfe:vTotCBSMonoItem", out val0);
            val.TotalCBSMonoItem = val0;

            return val;
        }

        /// <summary>
        /// Extrai os dados do IBSCBS_MonoPadrao de um item da XML da nota
        /// </summary>
        /// <param name="n"></param>
        /// <returns></returns>
        private IBSCBS_MonoPadrao setIBSCBS_MonoPadrao(XmlNode n)
        {
            // Reads the quantity, the two ad rem rates and the two amounts, with IBS and CBS each
            // taken from its own element.
            var val = new IBSCBS_MonoPadrao();

            decimal aux;
            Utils.getElementText(n, this._nsmgr, "./nfe:qBCMono", out aux);
            val.Quantidade = aux;

            Utils.getElementText(n, this._nsmgr, "./nfe:adRemIBS", out aux);
            val.AliquotaAdRemIBS = aux;

            Utils.getElementText(n, this._nsmgr, "./nfe:adRemCBS", out aux);
            val.AliquotaAdRemCBS = aux;

            Utils.getElementText(n, this._nsmgr, "./nfe:vIBSMono", out aux);
            val.ValorIBS = aux;

            Utils.getElementText(n, this._nsmgr, "./nfe:vCBSMono", out aux);
            val.ValorCBS = aux;

            return val;
        }

        /// <summary>
        /// Extrai os dados do IBSCBS_MonoReten de um item da XML da nota
        /// </summary>
        /// <param name="n"></param>
        /// <returns></returns>
        private IBSCBS_MonoReten setIBSCBS_MonoReten(XmlNode n)
        {
            // Same field layout as setIBSCBS_MonoRet, but every element name carries the Reten
            // suffix. Both groups can appear under gIBSCBSMono, so the suffixes must not be
            // swapped.
            var val = new IBSCBS_MonoReten();

            decimal aux;
            Utils.getElementText(n, this._nsmgr, "./nfe:qBCMonoReten", out aux);
            val.Quantidade = aux;

            Utils.getElementText(n, this._nsmgr, "./nfe:adRemIBSReten", out aux);
            val.AliquotaIBS = aux;

            Utils.getElementText(n, this._nsmgr, "./nfe:vIBSMonoReten", out aux);
            val.ValorIBS = aux;

            Utils.getElementText(n, this._nsmgr, "./nfe:adRemCBSReten", out aux);
            val.AliquotaCBS = aux;

            Utils.getElementText(n, this._nsmgr, "./nfe:vCBSMonoReten", out aux);
            val.ValorCBS = aux;

            return val;
        }

        /// <summary>
        /// Extrai os dados do IBSCBS_MonoRet de um item da XML da nota
        /// </summary>
        /// <param name="n"></param>
        /// <returns></returns>
        private IBSCBS_MonoRet setIBSCBS_MonoRet(XmlNode n)
        {
            // Reads the Ret-suffixed elements; the caller stores the result as MonoRetidoAnterior.
            var val = new IBSCBS_MonoRet();

            decimal aux;
            Utils.getElementText(n, this._nsmgr, "./nfe:qBCMonoRet", out aux);
            val.Quantidade = aux;

            Utils.getElementText(n, this._nsmgr, "./nfe:adRemIBSRet", out aux);
            val.AliquotaIBS = aux;

            Utils.getElementText(n, this._nsmgr, "./nfe:vIBSMonoRet", out aux);
            val.ValorIBS = aux;

            Utils.getElementText(n, this._nsmgr, "./nfe:adRemCBSRet", out aux);
            val.AliquotaCBS = aux;

            Utils.getElementText(n, this._nsmgr, "./nfe:vCBSMonoRet", out aux);
            val.ValorCBS = aux;

            return val;
        }

        /// <summary>
        /// Extrai os dados do IBSCBS_MonoDif de um item da XML da nota
        /// </summary>
        /// <param name="n"></param>
        /// <returns></returns>
        private IBSCBS_MonoDif setIBSCBS_MonoDif(XmlNode n)
        {
            // Reads a percentage and an amount for IBS, then the same pair for CBS, all copied
            // without a zero check.
            var val = new IBSCBS_MonoDif();

            decimal aux;
            Utils.getElementText(n, this._nsmgr, "./nfe:pDifIBS", out aux);
            val.PercentualDifIBS = aux;

            Utils.getElementText(n, this._nsmgr, "./nfe:vIBSMonoDif", out aux);
            val.ValorDifIBS = aux;

            Utils.getElementText(n, this._nsmgr, "./nfe:pDifCBS", out aux);
            val.PercentualDifCBS = aux;

            Utils.getElementText(n, this._nsmgr, "./nfe:vCBSMonoDif", out aux);
            val.ValorDifCBS = aux;

            return val;
        }

        /// <summary>
        /// Extrai os dados do IBSCBS_TransfCred de um item da XML da nota
        /// </summary>
        /// <param name="n"></param>
        /// <returns></returns>
        private IBSCBS_TransfCred setIBSCBS_TransfCred(XmlNode n)
        {
            // vIBS and vCBS are relative to gTransfCred, so they are distinct from the vIBS that
            // setIBSCBS_Geral reads under gIBSCBS, even though the element names match.
            var val = new IBSCBS_TransfCred();

            decimal aux;
            Utils.getElementText(n, this._nsmgr, "./nfe:vIBS", out aux);
            val.ValorIBS = aux;

            Utils.getElementText(n, this._nsmgr, "./nfe:vCBS", out aux);
            val.ValorCBS = aux;

            return val;
        }

        /// <summary>
        /// Extrai os dados do IBSCBS_AjusteCompet de um item da XML da nota
        /// </summary>
        /// <param name="n"></param>
        /// <returns></returns>
        private IBSCBS_AjusteCompet setIBSCBS_AjusteCompet(XmlNode n)
        {
            // competApur is kept as the string read from the XML; no date parsing is done here.
            var val = new IBSCBS_AjusteCompet
            {
                CompetenciaApuracao = Utils.getElementText(n, this._nsmgr, "./nfe:competApur")
            };

            decimal aux;
            Utils.getElementText(n, this._nsmgr, "./nfe:vIBS", out aux);
            val.ValorIBS = aux;

            Utils.getElementText(n, this._nsmgr, "./nfe:vCBS", out aux);
            val.ValorCBS = aux;

            return val;
        }

        /// <summary>
        /// Extrai os dados do IBSCBS_CredPresOper de um item da XML da nota
        /// </summary>
        /// <param name="n"></param>
        /// <returns></returns>
        private IBSCBS_CredPresOper setIBSCBS_CredPresOper(XmlNode n)
        {
            // cCredPres is kept as text. The IBS and CBS presumed-credit subgroups that follow are
            // each optional.
            var val = new IBSCBS_CredPresOper()
            {
                CodigoCredPres = Utils.getElementText(n, this._nsmgr, "./nfe:cCredPres")
            };

            decimal aux;
            Utils.getElementText(n, this._nsmgr, "./nfe:vBCCredPres", out aux);
            val.BaseCalculo = aux;

            // gIBSCredPres and gCBSCredPres use identical element names and are read by two
            // parallel methods into different types.
            var ibs = n.SelectSingleNode("./nfe:gIBSCredPres", _nsmgr);
            if (ibs != null)
            {
                val.IBS = setIBSCBS_CredPresIBS(ibs);
            }

            var cbs = n.SelectSingleNode("./nfe:gCBSCredPres", _nsmgr);
            if (cbs != null)
            {
                val.CBS = setIBSCBS_CredPresCBS(cbs);
            }

            return val;
        }

        /// <summary>
        /// Extrai os dados do IBSCBS_CredPres_IBS de um item da XML da nota
        /// </summary>
        /// <param name="n"></param>
        /// <returns></returns>
        private IBSCBS_CredPres_IBS setIBSCBS_CredPresIBS(XmlNode n)
        {
            // pCredPres, vCredPres and vCredPresCondSus are copied unconditionally, so a zero in
            // the XML becomes zero here.
            var val = new IBSCBS_CredPres_IBS();

            decimal aux;
            Utils.getElementText(n, this._nsmgr, "./nfe:pCredPres", out aux);
            val.Percentual = aux;

            Utils.getElementText(n, this._nsmgr, "./nfe:vCredPres", out aux);
            val.Valor = aux;

            Utils.getElementText(n, this._nsmgr, "./nfe:vCredPresCondSus", out aux);
            val.ValorCondicaoSuspensiva = aux;

            return val;
        }

        /// <summary>
        /// Extrai os dados do IBSCBS_CredPres_CBS de um item da XML da nota
        /// </summary>
        /// <param name="n"></param>
        /// <returns></returns>
        private IBSCBS_CredPres_CBS setIBSCBS_CredPresCBS(XmlNode n)
        {
            // Uses the same element names as setIBSCBS_CredPresIBS; the node passed in decides
            // which tax the values belong to.
            var val = new NFModelo5565_lib.ItemNF.Impostos.IBSCBS_CredPres_CBS();

            decimal aux;
            Utils.getElementText(n, this._nsmgr, "./nfe:pCredPres", out aux);
            val.Percentual = aux;

            Utils.getElementText(n, this._nsmgr, "./nfe:vCredPres", out aux);
            val.Valor = aux;

            Utils.getElementText(n, this._nsmgr, "./nfe:vCredPresCondSus", out aux);
            val.ValorCondicaoSuspensiva = aux;

            return val;
        }

        /// <summary>
        /// Extrai os dados do IBSCBS_CredPresIBSZFM de um item da XML da nota
        /// </summary>
        /// <param name="n"></param>
        /// <returns></returns>
        private IBSCBS_CredPresIBSZFM setIBSCBS_CredPresIBSZFM(XmlNode n)
        {
            // competApur is stored as text, as in setIBSCBS_AjusteCompet.
            var val = new NFModelo5565_lib.ItemNF.Impostos.IBSCBS_CredPresIBSZFM()
            {
                CompetenciaApuracao = Utils.getElementText(n, this._nsmgr, "./nfe:competApur")
            };

            // tpCredPresIBSZFM is read as an integer and assigned even when it is 0. This differs
            // from indDoacao in setIBSCBS, which is copied only when positive.
            int aux0;
            Utils.getElementText(n, this._nsmgr, "./nfe:tpCredPresIBSZFM", out aux0);
            val.TipoCredPresZFM = aux0;

            decimal aux;
            Utils.getElementText(n, this._nsmgr, "./nfe:vCredPresIBSZFM", out aux);
            val.ValorCredito = aux;

            return val;
        }
    }
}
