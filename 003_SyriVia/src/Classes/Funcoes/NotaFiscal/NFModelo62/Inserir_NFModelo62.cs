/*
 * Creates one stored fiscal note and its child rows from an in-memory note, its items, the
 * company, the recipient person, the configuration and the user. It first checks every item's
 * operation nature (NATOP), then writes a header row. For each item it computes taxes, writes the
 * item and its ICMS, PIS/COFINS, FUST/FUNTTEL, withholding, DICI and IBS/CBS rows, and adds the
 * values to running totals held in fields. After the items come the emitter, recipient, totals,
 * billing and substitution rows, in that order. Every writer sets the shared _retorno flag and
 * keeps only the first message in Erro; if any step fails or throws, the whole note is deleted.
 */
using Newtonsoft.Json;
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados.Cadastros;
using SyriVia.Classes.AcessoDados.Configuracoes;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62;
using System;
using System.Collections.Generic;
using System.Linq;
using Banco = SyriVia.Classes.AcessoBanco.Cadastros;
using BancoNF62 = SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo62;
using DadosNF62 = SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62;

namespace SyriVia.Classes.Funcoes.NotaFiscal.NFModelo62
{
    /// <summary>
    /// Running totals, the cached destination IE and the success flag live in instance fields that
    /// are never reset, so each instance serves a single Inserir call. Items must be inserted
    /// before the totals row, because the totals are built up while items are written.
    /// </summary>
    public class Inserir_NFModelo62
    {
        /// <summary>
        /// Zero until the header insert returns an ID. Inserir runs the child steps only when it is
        /// non-zero, and every child row takes this value as its NotaFiscalID.
        /// </summary>
        private long _notaFiscalID = 0;
        /// <summary>
        /// Holds the ID of the item row written most recently. The withholding and FUST/FUNTTEL
        /// writers read this property rather than a parameter, so they are correct only while the
        /// item loop is still on that same item.
        /// </summary>
        private long _nfItenID = 0;
        /// <summary>
        /// Set by AcumularTotaisIBSCBS once any item IBS/CBS row has been stored.
        /// set_NFModelo62_Totais uses it to choose between totals summed from the items and the
        /// Totais_IBSCBS object supplied with the note.
        /// </summary>
        private bool _notaTem_Itens_IBSCBS = false;


        // Parametros
        private CategoriaICMSModelo62_UFs _categoriaICMS62_UFs;
        private ClassificacaoModelo62 _classificacao62;
        /// <summary>
        /// Reloaded for every item in set_NFModelo62_Itens. The ICMS, PIS/COFINS and FUST/FUNTTEL
        /// writers read the CST and benefit code from this field, so they must run inside the same
        /// loop pass as the item they describe.
        /// </summary>
        private NATOP62 _natop62;
        private NaturezaOperecao _natop;
        private ServicosModelo62 _servico62;


        // Cadastros
        private Empresas _empresa = null;
        private UsuarioBO _usuario = null;

        // NFModelo62
        private DadosNF62.NFModelo62 _nf62 = null;
        /// <summary>
        /// Sections of the incoming note, taken from it in the constructor. Faturamento and
        /// Destinatario are dereferenced without null checks when their rows are written, so the
        /// caller has to supply them.
        /// </summary>
        private NFModelo62_Faturamento _faturamento = null;
        private NFModelo62_Substituicao _substituicao = null;
        private NFModelo62_Destinatario _destinatario = null;
        private List<NFModelo62_Itens> _itens = null;

        // Configuracoes
        private ConfiguracoesNF62 _config62 = null;
        /// <summary>
        /// Recipient record. It supplies the address, IE, contract and country data for the
        /// recipient row, the municipality fallback and the government-purchase defaults that are
        /// read by reflection.
        /// </summary>
        private Pessoas _pessoa = null;

        // BancoDados
        private Banco.NaturezaOperecao _dtNatop = null;
        /// <summary>
        /// Data-access objects are recreated for each item inside the loop. _dtServicos62 and
        /// _dtCategoriaICMS62 are also created lazily by ObterIndicadorPrePago and
        /// ResolveIEDestinoForEmitente when those run first.
        /// </summary>
        private Banco.NATOP62 _dtNatop62 = null;
        private Banco.ServicosModelo62 _dtServicos62 = null;
        private Banco.ClassificacaoModelo62 _dtClassificacao62 = null;
        private Banco.CategoriaICMSModelo62_UFs _dtCategoriaICMS62 = null;

        /// <summary>
        /// Shared writer for most child rows. The item loop creates a new one for each item, and
        /// the emitter, recipient, totals, billing and substitution steps reuse the last one. Its
        /// UltimaMensagemErro supplies the Erro text whenever a step fails without a message of its
        /// own.
        /// </summary>
        private BancoNF62.NFModelo62SetNFe _dtNFModelo62SetNFe = null;
        /// <summary>
        /// Used only by Inserir to update the sent/error state. set_NFModelo62 declares a local
        /// variable with the same name for the header insert.
        /// </summary>
        private BancoNF62.NFModelo62 _dtNFModelo62 = null;
        /// <summary>
        /// Built once in the constructor from the same user, note, configuration, company and
        /// person. It creates the FUST/FUNTTEL rows for telecom items.
        /// </summary>
        private readonly NFModelo62FiscalFallbackHelper _fiscalFallbackHelper = null;

        public long NotaFiscalID
        {
            get { return _notaFiscalID; }
            set { _notaFiscalID = value; }
        }

        public long NFItenID
        {
            get { return _nfItenID; }
            set { _nfItenID = value; }
        }

        /// <summary>
        /// Shared success flag. Each writer overwrites it with its own insert result, and Inserir
        /// and the item loop check it before starting the next step.
        /// </summary>
        private bool _retorno = false;




        // Totais NF
        private decimal TotalDesconto { get; set; }
        private decimal TotalOUTRO { get; set; }
        /// <summary>
        /// Sum of the ValorTotal of every stored item. set_NFModelo62_Totais subtracts the PIS,
        /// COFINS, CSLL and IRRF withholdings from it to get Total_NF.
        /// </summary>
        private decimal TotalTotal_NF { get; set; }
        /// <summary>
        /// Both of these receive exactly the same per-item amounts as TotalTotal_NF, so all three
        /// are equal before the withholdings are taken off.
        /// </summary>
        private decimal _Total_Servico { get; set; }
        private decimal _Total_Prod_Serv { get; set; }

        //totais icms
        private decimal TotalBaseCalculo_ICMS { get; set; }
        /// <summary>
        /// ICMS totals grow only for telecom items whose ICMS row was stored. The base and value
        /// use the calculator's "destacado" figures, not the BaseCalculoICMS and ValorICMS written
        /// on the item row.
        /// </summary>
        private decimal TotalValor_ICMS { get; set; }
        private decimal TotalICMS_Deson { get; set; }
        private decimal TotalValor_FCP { get; set; }

        // tOTAIS PIS/COFINS
        private decimal TotalPIS { get; set; }
        /// <summary>
        /// Grown by set_NFModelo62_PIS_COFINS after each successful PIS and COFINS insert.
        /// </summary>
        private decimal TotalCOFINS { get; set; }

        // tOTAIS Retenções PIS/COFINS
        private decimal TotalPISRetencao { get; set; }
        /// <summary>
        /// Withholding totals, grown from each stored withholding row. Base_IRRF goes into the
        /// totals row but is not subtracted from Total_NF.
        /// </summary>
        private decimal TotalCOFINSRetencao { get; set; }
        private decimal TotalCSLLRetencao { get; set; }
        private decimal TotalBaseIRRFRetencao { get; set; }
        private decimal TotalIRRFRetencao { get; set; }
        /// <summary>
        /// Grown only for FUST/FUNTTEL rows whose Tipo, after trimming and upper-casing, is exactly
        /// FUST or FUNTTEL.
        /// </summary>
        private decimal TotalFUST { get; set; }
        private decimal TotalFUNTTEL { get; set; }

        private decimal TotalSeguro { get; set; }
        // Totais IBS/CBS
        private decimal TotalIBSCBS_BaseCalculo { get; set; }
        /// <summary>
        /// IBS/CBS totals are summed unrounded per item and rounded to two places only when the
        /// totals row is built.
        /// </summary>
        private decimal TotalIBS { get; set; }
        private decimal TotalIBSUF { get; set; }
        private decimal TotalIBSMun { get; set; }
        private decimal TotalCBS { get; set; }
        private decimal TotalIBSUF_Diferimento { get; set; }
        private decimal TotalIBSMun_Diferimento { get; set; }
        private decimal TotalCBS_Diferimento { get; set; }
        private decimal TotalIBSUF_Devolucao { get; set; }
        private decimal TotalIBSMun_Devolucao { get; set; }
        private decimal TotalCBS_Devolucao { get; set; }
        private decimal TotalIBS_Estorno { get; set; }
        private decimal TotalCBS_Estorno { get; set; }

        /// <summary>
        /// Uses the item's own description unless it is blank, otherwise the service description.
        /// The result is trimmed, passed through Utils.RemoveTwoTab, trimmed again and cut to 120
        /// characters. Example: item description "" and service "  Plano X  " gives "Plano X". A
        /// null from both sources gives "".
        /// </summary>
        private static string NormalizarDescricaoItem(string descricaoItem, string descricaoServico)
        {
            string descricao = !string.IsNullOrWhiteSpace(descricaoItem)
                ? descricaoItem
                : descricaoServico;

            descricao = Utils.RemoveTwoTab((descricao ?? string.Empty).Trim()).Trim();

            // Text longer than 120 characters keeps its first 120 characters; shorter text is
            // returned as it is.
            if (descricao.Length > 120)
            {
                descricao = descricao.Substring(0, 120);
            }

            return descricao;
        }

        /// <summary>
        /// Returns false when the company or the note is missing, so IBS/CBS data is kept by
        /// default. Otherwise the decision depends on the company's tax system and the note's
        /// emission date, as judged by IBSCBSRegimePolicy.
        /// </summary>
        private bool DeveOmitirIbsCbs()
        {
            return _empresa != null
                && _nf62 != null
                && IBSCBSRegimePolicy.DeveOmitirIbsCbsPorSistemaTributacao(_empresa.SistTributacao, _nf62.DataEmissao);
        }

        /// <summary>
        /// When IBS/CBS must be omitted, this clears the note-level IBS/CBS totals and each item's
        /// IBS/CBS group. Later, the fallback item writer and the else branch of
        /// set_NFModelo62_Totais then find nothing to store. Null items are skipped.
        /// </summary>
        private void RemoverIbsCbsNaoAplicavel()
        {
            if (!DeveOmitirIbsCbs())
            {
                return;
            }

            _nf62.Totais_IBSCBS = null;

            if (_itens == null)
            {
                return;
            }

            foreach (NFModelo62_Itens itemOrigem in _itens)
            {
                if (itemOrigem != null)
                {
                    itemOrigem.Itens_IBSCBS = null;
                }
            }
        }

        /// <summary>
        /// nf62 must not be null, because its Itens is read on the first lines. _empresa has to be
        /// assigned before RemoverIbsCbsNaoAplicavel runs, because DeveOmitirIbsCbs returns false
        /// while the company is null.
        /// </summary>
        public Inserir_NFModelo62(DadosNF62.NFModelo62 nf62, ConfiguracoesNF62 config62, Empresas empresa, Pessoas pessoa, UsuarioBO usuario)
        {
            this._nf62 = nf62;
            this._itens = nf62.Itens;
            this._usuario = usuario;
            this._faturamento = nf62.Faturamento;
            this._substituicao = nf62.Substituicao;
            this._destinatario = nf62.Destinatario;


            // A missing configuration is replaced by one with starting number 1 and series "0",
            // taking the company ID and environment from the arguments, or 0 when those are
            // absent.
            this._config62 = config62 ?? new ConfiguracoesNF62
            {
                EmpresaID = empresa?.EmpresaID ?? 0,
                TipoAmbiente = nf62?.TipoAmbiente ?? 0,
                NumeroInicial = 1,
                Serie = "0"
            };
            this._empresa = empresa;
            // Runs after _empresa and _nf62 are set, so the decision to omit IBS/CBS uses the real
            // company.
            RemoverIbsCbsNaoAplicavel();
            this._pessoa = pessoa;
            // Created last so that it receives the final configuration, which may be the default
            // built above, and the person.
            this._fiscalFallbackHelper = new NFModelo62FiscalFallbackHelper(this._usuario, this._nf62, this._config62, this._empresa, this._pessoa);
        }

        /// <summary>
        /// First non-empty destination IE found during the item loop. ResolveIEDestinoForEmitente
        /// returns it directly instead of querying the services again.
        /// </summary>
        private string _ieUFDestinoResolvida = string.Empty;

        /// <summary>
        /// Holds the first failure message. Each step writes it only while it is blank, so an
        /// earlier, more specific message is never overwritten by a later generic one.
        /// </summary>
        public string Erro = "";

        /// <summary>
        /// Returns true only when validation, the header and every child step succeed. On a false
        /// return or an exception, Delete_NFModelo62 is called for the current NotaFiscalID and
        /// Erro explains the first failure.
        /// </summary>
        public bool Inserir()
        {
            try
            {
                string mensagemErro;
                // Validation runs before any insert, so a missing NATOP or an invalid CST rejects
                // the note without writing or deleting anything.
                if (!ValidarNatopsAntesDeInserir(out mensagemErro))
                {
                    Erro = mensagemErro;
                    return false;
                }

                set_NFModelo62();

                // A zero ID means the header insert produced no row. All child steps are skipped
                // and the flow goes to the delete branch below.
                if (_notaFiscalID != 0)
                {

                    if (_retorno)
                    {
                        // Items must come first: the ICMS, PIS/COFINS, withholding, FUST/FUNTTEL
                        // and IBS/CBS totals, and the cached destination IE, are all filled while
                        // items are written.
                        set_NFModelo62_Itens();
                        // Used only when the failing step left Erro blank. The prefix names the
                        // step, and the writer's last message gives the detail.
                        if (!_retorno && string.IsNullOrWhiteSpace(Erro))
                        {
                            Erro = "Itens: " + _dtNFModelo62SetNFe?.UltimaMensagemErro;
                        }
                    }

                    if (_retorno)
                    {
                        // The emitter row reads the destination IE that the item loop cached, so
                        // it has to run after the items.
                        set_NFModelo62_Emitente();
                        if (!_retorno && string.IsNullOrWhiteSpace(Erro))
                        {
                            Erro = "Emitente: " + _dtNFModelo62SetNFe?.UltimaMensagemErro;
                        }
                    }

                    if (_retorno)
                    {
                        set_NFModelo62_Destinatario();
                        if (!_retorno && string.IsNullOrWhiteSpace(Erro))
                        {
                            Erro = "Destinatario: " + _dtNFModelo62SetNFe?.UltimaMensagemErro;
                        }
                    }

                    if (_retorno)
                    {
                        // Writes the totals row from the fields built up in the item loop, then
                        // the IBS/CBS totals when they apply.
                        set_NFModelo62_Totais();
                        if (!_retorno && string.IsNullOrWhiteSpace(Erro))
                        {
                            Erro = "Totais: " + _dtNFModelo62SetNFe?.UltimaMensagemErro;
                        }
                    }

                    if (_retorno)
                    {
                        set_NFModelo62_Faturamento();
                        if (!_retorno && string.IsNullOrWhiteSpace(Erro))
                        {
                            Erro = "Faturamento: " + _dtNFModelo62SetNFe?.UltimaMensagemErro;
                        }
                    }

                    // substituição é opcional para notas = 1. Para notas = 3 retorna o que ocorreu na inserção.
                    if (_retorno)
                    {
                        // Runs after billing. For notes with a finality other than 3 it writes
                        // nothing and leaves _retorno as billing set it.
                        set_NFModelo62_Substituicao();
                        if (!_retorno && string.IsNullOrWhiteSpace(Erro))
                        {
                            Erro = "Substituicao: " + _dtNFModelo62SetNFe?.UltimaMensagemErro;
                        }
                    }

                   
                    //Atualiza a nota como não enviada 
                    _dtNFModelo62 = new BancoNF62.NFModelo62(_usuario);
                    // Runs whenever a header ID exists, even when a child step has failed. It
                    // passes false together with the note's ComErro value for the stored note.
                    _dtNFModelo62.Update_Enviada_ComErro(false, _nf62.ComErro, _notaFiscalID);
                }

                // Houve erro nas inserções, excluir a nota fiscal
                if (!_retorno)
                {
                    // A new writer is used here, so the deletion does not depend on whether the
                    // item loop ever created the shared one.
                    _dtNFModelo62SetNFe = new BancoNF62.NFModelo62SetNFe();
                    _dtNFModelo62SetNFe.Delete_NFModelo62(_notaFiscalID);
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                // Exceptions thrown by ParseRequiredInt, by the tax calculation wrapper, for a
                // missing classification or by Enum.Parse all end up here. An Erro already set by
                // an earlier failed step takes priority over the exception text, and the note is
                // deleted.
                if (string.IsNullOrWhiteSpace(Erro))
                {
                    Erro = "Excecao: " + ex.Message;
                }
                _dtNFModelo62SetNFe = new BancoNF62.NFModelo62SetNFe();
                _dtNFModelo62SetNFe.Delete_NFModelo62(_notaFiscalID);
                return false;
            }
        }

        /// <summary>
        /// Checks the items in order and stops at the first problem. A missing NATOP, a benefit
        /// code rejected by NFModelo62DiferimentoPolicy, or a PIS or COFINS CST that fails
        /// normalization each return false with a message. Null or empty item lists pass.
        /// </summary>
        private bool ValidarNatopsAntesDeInserir(out string erro)
        {
            erro = string.Empty;

            Banco.NATOP62 dtNatop62 = new Banco.NATOP62(_usuario);

            int itemIndex = 0;
            foreach (NFModelo62_Itens item in _itens ?? Enumerable.Empty<NFModelo62_Itens>())
            {
                itemIndex++;
                // A null item, or one with a NATOPID of zero or less, gets no lookup and is
                // reported as a NATOP that could not be found.
                NATOP62 natop62 = item != null && item.NATOPID > 0 ? dtNatop62.SelectByID(item.NATOPID) : null;

                // Identifies the item in messages. It prefers the stored item ID, then the trimmed
                // code, then the item's 1-based position. Example: NFItenID 0, Codigo " A1 " gives
                // "item A1"; with neither, the third item gives "item 3".
                string itemLabel = item?.NFItenID > 0
                    ? $"item {item.NFItenID}"
                    : (!string.IsNullOrWhiteSpace(item?.Codigo) ? "item " + item.Codigo.Trim() : $"item {itemIndex}");

                if (natop62 == null)
                {
                    erro = $"Não foi possível localizar a NATOP {item?.NATOPID ?? 0} do {itemLabel}.";
                    return false;
                }

                // Example: item 3 with NATOP code "5301" gives "item 3, NATOP '5301'". When the
                // code is null, the NATOP62ID is used instead.
                string natopLabel = itemLabel + ", NATOP '" + (natop62.Codigo ?? natop62.NATOP62ID.ToString()) + "'";

                // ValidarBeneficio returns an empty or null string when the CST, benefit code and
                // SVA flag are accepted, and a message otherwise. That message becomes the result
                // directly.
                erro = NFModelo62DiferimentoPolicy.ValidarBeneficio(
                    natop62.ICMS_CST,
                    natop62.Codigo_Beneficio,
                    natop62.NFComSVA);

                if (!string.IsNullOrEmpty(erro))
                {
                    return false;
                }

                string cstPisNormalizado;
                // Only whether normalization succeeds matters here; the stored rows still take the
                // raw CSTs from the NATOP.
                if (!NFModelo62PisCofinsCst.TryNormalizar(natop62.PIS_CST, false, out cstPisNormalizado))
                {
                    erro = NFModelo62PisCofinsCst.CriarMensagemInvalido("PIS", natopLabel);
                    return false;
                }

                if (!NFModelo62PisCofinsCst.TryNormalizar(natop62.COFINS_CST, false, out cstPisNormalizado))
                {
                    erro = NFModelo62PisCofinsCst.CriarMensagemInvalido("COFINS", natopLabel);
                    return false;
                }
            }

            return true;
        }



        /// <summary>
        /// Works out the fact-generating municipality, the prepaid indicator and the
        /// government-purchase fields, writes them back onto _nf62 and inserts the header row. The
        /// write-back matters because the tax calculator receives _nf62 and reads these values
        /// later.
        /// </summary>
        private void set_NFModelo62()
        {
            int codigoMunicipioFatoGerador = ObterCodigoMunicipioFatoGerador();
            int indPrePago = ObterIndicadorPrePago();
            int? compraGovTipoEnte = ObterCompraGovTipoEnte();
            decimal? compraGovRedutor = ObterCompraGovRedutor(compraGovTipoEnte);

            // Storing the resolved values on the note itself keeps the header row and the later
            // per-item calculations consistent.
            _nf62.CodigoMunicipioFatoGerador = codigoMunicipioFatoGerador;
            _nf62.IndPrePago = indPrePago;
            _nf62.CompraGov_TipoEnte = compraGovTipoEnte;
            _nf62.CompraGov_pRedutor = compraGovRedutor;

            // The company ID comes from the user, not from _empresa. The note number is the
            // configuration's NumeroInicial, or 1 when there is no configuration. The exit/entry
            // date defaults to the emission date.
            DadosNF62.NFModelo62 nfModelo62 = new DadosNF62.NFModelo62()
            {
                EmpresaID = int.Parse(_usuario.EmpresaID.ToString()),
                TipoAmbiente = _nf62.TipoAmbiente,
                Modelo = _nf62.Modelo,
                Serie = _nf62.Serie,
                NumeroNF = _config62 != null ? _config62.NumeroInicial : 1,
                CadastroID = _nf62.CadastroID,
                DataCadastro = _nf62.DataCadastro,
                DataEmissao = _nf62.DataEmissao,
                DataSaidaOuEntrada = _nf62.DataSaidaOuEntrada ?? _nf62.DataEmissao,
                TipoEmissao = _nf62.TipoEmissao,
                Finalidade = _nf62.Finalidade,
                TipoFaturamento = _nf62.TipoFaturamento,
                Observacao = _nf62.Observacao,
                CodigoMunicipioFatoGerador = codigoMunicipioFatoGerador,
                IndPrePago = indPrePago,
                InfoAdFisco = _nf62.InfoAdFisco,
                InfoAdAnatel = _nf62.InfoAdAnatel,
                CompraGov_TipoEnte = compraGovTipoEnte,
                CompraGov_pRedutor = compraGovRedutor,
                ComErro = _nf62.ComErro,
            };

            BancoNF62.NFModelo62 _dtNFModelo62 = new BancoNF62.NFModelo62(_usuario);
            // The insert result supplies the success flag and, on failure, the message. A blank
            // message is replaced by a generic one.
            var retorno = _dtNFModelo62.Insert(nfModelo62);

            _retorno = retorno.Success;
            if (!_retorno && string.IsNullOrWhiteSpace(Erro))
            {
                Erro = "NFModelo62: " + (!string.IsNullOrWhiteSpace(retorno.Mensagem) ? retorno.Mensagem : "Erro desconhecido ao inserir NFModelo62.");
            }
            // Read from the object after the insert, whether or not it succeeded. A zero here
            // makes Inserir skip the child steps.
            NotaFiscalID = nfModelo62.NotaFiscalID;
        }

        /// <summary>
        /// Converts the company and person municipality codes to integers; text that does not parse
        /// yields 0. It then lets the helper choose between the value already on the note and those
        /// codes, guided by the configuration's MunicipioFatoGeradorEmitente flag, which counts as
        /// false without a configuration.
        /// </summary>
        private int ObterCodigoMunicipioFatoGerador()
        {
            bool municipioEmitente = _config62 != null ? _config62.MunicipioFatoGeradorEmitente : false;

            int groupNFComprasId;
            int.TryParse(_empresa?.CodigoMunicipio, out groupNFComprasId);
            int groupNFComprasSubId;
            int.TryParse(_pessoa?.MunicipioCodIBGE, out groupNFComprasSubId);

            return NFModelo62ConfiguracaoFiscalHelper.ResolverMunicipioFatoGerador(
                _nf62?.CodigoMunicipioFatoGerador ?? 0,
                municipioEmitente,
                groupNFComprasId,
                groupNFComprasSubId);
        }

        /// <summary>
        /// Trims the text and accepts only a positive integer. Anything else throws
        /// InvalidOperationException with the field name and optional context in brackets. Example:
        /// "  42 " returns 42, while "0", "" or null throw "campo (contexto) não informado ou
        /// inválido.".
        /// </summary>
        private static int ParseRequiredInt(string valor, string campo, string contexto = null)
        {
            int retorno;
            if (int.TryParse((valor ?? string.Empty).Trim(), out retorno) && retorno > 0)
            {
                return retorno;
            }

            string sufixo = string.IsNullOrWhiteSpace(contexto)
                ? string.Empty
                : " (" + contexto + ")";

            throw new InvalidOperationException(campo + sufixo + " não informado ou inválido.");
        }

        /// <summary>
        /// Lenient version of ParseRequiredInt: zero, negative, blank or non-numeric text returns
        /// the default. Example: a TipoCliente with no digits gives 99 when the recipient row is
        /// built.
        /// </summary>
        private static int ParseIntOrDefault(string valor, int valorPadrao)
        {
            int retorno;
            return int.TryParse((valor ?? string.Empty).Trim(), out retorno) && retorno > 0 ? retorno : valorPadrao;
        }

        /// <summary>
        /// The emitter's CRT is entirely derived from the company's tax-system number by
        /// SistemaTributacaoPolicy.
        /// </summary>
        private static int MapearCRT(int sistTributacao)
        {
            return SistemaTributacaoPolicy.ObterCrtNFCom(sistTributacao);
        }

        /// <summary>
        /// Obtém o indicador de Pré-pago: 0=Faturada, 1=Pré-pago
        /// Busca no Serviço se ele é Pré-pago
        /// </summary>
        private int ObterIndicadorPrePago()
        {
            // Se tem no objeto NF62, usa
            if (_nf62 != null && _nf62.IndPrePago > 0)
            {
                // Any positive value already on the note wins, so the service is not queried at
                // all.
                return _nf62.IndPrePago;
            }

            // Busca no Serviço se ele é Pré-pago (usa o primeiro item)
            if (_itens != null && _itens.Count > 0)
            {
                // Only the first item's service is checked; the other items never affect the
                // indicator. A first item with ServicoID 0 or less gives 0.
                int servicoID = _itens[0].ServicoID;
                if (servicoID > 0)
                {
                    if (_dtServicos62 == null)
                    {
                        // Created lazily here. The item loop later replaces it with a fresh
                        // instance per item.
                        _dtServicos62 = new Banco.ServicosModelo62(_usuario);
                    }

                    SyriVia.Classes.AcessoDados.Cadastros.ServicosModelo62 servico = _dtServicos62.SelectByID(servicoID);
                    if (servico != null && servico.PrePago)
                    {
                        return 1;
                    }
                }
            }

            // Padrão: Faturada
            return 0;
        }

        /// <summary>
        /// A positive entity type already on the note wins. Otherwise the person's
        /// CompraGov_EnteGov and CompraGov_TipoEntePadrao are read by reflection by name, so a
        /// person type without those properties, a false flag, or a non-positive default type all
        /// return null.
        /// </summary>
        private int? ObterCompraGovTipoEnte()
        {
            if (_nf62 != null && _nf62.CompraGov_TipoEnte.HasValue && _nf62.CompraGov_TipoEnte.Value > 0)
            {
                return _nf62.CompraGov_TipoEnte.Value;
            }

            bool? compraGovEnteGov = TryGetBoolProperty(_pessoa, "CompraGov_EnteGov");
            if (compraGovEnteGov != true)
            {
                return null;
            }

            int tipoEnte = TryGetIntProperty(_pessoa, "CompraGov_TipoEntePadrao") ?? 0;
            return tipoEnte > 0 ? (int?)tipoEnte : null;
        }

        /// <summary>
        /// Null when there is no entity type. Any value present on the note is used even when it is
        /// zero; only when the note has none is the person's default read, then 0. The value is
        /// clamped to 0..100 and rounded to 4 places with ties away from zero. Example: 120 gives
        /// 100, and 12.34565 gives 12.3457.
        /// </summary>
        private decimal? ObterCompraGovRedutor(int? compraGovTipoEnte)
        {
            if (!compraGovTipoEnte.HasValue)
            {
                return null;
            }

            decimal redutor = _nf62?.CompraGov_pRedutor ?? TryGetDecimalProperty(_pessoa, "CompraGov_pRedutorPadrao") ?? 0m;
            if (redutor < 0m)
            {
                redutor = 0m;
            }
            if (redutor > 100m)
            {
                redutor = 100m;
            }

            return Math.Round(redutor, 4, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Reads a public instance property by name. A bool value is returned as it is; any other
        /// value is converted with ToString and bool.TryParse, so "true" or "False" work while "1"
        /// returns null. A missing object, name, property or value returns null.
        /// </summary>
        private static bool? TryGetBoolProperty(object instancia, string propriedade)
        {
            if (instancia == null || string.IsNullOrWhiteSpace(propriedade))
            {
                return null;
            }

            System.Reflection.PropertyInfo propriedadeInfo = instancia.GetType().GetProperty(propriedade);
            if (propriedadeInfo == null)
            {
                return null;
            }

            object valor = propriedadeInfo.GetValue(instancia, null);
            if (valor == null)
            {
                return null;
            }

            if (valor is bool)
            {
                return (bool)valor;
            }

            bool valorBool;
            return bool.TryParse(valor.ToString(), out valorBool) ? valorBool : (bool?)null;
        }

        /// <summary>
        /// Same lookup as TryGetBoolProperty. An int is returned directly; other values go through
        /// int.TryParse, so a long 5 or the text "5" gives 5 and "5.0" gives null.
        /// </summary>
        private static int? TryGetIntProperty(object instancia, string propriedade)
        {
            if (instancia == null || string.IsNullOrWhiteSpace(propriedade))
            {
                return null;
            }

            System.Reflection.PropertyInfo propriedadeInfo = instancia.GetType().GetProperty(propriedade);
            if (propriedadeInfo == null)
            {
                return null;
            }

            object valor = propriedadeInfo.GetValue(instancia, null);
            if (valor == null)
            {
                return null;
            }

            if (valor is int)
            {
                return (int)valor;
            }

            int valorInt;
            return int.TryParse(valor.ToString(), out valorInt) ? valorInt : (int?)null;
        }

        /// <summary>
        /// Same lookup as the other reflection readers. A decimal is returned directly; other
        /// values are turned into text and parsed with decimal.TryParse under the current culture,
        /// so the decimal separator follows that culture.
        /// </summary>
        private static decimal? TryGetDecimalProperty(object instancia, string propriedade)
        {
            if (instancia == null || string.IsNullOrWhiteSpace(propriedade))
            {
                return null;
            }

            System.Reflection.PropertyInfo propriedadeInfo = instancia.GetType().GetProperty(propriedade);
            if (propriedadeInfo == null)
            {
                return null;
            }

            object valor = propriedadeInfo.GetValue(instancia, null);
            if (valor == null)
            {
                return null;
            }

            if (valor is decimal)
            {
                return (decimal)valor;
            }

            decimal valorDecimal;
            return decimal.TryParse(valor.ToString(), out valorDecimal) ? valorDecimal : (decimal?)null;
        }

        /// <summary>
        /// Keeps only the digits of the person's country code and accepts a positive result.
        /// Otherwise, including for a null person, it falls back to 1058. Example: "01058" gives
        /// 1058, and "" gives 1058.
        /// </summary>
        private static int ObterCodigoPaisDestinatario(Pessoas pessoa)
        {
            int codigoPais;
            if (int.TryParse(Utils.FiltraNumeros(pessoa?.CodigoPais ?? string.Empty), out codigoPais) && codigoPais > 0)
            {
                return codigoPais;
            }

            return 1058;
        }

        /// <summary>
        /// The person's country name wins when it is not blank. Otherwise "BRASIL" is used only for
        /// 1058, and any other code gets an empty name.
        /// </summary>
        private static string ObterNomePaisDestinatario(Pessoas pessoa, int codigoPais)
        {
            string pais = (pessoa?.Pais ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(pais))
            {
                return pais;
            }

            return codigoPais == 1058 ? "BRASIL" : string.Empty;
        }

        /// <summary>
        /// Treats the recipient as foreign when it is flagged international, has UF "EX", has a
        /// positive code other than 1058, or has a non-blank country name other than BRASIL.
        /// Example: code 1058 with Pais "Argentina" still counts as foreign. A null person never
        /// does.
        /// </summary>
        private static bool PessoaEhDestinatarioExterior(Pessoas pessoa, int codigoPais, string pais)
        {
            if (pessoa == null)
            {
                return false;
            }

            if (pessoa.Internacional || string.Equals((pessoa.UF ?? string.Empty).Trim(), "EX", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (codigoPais > 0 && codigoPais != 1058)
            {
                return true;
            }

            return !string.IsNullOrWhiteSpace(pais)
                && !string.Equals(pais.Trim(), "BRASIL", StringComparison.OrdinalIgnoreCase);
        }

        //itens
        private void set_NFModelo62_Itens()
        {
            // Writes each item in list order. A failed insert at any stage returns at once with
            // _retorno false and Erro set, and exceptions from lookups, parsing or the calculator
            // pass up to Inserir. A null item list makes this foreach throw, which Inserir
            // catches.
            foreach (var item in _itens)
            {
                _servico62 = new ServicosModelo62();
                _natop62 = new NATOP62();
                _classificacao62 = new ClassificacaoModelo62();
                _categoriaICMS62_UFs = new CategoriaICMSModelo62_UFs();
                _dtNatop62 = new Banco.NATOP62(_usuario);
                // The NATOP was already confirmed to exist by ValidarNatopsAntesDeInserir, so it
                // is reloaded here only to get the full record for this item.
                _natop62 = _dtNatop62.SelectByID(item.NATOPID);
                _dtNatop = new Banco.NaturezaOperecao(_usuario);
                // The general operation nature is loaded only when the NATOP links to one. Its
                // Codigo supplies the CFOP digits for telecom items.
                _natop = _natop62?.NaturezaID != null ? _dtNatop.SelectByID(_natop62.NaturezaID.Value) : null;
                _dtServicos62 = new Banco.ServicosModelo62(_usuario);
                _servico62 = _dtServicos62.SelectByID(item.ServicoID);
                _dtCategoriaICMS62 = new Banco.CategoriaICMSModelo62_UFs(_usuario);
                // All per-UF ICMS categories of the service's ICMS category; a null result becomes
                // an empty list so the UF searches below are safe.
                var categoriasICMS62 = _dtCategoriaICMS62.SelectListByCategoriaICMSID(_servico62.CategoriaICMSModelo62ID) ?? new List<CategoriaICMSModelo62_UFs>();
                _dtClassificacao62 = new Banco.ClassificacaoModelo62(_usuario);
                _classificacao62 = _dtClassificacao62.SelectByID(_servico62.ClassificacaoID);
                // Only telecom services are treated as carrying ICMS. They get an ICMS row,
                // FUST/FUNTTEL, a required CFOP and the NATOP's ICMS CST; other services get CFOP
                // 0 and the fixed CST below.
                bool servicoComIcms = _servico62 != null && _servico62.ServicoTelecom;

                // The emitter's UF row is preferred, then the recipient's, then the first row,
                // then an empty object. The calculator, however, receives the two UF-specific
                // matches, and either one may be null. Example: emitter SP, recipient RJ and only
                // an RJ row gives a null sender row, an RJ destination row and the field set to
                // RJ.
                var categoriaICMS62UfRemetente = categoriasICMS62.FirstOrDefault(x => string.Equals(x.UF, GetEmitenteUF(), StringComparison.OrdinalIgnoreCase));
                var categoriaICMS62UfDestino = categoriasICMS62.FirstOrDefault(x => string.Equals(x.UF, GetDestinatarioUF(), StringComparison.OrdinalIgnoreCase));
                _categoriaICMS62_UFs = categoriaICMS62UfRemetente ?? categoriaICMS62UfDestino ?? categoriasICMS62.FirstOrDefault() ?? new();

                // A missing classification or a blank classification code throws. Inserir catches
                // it, records the message and deletes the note.
                if (_classificacao62 == null)
                {
                    throw new InvalidOperationException($"Classificação Modelo 62 não encontrada para o serviço {_servico62?.ServicoID} (ClassificacaoID={_servico62?.ClassificacaoID}).");
                }

                string codigoClassificacao = _classificacao62.Codigo;
                if (string.IsNullOrWhiteSpace(codigoClassificacao))
                {
                    throw new InvalidOperationException($"Código da classificação Modelo 62 não informado para o serviço {_servico62?.ServicoID} (ClassificacaoID={_servico62?.ClassificacaoID}).");
                }


                string icms_cst = servicoComIcms ? _natop62.ICMS_CST : "1"; // ICMS 90 = 1.Outros CST Não tributado
                string pis_cst = _natop62.PIS_CST;
                string cofins_cst = _natop62.COFINS_CST;
                bool emitenteSimples = EmitenteEhSimples();
                // Resolver IE Destino por ítem (CategoriaICMSModelo62_UFs pode variar por Servico/UF)
                string ieUfDestinoResolvida = ResolveIEDestinoFromCategoria(categoriasICMS62);
                if (string.IsNullOrWhiteSpace(_ieUFDestinoResolvida) && !string.IsNullOrWhiteSpace(ieUfDestinoResolvida))
                {
                    _ieUFDestinoResolvida = ieUfDestinoResolvida;
                }

                //calculos
                CalculaImpostos calc;
                try
                {
                    // Positional arguments must keep the calculator constructor's order, including
                    // the literal zeros. The three configuration flags are passed as false when no
                    // configuration exists.
                    calc = new CalculaImpostos(
                        item.ValorUnit,
                        item.QuantidadeFat,
                        item.Desconto,
                        item.Outro,
                        _servico62.AliquotaPISPASEP,
                        _servico62.AliquotaCOFINS,
                        0,
                        0,
                        0,
                        icms_cst,
                        pis_cst,
                        cofins_cst,
                        _natop62.Codigo_Beneficio,
                        0,
                        categoriaICMS62UfRemetente,
                        categoriaICMS62UfDestino,
                        codigoClassificacao,
                        _config62 != null && _config62.EmitirBasePISCOFINSSemICMS,
                        _config62 != null && _config62.EmitirBasePISCOFINSSemFCP,
                        _config62 != null && _config62.EmitirBaseIBSCBSSemPISCOFINS,
                        emitenteSimplesNacional: emitenteSimples,
                        anoEmissao: _nf62.DataEmissao.Year,
                        ieUFDestino: ieUfDestinoResolvida,
                        servico62: _servico62,
                        natop62: _natop62,
                        _nf62,
                        _config62,
                        _empresa,
                        _pessoa,
                        _usuario
                    );
                }
                catch (Exception ex)
                {
                    // Any calculator failure is re-thrown with the service, NATOP, classification
                    // and UF identifiers, and the original exception is kept as the inner
                    // exception. Inserir shows only this outer message in Erro.
                    throw new InvalidOperationException($"Falha ao calcular os impostos da NF62 para ServicoID={item.ServicoID}, NATOPID={item.NATOPID}, ClassificacaoID={_servico62?.ClassificacaoID}, CodigoClassificacao={codigoClassificacao}, EmpresaUF={_empresa?.UF}, PessoaUF={_pessoa?.UF}.", ex);
                }

                // Value, quantity, discount and total come from the calculator, while Outro is
                // copied from the source item. For telecom items the CFOP must contain a positive
                // number; a NATOP code without digits throws from ParseRequiredInt.
                NFModelo62_Itens nfModelo62_Itens = new NFModelo62_Itens()
                {
                    NotaFiscalID = NotaFiscalID,
                    Descricao = NormalizarDescricaoItem(item.Descricao, _servico62.Descricao),
                    ValorUnit = calc.ValorUnitario,
                    QuantidadeFat = calc.Quantidade,
                    Desconto = calc.Desconto,
                    Outro = item.Outro,
                    ValorTotal = calc.ValorTotal,
                    Codigo = _servico62.Codigo,
                    CNPJLD = string.IsNullOrWhiteSpace(item.CNPJLD) ? null : Utils.FiltraNumeros(item.CNPJLD),
                    CodigoClassificacao = _classificacao62.Codigo.ToString(),
                    CNPJCobrTerc = CnpjCobrancaTerceiros62.Normalizar(_classificacao62.Codigo.ToString(), item.CNPJCobrTerc),
                    CFOP = servicoComIcms
                        ? ParseRequiredInt(Utils.FiltraNumeros(_natop?.Codigo), "CFOP da natureza de operação", $"NATOPID={item.NATOPID}, NaturezaID={_natop62?.NaturezaID}")
                        : 0,
                    Unidade = (SyriVia.Enuns.eUnidadeModelo62)_servico62.Unidade,
                    UnidadeTrib = _servico62.UnidadeStr,
                };

                // Each item gets a new writer. The item's sub-rows and every later step, emitter
                // through substitution, use whichever instance was created last.
                _dtNFModelo62SetNFe = new BancoNF62.NFModelo62SetNFe();
                _retorno = _dtNFModelo62SetNFe.Insert_NFModelo62_Itens(nfModelo62_Itens, _usuario);
                // When the writer has no message, Erro names the item's description instead, so
                // the failing item can still be found.
                if (!_retorno)
                {
                    string mensagemErro = _dtNFModelo62SetNFe?.UltimaMensagemErro;
                    if (string.IsNullOrWhiteSpace(Erro))
                    {
                        Erro = string.IsNullOrWhiteSpace(mensagemErro)
                            ? "Itens: não foi possível inserir o item '" + nfModelo62_Itens.Descricao + "' da NF Modelo 62."
                            : "Itens: " + mensagemErro;
                    }
                    return;
                }
                // The ID assigned to the new item row. If it is zero, no totals or sub-rows are
                // written for this item and the loop moves on.
                NFItenID = _dtNFModelo62SetNFe.NFItenID;

                if (NFItenID > 0)
                {
                    // Example: two stored items with ValorTotal 50 and 30 and discounts 5 and 0
                    // leave TotalTotal_NF at 80 and TotalDesconto at 5.
                    TotalDesconto += nfModelo62_Itens.Desconto;
                    // Outro is read from the newly built item, which copies it from the source item.
                    TotalOUTRO += nfModelo62_Itens.Outro;
                    TotalTotal_NF += nfModelo62_Itens.ValorTotal;
                    _Total_Servico += nfModelo62_Itens.ValorTotal;
                    _Total_Prod_Serv += nfModelo62_Itens.ValorTotal;

                    if (servicoComIcms)
                    {
                        // Verifica se existe item do calculo de icms e grava.
                        set_NFModelo62_Itens_ICMS(NFItenID, nfModelo62_Itens, calc);
                    }

                    // PIS/COFINS rows are written only while no earlier sub-step has failed.
                    if (_retorno)
                    {
                        // Runs for every item, telecom or not, because PIS and COFINS rows are
                        // always written.
                        set_NFModelo62_PIS_COFINS(NFItenID, nfModelo62_Itens, calc);
                    }

                    if (servicoComIcms && _retorno)
                    {
                        // FUST/FUNTTEL is computed only for telecom items, and its helper also
                        // requires the configuration's PossuiFUSTFUNTTEL flag.
                        set_NFModelo62_Itens_FUST_FUNTTEL(item, nfModelo62_Itens, calc, servicoComIcms);
                    }

                    if (_retorno)
                    {
                        // Written only when the source item carries withholding data; otherwise
                        // nothing is inserted and _retorno is unchanged.
                        set_NFModelo62_Itens_RetTrib(item, nfModelo62_Itens);
                    }

                    // DICI and the calculated IBS/CBS run only while _retorno is still true, so an
                    // earlier failure flag is kept.
                    if (_retorno)
                    {
                        set_NFModelo62_Itens_DICI(item, NFItenID, _servico62);
                    }

                    if (_retorno)
                    {
                        // The calculator's IBS/CBS group is preferred for this item.
                        set_NFModelo62_Itens_IBSCBS(NFItenID, calc);
                    }

                    if (_retorno && !DeveOmitirIbsCbs() && calc.IBSCBS == null)
                    {
                        // The IBS/CBS group supplied with the source item is stored only when the
                        // calculator produced none and IBS/CBS is not omitted for this company and
                        // date.
                        set_NFModelo62_Itens_IBSCBS(item.Itens_IBSCBS, NFItenID);
                    }

                    if (!_retorno)
                    {
                        return;
                    }
                }
            }

            
        }


        //ICMS

        private void set_NFModelo62_Itens_ICMS(long _NFItenID, NFModelo62_Itens item, CalculaImpostos calc)
        {
            // Builds the item's ICMS row from the calculator and the current _natop62. The CST is
            // parsed from the NATOP's ICMS_CST text by Enum.Parse, which throws for text that
            // matches no enum name or number, and that ends the whole insert. MotivoDeson is
            // always stored empty.
            NFModelo62_Itens_ICMS itensICMS = new NFModelo62_Itens_ICMS();
            itensICMS.NotaFiscalID = NotaFiscalID;
            itensICMS.NFItenID = _NFItenID;
            itensICMS.Tipo = "ICMS";
            itensICMS.CST = (SyriVia.Enuns.eTributacaoICMS)Enum.Parse(typeof(SyriVia.Enuns.eTributacaoICMS), _natop62.ICMS_CST);
            itensICMS.Aliquota = calc.AliquotaICMS;
            itensICMS.BaseCalculo = calc.BaseCalculoICMS;
            itensICMS.Valor = calc.ValorICMS;
            itensICMS.Base_FCP = calc.BaseCalculoFCP;
            itensICMS.Aliquota_FCP = calc.AliquotaFCP;
            itensICMS.Valor_FCP = calc.ValorFCP;
            itensICMS.PercReducaoBase = calc.PercReducaoBase;
            itensICMS.ReducaoBaseCalculo = calc.ReducaoBaseCalculo;
            itensICMS.AliquotaCreditoSimplesNacional = calc.AliquotaCreditoSimplesNacional;
            itensICMS.ValorCreditoSimplesNacional = calc.ValorCreditoSimplesNacional;
            itensICMS.ICMSDeson = calc.ICMSDeson;
            itensICMS.MotivoDeson = "";
            itensICMS.ValorICMSOperacao = calc.ValorICMSOperacao;
            itensICMS.PercentualDiferimento = calc.PercentualDiferimento;
            itensICMS.ValoICMSDiferido = calc.ValorICMSDiferido;
            itensICMS.Base_FCP_Ret = calc.BaseFCPRet;
            itensICMS.Aliquota_FCP_Ret = calc.AliquotaFCPRet;
            itensICMS.Valor_FCP_Ret = calc.ValorFCPRet;
            itensICMS.CodBeneficioFiscal = _natop62.Codigo_Beneficio?.Trim();

            // Uses the writer created for the current item in set_NFModelo62_Itens.
            _retorno = _dtNFModelo62SetNFe.Insert_NFModelo62_Itens_ICMS(itensICMS, _usuario);
            if (!_retorno && string.IsNullOrWhiteSpace(Erro))
            {
                Erro = "Itens ICMS: " + _dtNFModelo62SetNFe?.UltimaMensagemErro;
            }

            // The totals take the calculator's "destacado" base and value, while the row above
            // stores BaseCalculoICMS and ValorICMS. Desonerated ICMS and FCP are taken from the
            // row.
            if (_retorno){
                TotalBaseCalculo_ICMS += calc.BaseCalculoICMSDestacado;
                TotalValor_ICMS += calc.ValorICMSDestacado;
                TotalICMS_Deson += itensICMS.ICMSDeson;
                TotalValor_FCP += itensICMS.Valor_FCP;
            }
        }

        /// <summary>
        /// Nothing is inserted, and _retorno is left as it was, when every DICI field ends up zero.
        /// </summary>
        private void set_NFModelo62_Itens_DICI(NFModelo62_Itens itemOrigem, long nfItenID, ServicosModelo62 servico)
        {
            NFModelo62_Itens_DICI itemDici = MontarItemDICI(itemOrigem, nfItenID, servico);
            if (!TemDadosDICI(itemDici))
            {
                return;
            }

            BancoNF62.NFModelo62_Itens_DICI dtItemDici = new BancoNF62.NFModelo62_Itens_DICI();
            var retorno = dtItemDici.Insert(itemDici);
            _retorno = retorno.Success;
            if (!_retorno && string.IsNullOrWhiteSpace(Erro))
            {
                Erro = "Itens DICI: " + (!string.IsNullOrWhiteSpace(retorno.Mensagem) ? retorno.Mensagem : "Erro desconhecido ao inserir Itens DICI.");
            }
        }

        /// <summary>
        /// Builds a fresh row for the stored item. Each DICI field takes the item's positive value,
        /// then the service's positive value, then 0. CadastroID is the user ID, parsed from its
        /// text.
        /// </summary>
        private NFModelo62_Itens_DICI MontarItemDICI(NFModelo62_Itens itemOrigem, long nfItenID, ServicosModelo62 servico)
        {
            NFModelo62_Itens_DICI itemDici = itemOrigem?.Itens_DICI;

            NFModelo62_Itens_DICI itemPersistido = new NFModelo62_Itens_DICI()
            {
                NotaFiscalID = NotaFiscalID,
                NFItenID = nfItenID,
                GrupoDiciBanda = ObterValorDICI(itemDici?.GrupoDiciBanda, servico?.TipoBanda),
                QtdeDiciBanda = ObterValorDICI(itemDici?.QtdeDiciBanda, servico?.QtdeBanda),
                GrupoDiciTipoProduto = ObterValorDICI(itemDici?.GrupoDiciTipoProduto, servico?.TipoProduto),
                GrupoDiciMeioAcesso = ObterValorDICI(itemDici?.GrupoDiciMeioAcesso, servico?.MeioAcesso),
                GrupoDiciTipoAtendimento = ObterValorDICI(itemDici?.GrupoDiciTipoAtendimento, servico?.TipoAtendimento),
                GrupoDiciTipoTecnologia = ObterValorDICI(itemDici?.GrupoDiciTipoTecnologia, servico?.TipoTecnologia),
                CadastroID = int.Parse(_usuario.UserID.ToString())
            };

            return itemPersistido;
        }

        /// <summary>
        /// Example: item null with service 3 gives 3, item 2 with service 3 gives 2, and item 0
        /// with service null gives 0.
        /// </summary>
        private static int ObterValorDICI(int? valorItem, int? valorServico)
        {
            if (valorItem.HasValue && valorItem.Value > 0)
            {
                return valorItem.Value;
            }

            if (valorServico.HasValue && valorServico.Value > 0)
            {
                return valorServico.Value;
            }

            return 0;
        }

        /// <summary>
        /// A row counts as having data when at least one of its six fields is positive; a null row
        /// never does.
        /// </summary>
        private static bool TemDadosDICI(NFModelo62_Itens_DICI itemDici)
        {
            if (itemDici == null)
            {
                return false;
            }

            return itemDici.GrupoDiciBanda > 0
                || itemDici.QtdeDiciBanda > 0
                || itemDici.GrupoDiciTipoProduto > 0
                || itemDici.GrupoDiciMeioAcesso > 0
                || itemDici.GrupoDiciTipoAtendimento > 0
                || itemDici.GrupoDiciTipoTecnologia > 0;
        }

        /// <summary>
        /// Path for the calculator's IBS/CBS group. It does nothing when IBS/CBS is omitted, when
        /// there is no calculator, or when the calculator returns no row for this note, item and
        /// CadastroID.
        /// </summary>
        private void set_NFModelo62_Itens_IBSCBS(long nfItenID, CalculaImpostos calc)
        {
            if (DeveOmitirIbsCbs() || calc == null)
            {
                return;
            }

            NFModelo62_Itens_IBSCBS itemIBS = calc.CriarItemIBSCBS(NotaFiscalID, nfItenID, _nf62?.CadastroID ?? 0);
            if (itemIBS == null)
            {
                return;
            }

            Persistir_NFModelo62_Itens_IBSCBS(itemIBS);
        }

        /// <summary>
        /// Path for the IBS/CBS group supplied by the caller. It changes that object in place: it
        /// overwrites its note and item IDs and, when its CadastroID is zero or less, takes the
        /// note's CadastroID.
        /// </summary>
        private void set_NFModelo62_Itens_IBSCBS(NFModelo62_Itens_IBSCBS itemIBS, long nfItenID)
        {
            if (DeveOmitirIbsCbs())
            {
                return;
            }

            if (!TemDadosIBSCBS(itemIBS))
            {
                return;
            }

            itemIBS.NFItenID = nfItenID;
            itemIBS.NotaFiscalID = NotaFiscalID;
            if (itemIBS.CadastroID <= 0)
            {
                itemIBS.CadastroID = _nf62?.CadastroID ?? 0;
            }

            Persistir_NFModelo62_Itens_IBSCBS(itemIBS);
        }

        /// <summary>
        /// Both entry points end here. A row without a CST or ClassificacaoTrib is skipped. The two
        /// codes are trimmed before the insert, and the writer is created when none exists yet.
        /// </summary>
        private void Persistir_NFModelo62_Itens_IBSCBS(NFModelo62_Itens_IBSCBS itemIBS)
        {
            if (!TemDadosIBSCBS(itemIBS))
            {
                return;
            }

            itemIBS.CST = itemIBS.CST.Trim();
            itemIBS.ClassificacaoTrib = itemIBS.ClassificacaoTrib.Trim();

            if (_dtNFModelo62SetNFe == null)
            {
                _dtNFModelo62SetNFe = new BancoNF62.NFModelo62SetNFe();
            }

            _retorno = _dtNFModelo62SetNFe.Insert_NFModelo62_Itens_IBSCBS(itemIBS);
            if (!_retorno && string.IsNullOrWhiteSpace(Erro))
            {
                Erro = "Itens IBS/CBS: " + _dtNFModelo62SetNFe?.UltimaMensagemErro;
                return;
            }

            // Adds this row to the note-level IBS/CBS totals and marks the note as having item
            // IBS/CBS rows.
            AcumularTotaisIBSCBS(itemIBS);
        }

        /// <summary>
        /// Nullable amounts count as zero. Example: ValorIBSUF 1.20 with a null ValorIBSMun adds
        /// 1.20 to TotalIBSUF and nothing to TotalIBSMun.
        /// </summary>
        private void AcumularTotaisIBSCBS(NFModelo62_Itens_IBSCBS itemIBS)
        {
            TotalIBSCBS_BaseCalculo += itemIBS.BaseCalculo;
            TotalIBS += itemIBS.ValorIBS;
            TotalIBSUF += itemIBS.ValorIBSUF.GetValueOrDefault();
            TotalIBSMun += itemIBS.ValorIBSMun.GetValueOrDefault();
            TotalCBS += itemIBS.ValorCBS.GetValueOrDefault();
            TotalIBSUF_Diferimento += itemIBS.IBSUF_Diferimento.GetValueOrDefault();
            TotalIBSMun_Diferimento += itemIBS.IBSMun_Diferimento.GetValueOrDefault();
            TotalCBS_Diferimento += itemIBS.CBS_Diferimento.GetValueOrDefault();
            TotalIBSUF_Devolucao += itemIBS.IBSUF_Devolucao.GetValueOrDefault();
            TotalIBSMun_Devolucao += itemIBS.IBSMun_Devolucao.GetValueOrDefault();
            TotalCBS_Devolucao += itemIBS.CBS_Devolucao.GetValueOrDefault();
            TotalIBS_Estorno += itemIBS.IBS_Estorno.GetValueOrDefault();
            TotalCBS_Estorno += itemIBS.CBS_Estorno.GetValueOrDefault();
            _notaTem_Itens_IBSCBS = true;
        }

        private static bool TemDadosIBSCBS(NFModelo62_Itens_IBSCBS itemIBS)
        {
            if (itemIBS == null)
            {
                return false;
            }

            // Blank CST or classification codes mean there is no IBS/CBS group to store.
            return !string.IsNullOrWhiteSpace(itemIBS.CST) && !string.IsNullOrWhiteSpace(itemIBS.ClassificacaoTrib);
        }



        /// <summary>
        /// INSERIR_NFModelo62_Itens_PIS_COFINS
        /// </summary>
        private void set_NFModelo62_PIS_COFINS(long _NFItenID, NFModelo62_Itens item, CalculaImpostos calc)
        {
            // Writes two rows for the same item: PIS, then COFINS. Both take the base, rate and
            // value from the calculator, the CST from the current _natop62, and the note ID from
            // the stored item. Each total grows only after its own insert succeeds.
            NFModelo62_itens_PIS_COFINS nfItens_PIS = new NFModelo62_itens_PIS_COFINS();
            NFModelo62_itens_PIS_COFINS nfItens_COFINS = new NFModelo62_itens_PIS_COFINS();

            nfItens_PIS.NFItenID = _NFItenID;
            nfItens_PIS.NotaFiscalID = item.NotaFiscalID;
            nfItens_PIS.Tipo = "PIS";
            nfItens_PIS.BaseCalculo = calc.BaseCalculoPIS;
            nfItens_PIS.Aliquota = calc.AliquotaPIS;
            nfItens_PIS.Valor = calc.ValorPIS;
            nfItens_PIS.CST = _natop62.PIS_CST;

            // A failed PIS insert stops before the COFINS row, and Inserir then fills Erro from
            // the data layer's last message.
            _retorno = _dtNFModelo62SetNFe.Insert_NFModelo62_itens_PIS_COFINS(nfItens_PIS, _usuario);
            if (_retorno)
            { 
                TotalPIS += nfItens_PIS.Valor;
            }

            if (!_retorno)
            {
                return;
            }

            nfItens_COFINS.NFItenID = _NFItenID;
            nfItens_COFINS.NotaFiscalID = item.NotaFiscalID;
            nfItens_COFINS.Tipo = "COFINS";
            nfItens_COFINS.BaseCalculo = calc.BaseCalculoCOFINS;
            nfItens_COFINS.Aliquota = calc.AliquotaCOFINS;
            nfItens_COFINS.Valor = calc.ValorCOFINS;
            nfItens_COFINS.CST = _natop62.COFINS_CST;

            // A COFINS failure leaves _retorno false after the PIS row is already stored. The item
            // loop then stops and Inserir deletes the note.
            _retorno = _dtNFModelo62SetNFe.Insert_NFModelo62_itens_PIS_COFINS(nfItens_COFINS, _usuario);
            if (_retorno)
            {
                TotalCOFINS += nfItens_COFINS.Valor;
            }
        }



        //PIS/COFINS RETENÇÃO
        private bool TemDadosRetTrib(NFModelo62_itens_RetTrib retTrib)
        {
            // An existing ID or any non-zero amount, including a negative one, counts as data; a
            // null group never does.
            return retTrib != null && (
                retTrib.ID > 0 ||
                retTrib.PIS_Retencao != 0 ||
                retTrib.COFINS_Retencao != 0 ||
                retTrib.CSLL_Retencao != 0 ||
                retTrib.Base_IRRF_Retencao != 0 ||
                retTrib.IRRF_Retencao != 0);
        }

        /// <summary>
        /// Stores a copy of the source item's withholding group, linked to the current note and the
        /// most recent item ID. Tipo defaults to "RETTRIB". CadastroID is the note's, or the user's
        /// ID when no note is available.
        /// </summary>
        private void set_NFModelo62_Itens_RetTrib(NFModelo62_Itens itemOrigem, NFModelo62_Itens itemPersistido)
        {
            NFModelo62_itens_RetTrib retTrib = itemOrigem?.Itens_RetTrib;
            if (!TemDadosRetTrib(retTrib) || itemPersistido == null)
            {
                return;
            }

            NFModelo62_itens_RetTrib retTribPersistido = new NFModelo62_itens_RetTrib()
            {
                NotaFiscalID = NotaFiscalID,
                NFItenID = NFItenID,
                Tipo = string.IsNullOrWhiteSpace(retTrib.Tipo) ? "RETTRIB" : retTrib.Tipo,
                PIS_Retencao = retTrib.PIS_Retencao,
                COFINS_Retencao = retTrib.COFINS_Retencao,
                CSLL_Retencao = retTrib.CSLL_Retencao,
                Base_IRRF_Retencao = retTrib.Base_IRRF_Retencao,
                IRRF_Retencao = retTrib.IRRF_Retencao,
                CadastroID = _nf62?.CadastroID ?? int.Parse(_usuario.UserID.ToString())
            };

            BancoNF62.NFModelo62_itens_RetTrib dtItensRetTrib = new BancoNF62.NFModelo62_itens_RetTrib(_usuario);
            var retorno = dtItensRetTrib.Insert(retTribPersistido);
            _retorno = retorno.Success;
            if (!_retorno)
            {
                if (string.IsNullOrWhiteSpace(Erro))
                {
                    Erro = "Itens RetTrib: " + (!string.IsNullOrWhiteSpace(retorno.Mensagem) ? retorno.Mensagem : "Erro desconhecido ao inserir Itens RetTrib.");
                }
                return;
            }

            // On success both the source item and the stored item point to the persisted copy, so
            // later readers see the IDs that were written.
            itemOrigem.Itens_RetTrib = retTribPersistido;
            itemPersistido.Itens_RetTrib = retTribPersistido;

            // Example: PIS 0.65, COFINS 3.00, CSLL 1.00 and IRRF 1.50 on a 100.00 item later
            // reduce Total_NF to 93.85.
            TotalPISRetencao += retTribPersistido.PIS_Retencao;
            TotalCOFINSRetencao += retTribPersistido.COFINS_Retencao;
            TotalCSLLRetencao += retTribPersistido.CSLL_Retencao;
            TotalBaseIRRFRetencao += retTribPersistido.Base_IRRF_Retencao;
            TotalIRRFRetencao += retTribPersistido.IRRF_Retencao;
        }

        private void set_NFModelo62_Itens_FUST_FUNTTEL(NFModelo62_Itens item, NFModelo62_Itens itemPersistido, CalculaImpostos calc, bool servicoComIcms)
        {
            // Runs only for telecom items with a calculator, a configuration whose
            // PossuiFUSTFUNTTEL is true, and a stored item.
            if (!servicoComIcms || calc == null || _config62?.PossuiFUSTFUNTTEL != true || itemPersistido == null)
            {
                return;
            }


            // Fills the stored item's ICMS group and PIS/COFINS values in memory for the helper to
            // compute from; these are not separate inserts. The CSTs default to "01" only when no
            // NATOP is loaded.
            itemPersistido.NotaFiscalID = NotaFiscalID;
            itemPersistido.NFItenID = NFItenID;
            itemPersistido.Itens_ICMS = new NFModelo62_Itens_ICMS()
            {
                NotaFiscalID = NotaFiscalID,
                NFItenID = NFItenID,
                Tipo = "ICMS",
                BaseCalculo = calc.BaseCalculoICMSDestacado,
                Valor = calc.ValorICMSDestacado,
                Base_FCP = calc.BaseCalculoFCP,
                Aliquota_FCP = calc.AliquotaFCP,
                Valor_FCP = calc.ValorFCP
            };

            itemPersistido.SetPisCofins("PIS", _natop62?.PIS_CST ?? "01", calc.AliquotaPIS, calc.BaseCalculoPIS, calc.ValorPIS);
            itemPersistido.SetPisCofins("COFINS", _natop62?.COFINS_CST ?? "01", calc.AliquotaCOFINS, calc.BaseCalculoCOFINS, calc.ValorCOFINS);

            // A null helper or a null result both give an empty list, in which case no rows are
            // inserted and _retorno is unchanged.
            List<NFModelo62_itens_FUST_FUNTTEL> itensFUSTFUNTTEL = _fiscalFallbackHelper?.CriarFustFunttel(itemPersistido, _nf62?.CadastroID ?? int.Parse(_usuario.UserID.ToString()))
                ?? new List<NFModelo62_itens_FUST_FUNTTEL>();

            item.Itens_FUST_FUNTTEL = itensFUSTFUNTTEL;
            itemPersistido.Itens_FUST_FUNTTEL = itensFUSTFUNTTEL;

            // Null entries are skipped. Each row is stamped with the note, item and CadastroID,
            // and its Tipo is trimmed and upper-cased, so " fust " becomes "FUST". Rows of any
            // other type are still inserted but do not count towards either total.
            foreach (NFModelo62_itens_FUST_FUNTTEL itemFUSTFUNTTEL in itensFUSTFUNTTEL.Where(x => x != null))
            {
                itemFUSTFUNTTEL.NotaFiscalID = NotaFiscalID;
                itemFUSTFUNTTEL.NFItenID = NFItenID;
                itemFUSTFUNTTEL.CadastroID = _nf62?.CadastroID ?? int.Parse(_usuario.UserID.ToString());
                itemFUSTFUNTTEL.Tipo = (itemFUSTFUNTTEL.Tipo ?? string.Empty).Trim().ToUpperInvariant();

                _retorno = _dtNFModelo62SetNFe.Insert_NFModelo62_itens_FUST_FUNTTEL(itemFUSTFUNTTEL);
                if (!_retorno)
                {
                    if (string.IsNullOrWhiteSpace(Erro))
                    {
                        Erro = "Itens FUST/FUNTTEL: " + _dtNFModelo62SetNFe?.UltimaMensagemErro;
                    }
                    return;
                }

                if (itemFUSTFUNTTEL.Tipo == "FUST")
                {
                    TotalFUST += itemFUSTFUNTTEL.Valor;
                }
                else if (itemFUSTFUNTTEL.Tipo == "FUNTTEL")
                {
                    TotalFUNTTEL += itemFUSTFUNTTEL.Valor;
                }
            }
        }

        /// <summary>
        /// A missing company counts as not Simples Nacional.
        /// </summary>
        private bool EmitenteEhSimples()
        {
            if (_empresa == null)
            {
                return false;
            }

            return SistemaTributacaoPolicy.EhSimplesNacional(_empresa.SistTributacao);
        }


        //DADOS EMITENTE

        //IE
        private static string NormalizarIEDestino(string ieUfDestino)
        {
            // Keeps only digits. An empty result, or one made only of zeros, gives "". Example:
            // "12.345-6" gives "123456", and "000" gives "".
            string ieDestino = Utils.FiltraNumeros(ieUfDestino ?? string.Empty);
            if (string.IsNullOrWhiteSpace(ieDestino) || ieDestino.Trim('0').Length == 0)
            {
                return string.Empty;
            }

            return ieDestino.Trim();
        }

        /// <summary>
        /// The company's UF wins whenever it is not null, even when blank. The note's emitter UF is
        /// used only when the company or its UF is null. The result is trimmed and upper-cased.
        /// </summary>
        private string GetEmitenteUF()
        {
            return (_empresa?.UF ?? _nf62?.Emitente?.UF ?? string.Empty).Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Null fallthrough order: recipient section, then the note's recipient, then the person.
        /// The result is trimmed and upper-cased so it can be compared with the emitter UF.
        /// </summary>
        private string GetDestinatarioUF()
        {
            return (_destinatario?.UF ?? _nf62?.Destinatario?.UF ?? _pessoa?.UF ?? string.Empty).Trim().ToUpperInvariant();
        }

        /// <summary>
        /// A destination IE applies only between different UFs. Example: emitter SP and recipient
        /// SP, or an unknown UF, give "". Emitter SP and recipient RJ give the normalized
        /// IE_UF_Destino of the RJ row, or "" when there is no RJ row.
        /// </summary>
        private string ResolveIEDestinoFromCategoria(IEnumerable<CategoriaICMSModelo62_UFs> categoriasICMS62)
        {
            string ufEmitente = GetEmitenteUF();
            string ufDestinatario = GetDestinatarioUF();
            if (string.IsNullOrWhiteSpace(ufEmitente) || string.IsNullOrWhiteSpace(ufDestinatario) || ufEmitente == ufDestinatario)
            {
                return string.Empty;
            }

            var categoriaUFDestinatario = categoriasICMS62?.FirstOrDefault(x => string.Equals((x?.UF ?? string.Empty).Trim(), ufDestinatario, StringComparison.OrdinalIgnoreCase));
            return NormalizarIEDestino(categoriaUFDestinatario?.IE_UF_Destino);
        }

        /// <summary>
        /// Returns the IE cached during the item loop. Otherwise it walks the items, skipping those
        /// without a service or ICMS category, and caches and returns the first non-empty IE it
        /// finds.
        /// </summary>
        private string ResolveIEDestinoForEmitente()
        {
            if (!string.IsNullOrWhiteSpace(_ieUFDestinoResolvida))
            {
                return _ieUFDestinoResolvida;
            }

            if (_itens == null || _itens.Count == 0)
            {
                return string.Empty;
            }

            if (_dtServicos62 == null)
            {
                _dtServicos62 = new Banco.ServicosModelo62(_usuario);
            }

            if (_dtCategoriaICMS62 == null)
            {
                _dtCategoriaICMS62 = new Banco.CategoriaICMSModelo62_UFs(_usuario);
            }

            foreach (var item in _itens)
            {
                if (item == null || item.ServicoID <= 0)
                {
                    continue;
                }

                ServicosModelo62 servico = _dtServicos62.SelectByID(item.ServicoID);
                if (servico == null || servico.CategoriaICMSModelo62ID <= 0)
                {
                    continue;
                }

                var categoriasICMS62 = _dtCategoriaICMS62.SelectListByCategoriaICMSID(servico.CategoriaICMSModelo62ID)
                    ?? new List<CategoriaICMSModelo62_UFs>();

                string ieUFDestino = ResolveIEDestinoFromCategoria(categoriasICMS62);
                if (string.IsNullOrWhiteSpace(ieUFDestino))
                {
                    continue;
                }

                _ieUFDestinoResolvida = ieUFDestino;
                return ieUFDestino;
            }

            return string.Empty;
        }

        private string ObterIEDestino()
        {
            return ResolveIEDestinoForEmitente();
        }

        private void set_NFModelo62_Emitente()
        {

            // The company must be present. The IE keeps only digits, the municipality code must be
            // a positive number or the insert throws, and country and country code are fixed to
            // BRASIL and 1058.
            NFModelo62_Emitente emitente = new NFModelo62_Emitente()
            {
                NotaFiscalID = NotaFiscalID,
                CNPJCPF = _empresa.CNPJ,
                Razao = _empresa.RazaoSocial,
                NomeFantasia = _empresa.NomeFantasia,
                IE = string.IsNullOrEmpty(_empresa.IE) ? "" : Utils.FiltraNumeros(_empresa.IE),
                Telefone = _empresa.Telefone,
                CRT = MapearCRT(_empresa.SistTributacao),
                Email = _empresa.EmailContato,
                Bairro = _empresa.Bairro,
                Codigo_Mun = ParseRequiredInt(Utils.FiltraNumeros(_empresa.CodigoMunicipio), "Código IBGE do município do emitente", $"EmpresaID={_empresa.EmpresaID}"),
                Municipio = _empresa.NomeMunicipio,
                UF = _empresa.UF,
                CEP = _empresa.CEP,
                Pais = "BRASIL",
                Codigo_Pais = 1058,
                IEST = "",
                IM = _empresa.IM, //Obrigatório para NFCom
                CNAE = "", //Não Obrigatório para NFCom
                Logradouro = _empresa.Logradouro,
                Numero = _empresa.Numero,
                Complemento = _empresa.Complemento,
                IE_UF_Destino = ObterIEDestino(),
            };

            _retorno = _dtNFModelo62SetNFe.Insert_NFModelo62_Emitente(emitente, _usuario);
            if (!_retorno && string.IsNullOrWhiteSpace(Erro))
            {
                Erro = "Emitente: " + _dtNFModelo62SetNFe?.UltimaMensagemErro;
            }
        }



        //DADOS DESTINATARIO

        private void set_NFModelo62_Destinatario()
        {
            // The country code and name are worked out once and reused for both the row and the
            // foreign-recipient test.
            int codigoPaisDestinatario = ObterCodigoPaisDestinatario(_pessoa);
            string paisDestinatario = ObterNomePaisDestinatario(_pessoa, codigoPaisDestinatario);

            // The person and the recipient section must both be present. Contract number and start
            // date come from the note's recipient section first, then from the person. IndicadorIE
            // 2 or 9 stores "ISENTO" as the IE. A foreign ID is stored only for foreign
            // recipients. CodigoConsumidor concatenates the PessoaID and Codigo, so 15 and 7 give
            // "157".
            NFModelo62_Destinatario destinatario = new NFModelo62_Destinatario()
            {
                NotaFiscalID = NotaFiscalID,
                CNPJCPF = Utils.FiltraNumeros(_pessoa.CNPJCPF ?? string.Empty),
                Razao = _pessoa.RazaoSocial,
                NomeFantasia = "",
                IndicadorIE = _pessoa.IndicadorIE,
                TipoUtilizacao = _classificacao62?.TipoUtilizacao ?? 6,
                NumContrato = !string.IsNullOrEmpty(_destinatario.NumContrato) ? _destinatario.NumContrato : _pessoa.NumeroContrato,
                InicioContrato = !string.IsNullOrEmpty(_destinatario.InicioContrato.ToString()) ? _destinatario.InicioContrato : _pessoa.DataInicioContrato,
                FimContrato = _pessoa.DataTerminiContrato,
                NumTerminalPrincipal = _pessoa.NumeroTerminal,
                UFTerminalPrincipal = string.IsNullOrWhiteSpace(_pessoa.UF) ? _pessoa.UFHabilitacaoAdicional?.ToString() : _pessoa.UF,
                Telefone = _pessoa.Telefone,
                Email = _pessoa.Email,
                CodigoConsumidor = (_pessoa?.PessoaID.ToString() ?? "1") + (_pessoa?.Codigo.ToString() ?? "1"), //Obrigatório para NFCom
                TipoAssinante = ParseIntOrDefault(Utils.FiltraNumeros(_pessoa.TipoCliente), 99),
                Codigo_Pais = codigoPaisDestinatario,
                Pais = paisDestinatario,
                Logradouro = _pessoa.Logradouro,
                Numero = _pessoa.Numero,
                Complemento = _pessoa.Complemento,
                Bairro = _pessoa.Bairro,
                Codigo_Mun = ParseRequiredInt(Utils.FiltraNumeros(_pessoa.MunicipioCodIBGE), "Código IBGE do município do destinatário", $"PessoaID={_pessoa.PessoaID}"),
                Municipio = _pessoa.Municipio,
                UF = _pessoa.UF,
                CEP = _pessoa.CEP,
                IE = _pessoa.IndicadorIE == 2 || _pessoa.IndicadorIE == 9
                    ? "ISENTO"
                    : Utils.GetStringSemEspacos(Utils.FiltraNumeros(_pessoa.IERG), 14),
                idEstrangeiro = PessoaEhDestinatarioExterior(_pessoa, codigoPaisDestinatario, paisDestinatario)
                    ? Utils.GetStringSemEspacos((_pessoa.IDEstrangeiro ?? string.Empty).Trim(), 20)
                    : string.Empty,
                IEST = "",
                IM = _pessoa.IM, //Obrigatório
                CNAE = "", //Não Obrigatório
            };

            _retorno = _dtNFModelo62SetNFe.Insert_NFModelo62_Destinatario(destinatario, _usuario);
            if (!_retorno && string.IsNullOrWhiteSpace(Erro))
            {
                Erro = "Destinatario: " + _dtNFModelo62SetNFe?.UltimaMensagemErro;
            }
        }


        //totais

        private void set_NFModelo62_Totais()
        {
            
            // Total_NF is the sum of item totals minus PIS, COFINS, CSLL and IRRF withholdings;
            // the IRRF base is not subtracted. Example: 100.00 minus 0.65, 3.00, 1.00 and 1.50
            // gives 93.85. ISSQN and interstate ICMS fields are stored as zero.
            NFModelo62_Totais totais = new NFModelo62_Totais()
            {
                NotaFiscalID = NotaFiscalID,
                BaseCalculo_ICMS = TotalBaseCalculo_ICMS,
                Valor_ICMS = TotalValor_ICMS,
                ICMS_Deson = TotalICMS_Deson,
                Seguro = TotalSeguro,
                Desconto = TotalDesconto,
                PIS = TotalPIS,
                COFINS = TotalCOFINS,
                OUTRO = TotalOUTRO,
                Total_NF = TotalTotal_NF - TotalPISRetencao - TotalCOFINSRetencao - TotalCSLLRetencao - TotalIRRFRetencao,
                TotTrib = 0m,
                TOT_Valor_ICMS_FCP_UF_Destino = 0m,
                TOT_Valor_ICMS_UF_Destino = 0m,
                TOT_Valor_ICMS_UF_Remetente = 0m,
                Total_Servico = _Total_Servico,
                Total_Prod_Serv = _Total_Prod_Serv,
                Base_Calculo_ISSQN = 0,
                Valor_ISSQN = 0,
                PIS_ISSQN = 0,
                COFINS_ISSQN = 0,
                Deducao_ISSQN = 0,
                Outro_ISSQN = 0,
                Descincond_ISSQN = 0,
                Desccond_ISSQN = 0,
                Issret_ISSQN = 0,
                Regtrib_ISSQN = "0",
                PIS_Retencao = TotalPISRetencao,
                COFINS_Retencao = TotalCOFINSRetencao,
                CSLL_Retencao = TotalCSLLRetencao,
                Base_IRRF_Retencao = TotalBaseIRRFRetencao,
                IRRF_Retencao = TotalIRRFRetencao,
                Valor_FCP = TotalValor_FCP,
                Valor_FUST = TotalFUST,
                Valor_FUNTTEL = TotalFUNTTEL,

            };

            _retorno = _dtNFModelo62SetNFe.Insert_NFModelo62_Totais(totais, _usuario);
            if (!_retorno && string.IsNullOrWhiteSpace(Erro))
            {
                Erro = "Totais: " + _dtNFModelo62SetNFe?.UltimaMensagemErro;
            }
            // Totals summed from the item IBS/CBS rows take priority. The caller's Totais_IBSCBS
            // is stored only when no item row was written; when IBS/CBS is omitted, the
            // constructor has already set it to null.
            if (_retorno && !DeveOmitirIbsCbs() && _notaTem_Itens_IBSCBS)
            {
                set_NFModelo62_Totais_IBSCBS();
            }
            else if (_retorno && !DeveOmitirIbsCbs() && _nf62.Totais_IBSCBS != null)
            {
                _nf62.Totais_IBSCBS.NotaFiscalID = NotaFiscalID;
                _retorno = _dtNFModelo62SetNFe.Insert_NFModelo62_Totais_IBSCBS(_nf62.Totais_IBSCBS, _usuario);
                if (!_retorno && string.IsNullOrWhiteSpace(Erro))
                {
                    Erro = "Totais IBS/CBS: " + _dtNFModelo62SetNFe?.UltimaMensagemErro;
                }
            }
        }

        private void set_NFModelo62_Totais_IBSCBS()
        {
            // Without stored item IBS/CBS rows there is nothing to sum, so nothing is written.
            if (!_notaTem_Itens_IBSCBS)
            {
                return;
            }

            // Each running total is rounded to two places with Math.Round's default to-even rule;
            // the CadastroID is 0 when there is no note.
            var totaisIBSCBS = new NFModelo62_Totais_IBSCBS()
            {
                NotaFiscalID = NotaFiscalID,
                CadastroID = _nf62?.CadastroID ?? 0,
                BaseCalculo = Math.Round(TotalIBSCBS_BaseCalculo, 2),
                IBS = Math.Round(TotalIBS, 2),
                IBSUF = Math.Round(TotalIBSUF, 2),
                IBSMun = Math.Round(TotalIBSMun, 2),
                CBS = Math.Round(TotalCBS, 2),
                IBSUF_Diferimento = Math.Round(TotalIBSUF_Diferimento, 2),
                IBSMun_Diferimento = Math.Round(TotalIBSMun_Diferimento, 2),
                CBS_Diferimento = Math.Round(TotalCBS_Diferimento, 2),
                IBSUF_Devolucao = Math.Round(TotalIBSUF_Devolucao, 2),
                IBSMun_Devolucao = Math.Round(TotalIBSMun_Devolucao, 2),
                CBS_Devolucao = Math.Round(TotalCBS_Devolucao, 2),
                IBS_Estorno = Math.Round(TotalIBS_Estorno, 2),
                CBS_Estorno = Math.Round(TotalCBS_Estorno, 2)
            };

            // When the rounded IBS is zero or less but the UF or municipal part is positive, IBS
            // is rebuilt from their sum. Example: IBS 0, IBSUF 1.24 and IBSMun 0.50 give IBS 1.74.
            if (totaisIBSCBS.IBS <= 0 && (totaisIBSCBS.IBSUF > 0 || totaisIBSCBS.IBSMun > 0))
            {
                totaisIBSCBS.IBS = Math.Round(totaisIBSCBS.IBSUF + totaisIBSCBS.IBSMun, 2, MidpointRounding.AwayFromZero);
            }

            _retorno = _dtNFModelo62SetNFe.Insert_NFModelo62_Totais_IBSCBS(totaisIBSCBS, _usuario);
            if (!_retorno && string.IsNullOrWhiteSpace(Erro))
            {
                Erro = "Totais IBS/CBS: " + _dtNFModelo62SetNFe?.UltimaMensagemErro;
            }
        }



        private void set_NFModelo62_Faturamento()
        {
            // Copies the note's billing section and keeps only the digits of both CNPJs. A null
            // CompetenciaFaturamento is stored as an empty string; the other fields are passed
            // through as they are.
            NFModelo62_Faturamento faturamento = new NFModelo62_Faturamento()
            {
                NotaFiscalID = NotaFiscalID,

                CompetenciaFaturamento = string.IsNullOrEmpty(_faturamento.CompetenciaFaturamento) ? string.Empty : _faturamento.CompetenciaFaturamento,
                DataVencimento = _faturamento.DataVencimento,
                PeriodoUsoInicial = _faturamento.PeriodoUsoInicial,
                PeriodoUsoFinal = _faturamento.PeriodoUsoFinal,
                CNPJFiscal_FatCentral = Utils.FiltraNumeros(_faturamento.CNPJFiscal_FatCentral),
                CodigoUF_FatCentral = _faturamento.CodigoUF_FatCentral,
                SerieDocumento_Cofat = _faturamento.SerieDocumento_Cofat,
                NumeroDocumentoFiscal_Cofat = _faturamento.NumeroDocumentoFiscal_Cofat,
                CompetenciaEmissao_Cofat = _faturamento.CompetenciaEmissao_Cofat,
                Hash115_Cofat = _faturamento.Hash115_Cofat,
                ChaveNFComLocal_Cofat = _faturamento.ChaveNFComLocal_Cofat,
                GrupoNFModelo_Cofat = _faturamento.GrupoNFModelo_Cofat,
                CNPJFiscal_Cofat = Utils.FiltraNumeros(_faturamento.CNPJFiscal_Cofat),
                ModeloDocumento_Cofat = _faturamento.ModeloDocumento_Cofat,
                CodigoBarras = _faturamento.CodigoBarras,
                CodigoDebitoAuto = _faturamento.CodigoDebitoAuto,
                BancoNumero = _faturamento.BancoNumero,
                AgenciaNumero = _faturamento.AgenciaNumero,
                EnderecoEntrega = _faturamento.EnderecoEntrega,
                URLQRCodePIX = _faturamento.URLQRCodePIX,
            };

            _retorno = _dtNFModelo62SetNFe.Insert_NFModelo62_Faturamento(faturamento, _usuario);
            if (!_retorno && string.IsNullOrWhiteSpace(Erro))
            {
                Erro = "Faturamento: " + _dtNFModelo62SetNFe?.UltimaMensagemErro;
            }
        }

        private void set_NFModelo62_Substituicao()
        {
            // Only finality 3 writes a substitution row, and only when the note carries a
            // substitution section; otherwise _retorno keeps the value billing set.
            if (_nf62.Finalidade == 3)
            {
                if (_substituicao == null)
                {
                    return;
                }

                // A blank original CNPJ with document model "21" or "22" is replaced by the
                // company's CNPJ before the digits are kept. Null text fields become empty
                // strings.
                NFModelo62_Substituicao substituicao = new NFModelo62_Substituicao()
                {
                    NotaFiscalID = NotaFiscalID,
                    ChaveNFComOriginal_Sub = _substituicao.ChaveNFComOriginal_Sub,
                    GrupoNFModelo_Sub = _substituicao.GrupoNFModelo_Sub ?? string.Empty,
                    CNPJFiscal_Sub = Utils.FiltraNumeros(string.IsNullOrWhiteSpace(_substituicao.CNPJFiscal_Sub) && ( _substituicao.ModeloDocumento_Sub == "21" || _substituicao.ModeloDocumento_Sub == "22" ) 
                                                                                                                    ? _empresa.CNPJ 
                                                                                                                    : _substituicao.CNPJFiscal_Sub),
                    ModeloDocumento_Sub = _substituicao.ModeloDocumento_Sub ?? string.Empty,
                    SerieDocumento_Sub = _substituicao.SerieDocumento_Sub ?? string.Empty,
                    NumeroDocumentoFiscal_Sub = _substituicao.NumeroDocumentoFiscal_Sub,
                    CompetenciaEmissao_Sub = _substituicao.CompetenciaEmissao_Sub ?? string.Empty,
                    Hash115_Sub = _substituicao.Hash115_Sub ?? string.Empty,
                    Motivo_Sub = _substituicao.Motivo_Sub ?? string.Empty,
                };

                _retorno = _dtNFModelo62SetNFe.Insert_NFModelo62_Substituicao(substituicao, _usuario);
                if (!_retorno && string.IsNullOrWhiteSpace(Erro))
                {
                    Erro = "Substituicao: " + _dtNFModelo62SetNFe?.UltimaMensagemErro;
                }
            }
        }

    }
}
