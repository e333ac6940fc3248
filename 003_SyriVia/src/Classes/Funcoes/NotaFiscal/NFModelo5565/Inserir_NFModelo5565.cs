/*
 * Saves an electronic invoice note and all of its child records through one data-access object,
 * computing each item's taxes and the note totals along the way. Inserir drives the whole
 * sequence: it validates fuel data, inserts the header, then the emitter, recipient, transport,
 * items with their per-tax rows, totals, billing, payments, referenced notes, authorization groups
 * and technical contact. Every child insert reads the note and item ids that the shared _setNFe
 * object holds after the latest insert, so the steps must run in this order and must not be
 * interleaved. Item methods add into instance accumulators that the totals step reads afterwards,
 * so one instance serves a single Inserir call. Any failure after the header exists deletes the
 * note by its GUID and leaves a reason in LastDiagnostic.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using SyriVia.Classes.AcessoDados.Configuracoes;
using SyriVia.Classes.AcessoDados.Cadastros;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565;
using NFModelo5565SetNFe = SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo5565.NFModelo5565SetNFe;
using SyriVia.Classes.AcessoDados.NotasFiscais;
using System.Globalization;

namespace SyriVia.Classes.Funcoes.NotaFiscal.NFModelo5565
{
    public class Inserir_NFModelo5565
    {
        /// <summary>
        /// Fixed authorization group that ResolverGruposAutorizacao adds for an emitter in UF BA
        /// when the company has no group configured.
        /// </summary>
        private const string NomeGrupoAutorizacaoSefazBahia = "BAHIA SECRETARIA DA FAZENDA";
        private const string CnpjGrupoAutorizacaoSefazBahia = "13.937.073/0001-56";

        /// <summary>
        /// Reason for the last failure, shaped as "step: detail". Methods that already set it take
        /// precedence, because EnsureDiagnosticForFailure writes only while it is still blank.
        /// </summary>
        string _lastDiagnostic = string.Empty;

        public string LastDiagnostic => _lastDiagnostic;

        /// <summary>
        /// Builds the diagnostic from a step name and an optional detail. A blank detail falls back
        /// to the data layer's LastMessage, and when both are blank the step name is stored alone:
        /// ("itens-combustivel", null) with an empty LastMessage gives just "itens-combustivel".
        /// </summary>
        private void SetLastDiagnostic(string etapa, string detalhe = null)
        {
            string conteudo = string.IsNullOrWhiteSpace(detalhe)
                ? _setNFe?.LastMessage
                : detalhe;

            _lastDiagnostic = string.IsNullOrWhiteSpace(conteudo)
                ? etapa
                : etapa + ": " + conteudo;
        }

        /// <summary>
        /// Picks the CadastroID stamped on IBS/CBS rows. It uses the note's own CadastroID when it
        /// is non-zero, then the current user's id when present and non-zero, and otherwise returns
        /// 0.
        /// </summary>
        private int ResolveIbsCbsCadastroID()
        {
            if (_nfModelo5565 != null && _nfModelo5565.CadastroID != 0)
                return _nfModelo5565.CadastroID;

            if (_userBO?.UserID.HasValue == true && _userBO.UserID.Value != 0)
                return _userBO.UserID.Value;

            return 0;
        }

        /// <summary>
        /// An item-supplied IBS/CBS block counts as filled only when both CST and
        /// ClassificacaoTributaria hold non-blank text. A block missing either one is treated as
        /// absent, and the item then goes through the calculated path instead.
        /// </summary>
        private static bool TemDadosIBSCBS(NFModelo5565_Itens_IBSCBS itemIBS)
        {
            if (itemIBS == null)
                return false;

            return !string.IsNullOrWhiteSpace(itemIBS.CST) &&
                   !string.IsNullOrWhiteSpace(itemIBS.ClassificacaoTributaria);
        }

        /// <summary>
        /// Returns false whenever the company or the note is missing. Otherwise the regime policy
        /// decides from the company's tax system and the note's issue date.
        /// </summary>
        private bool DeveOmitirIbsCbs()
        {
            return _empresa != null &&
                   _nfModelo5565 != null &&
                   IBSCBSRegimePolicy.DeveOmitirIbsCbsPorSistemaTributacao(_empresa.SistTributacao, _nfModelo5565.DataEmissao);
        }

        /// <summary>
        /// Drops IBS/CBS data the note must not carry: the note totals block and each item's block.
        /// It needs _empresa, _nfModelo5565 and the item list to be assigned first, since
        /// DeveOmitirIbsCbs returns false while either of the first two is null.
        /// </summary>
        private void RemoverIbsCbsNaoAplicavel()
        {
            if (!DeveOmitirIbsCbs())
                return;

            // With the totals block set to null here, the item-supplied branch of
            // SetNFModelo5565_Totais has nothing to insert.
            _nfModelo5565.Totais_IBSCBS = null;
            if (nFModelo5565_Itens == null)
                return;

            foreach (NFModelo5565_Itens item in nFModelo5565_Itens)
            {
                if (item != null)
                    item.Itens_IBSCBS = null;
            }
        }

        /// <summary>
        /// Inputs captured by the constructor. Only _pagamentos, _duplicatas and
        /// _nfModelo5565_Referenciados may be null without harm, because their steps check for
        /// null.
        /// </summary>
        private SyriVia.BusinessObject.UsuarioBO _userBO;
        private Empresas _empresa;
        /// <summary>
        /// Product lookup keyed by ProdutoID. The constructor never leaves it null, so GetProduto
        /// can call TryGetValue without a check.
        /// </summary>
        private readonly Dictionary<long, ProdutosModelo5565> _produtos;
        Pessoas _pessoa;
        NATOP _natop;
        AcessoDados.Cadastros.NaturezaOperecao _natureza;
        List<NFModelo5565_Pagamentos> _pagamentos;
        List<NFModelo5565_Cobranca> _duplicatas;
        /// <summary>
        /// Data layer shared by every step. After each insert its NotaFiscalID and NFItenID hold
        /// the ids just created, and every child row copies them.
        /// </summary>
        NFModelo5565SetNFe _setNFe;
        /// <summary>
        /// Loaded in Inserir just before the items are written. Its Importacao flag picks the item
        /// path and, later, the formula for the note total.
        /// </summary>
        AcessoBanco.Cadastros.NaturezaOperecao _dtNatureza;

        AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565 _nfModelo5565;
        NFModelo5565_Emitente _nfModelo5565_Emitente;
        NFModelo5565_Destinatario _nfModelo5565_Destinatario;
        NFModelo5565_Transporte _nfModelo5565_Transporte;
        List<NFModelo5565_Referenciado> _nfModelo5565_Referenciados;
        List<NFModelo5565_Itens> nFModelo5565_Itens;
        NFModelo5565_itens_Declaracao_Importacao _nFModelo5565_Itens_di;
        ConfiguracoesNF55 _configNF55;
        /// <summary>
        /// Result of the latest checked step. Inserir returns it, and SetNFModelo5565_Itens also
        /// overwrites it on each item insert.
        /// </summary>
        bool _sucesso;
        /// <summary>
        /// Set when any IBS/CBS item row is inserted, whether it came from the item or from the
        /// calculation. Paired with a non-null note totals block, it lets the supplied totals be
        /// written.
        /// </summary>
        bool _notaTemItensIBSCBS;
        /// <summary>
        /// Set only by rows built from CalculaImpostos. It makes SetNFModelo5565_Totais write
        /// totals summed from the _rtc fields, and it takes precedence over the supplied totals
        /// block.
        /// </summary>
        bool _notaTemItensIBSCBSCalculado;
        /// <summary>
        /// Running IBS/CBS totals, filled by ItensSomaTotais_RTC only for items whose calculated
        /// IBS/CBS row was inserted, and then read by BuildTotaisIBSCBSCalculado.
        /// </summary>
        decimal _rtcBaseIBSCBS;
        decimal _rtcValorIBS;
        decimal _rtcValorIBSUF;
        decimal _rtcValorIBSMun;
        decimal _rtcValorIBSTotal;
        decimal _rtcValorCBS;
        decimal _rtcIBSUF_Diferimento;
        decimal _rtcIBSMun_Diferimento;
        decimal _rtcCBS_Diferimento;
        decimal _rtcIBSUF_Devolucao;
        decimal _rtcIBSMun_Devolucao;
        decimal _rtcCBS_Devolucao;
        decimal _rtcIBS_Estorno;
        decimal _rtcCBS_Estorno;
        decimal _rtcTotalIBS_Mono;
        decimal _rtcTotalCBS_Mono;
        decimal _rtcIBS_CredPres;
        decimal _rtcIBS_CredPresCondSus;
        decimal _rtcCBS_CredPres;
        decimal _rtcCBS_CredPresCondSus;
        decimal _rtcTotalIBS_MonoReten;
        decimal _rtcTotalCBS_MonoReten;
        decimal _rtcTotalIBS_MonoRet;
        decimal _rtcTotalCBS_MonoRet;

        /// <summary>
        /// Only stores the inputs and creates the data layer for the given user; nothing touches
        /// the database here. RemoverIbsCbsNaoAplicavel must run after the note, items and company
        /// are assigned, and the call sits at that point for this reason.
        /// </summary>
        public Inserir_NFModelo5565(AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565 nfModelo5565, NFModelo5565_Emitente nfModelo5565_Emitente, NFModelo5565_Destinatario nfModelo5565_Destinatario, List<NFModelo5565_Referenciado> nfModelo5565_Referenciados, List<NFModelo5565_Itens> nfModelo5565_Itens, List<NFModelo5565_Pagamentos> nfModelo5565_Pagamentos, List<NFModelo5565_Cobranca> nfModelo5565_Duplicatas, NFModelo5565_Transporte nfModelo5565_Transporte, NFModelo5565_itens_Declaracao_Importacao nfModelo5565_itens_Declaracao_Importacao, Dictionary<long, ProdutosModelo5565> produtos, NATOP natop, Pessoas pessoa, Empresas empresa, ConfiguracoesNF55 configNF55, BusinessObject.UsuarioBO usuario)
        {
            _nfModelo5565 = nfModelo5565;
            _nfModelo5565_Emitente = nfModelo5565_Emitente;
            _nfModelo5565_Destinatario = nfModelo5565_Destinatario;
            nFModelo5565_Itens = nfModelo5565_Itens;
            _userBO = usuario;
            _setNFe = new NFModelo5565SetNFe(_userBO);
            _pessoa = pessoa;
            _natop = natop;
            _empresa = empresa;
            _configNF55 = configNF55;
            // A null product map becomes an empty one, so every lookup then returns null and each
            // item falls back to its own fields.
            _produtos = produtos ?? new Dictionary<long, ProdutosModelo5565>();
            _pagamentos = nfModelo5565_Pagamentos;
            RemoverIbsCbsNaoAplicavel();
            _duplicatas = nfModelo5565_Duplicatas;
            _nfModelo5565_Transporte = nfModelo5565_Transporte;
            _nfModelo5565_Referenciados = nfModelo5565_Referenciados;
            _nFModelo5565_Itens_di = nfModelo5565_itens_Declaracao_Importacao;
        }

        /// <summary>
        /// Returns true when every checked step succeeds. Once the header exists, a failed checked
        /// step or any exception triggers a delete of the note by its GUID. If the header insert
        /// succeeds but no NotaFiscalID comes back, no child step runs and the method still returns
        /// true.
        /// </summary>
        public bool Inserir()
        {
            // Names the current step. Failure messages and the exception handler use it to say
            // where the run stopped.
            var etapa = "inicio";

            try
            {
                // Runs before any insert, so a fuel data error stops the run with nothing written
                // and nothing to delete.
                etapa = "validar-combustiveis";
                if (!ValidarCombustiveisAntesDeInserir())
                {
                    return false;
                }

                etapa = "Insert_NFModelo5565";
                // A failed header insert returns at once without a delete, since no note row is
                // assumed to exist yet.
                _sucesso = _setNFe.Insert_NFModelo5565(_nfModelo5565);
                if (!_sucesso)
                {
                    EnsureDiagnosticForFailure(etapa);
                    return false;
                }

                if (_setNFe.NotaFiscalID != 0)
                {
                    if (_sucesso)
                    {
                        etapa = "Insert_NFModelo5565_Emitente";
                        _nfModelo5565_Emitente.NotaFiscalID = _setNFe.NotaFiscalID;
                        _sucesso = _setNFe.Insert_NFModelo5565_Emitente(_nfModelo5565_Emitente);
                        // From this point on, a failure goes through DesfazerNotaAposFalha, which
                        // records the reason and removes the partly written note.
                        if (!_sucesso) return DesfazerNotaAposFalha(etapa);
                    }

                    if (_sucesso)
                    {
                        etapa = "Insert_NFModelo5565_Destinatario";
                        _nfModelo5565_Destinatario.NotaFiscalID = _setNFe.NotaFiscalID;
                        _sucesso = _setNFe.Insert_NFModelo5565_Destinatario(_nfModelo5565_Destinatario);
                        if (!_sucesso) return DesfazerNotaAposFalha(etapa);
                    }

                    if (_sucesso && _nfModelo5565_Transporte != null)
                    {
                        etapa = "Insert_NFModelo5565_Transporte";
                        _nfModelo5565_Transporte.NotaFiscalID = _setNFe.NotaFiscalID;
                        _sucesso = _setNFe.Insert_NFModelo5565_Transporte(_nfModelo5565_Transporte);
                        if (!_sucesso) return DesfazerNotaAposFalha(etapa);
                    }

                    if (_sucesso)
                    {
                        // The nature of operation is read from the database, not taken from the
                        // NATOP object, and its Importacao flag chooses between the two item
                        // writers. A null result goes down the regular path.
                        etapa = "Select_NaturezaOperacao";
                        _dtNatureza = new AcessoBanco.Cadastros.NaturezaOperecao(_userBO);
                        _natureza = _dtNatureza.SelectByID(_natop.NaturezaID);

                        if (_natureza?.Importacao == true)
                        {
                            etapa = "SetNFModelo5565_Itens_Importacao";
                            _sucesso = SetNFModelo5565_Itens_Importacao();
                        }
                        else
                        {
                            etapa = "SetNFModelo5565_Itens";
                            _sucesso = SetNFModelo5565_Itens();
                        }

                        if (!_sucesso) return DesfazerNotaAposFalha(etapa);
                    }

                    if (_sucesso)
                    {
                        etapa = "SetNFModelo5565_Totais";
                        _sucesso = SetNFModelo5565_Totais();
                        if (!_sucesso) return DesfazerNotaAposFalha(etapa);
                    }

                    // These four steps return nothing and their inserts are not checked here. Only
                    // an exception thrown inside them reaches the catch block and the delete.
                    etapa = "SetNFModelo5565_Cobranca";
                    SetNFModelo5565_Cobranca();
                    etapa = "SetNFModelo5565_Pagamentos";
                    SetNFModelo5565_Pagamentos();
                    etapa = "SetNFModelo5565_Referenciado_Devolucao";
                    SetNFModelo5565_Referenciado_Devolucao();
                    etapa = "SetNFModelo5565_GrupoAutorizacao";
                    SetNFModelo5565_GrupoAutorizacao();
                    etapa = "SetNFModelo5565_ResponsavelTecnico";
                    // The technical contact step is checked. A false result, including one caught
                    // and converted from an exception inside it, removes the note.
                    _sucesso = SetNFModelo5565_ResponsavelTecnico();
                    if (!_sucesso) return DesfazerNotaAposFalha(etapa);
                    etapa = "SetNFModelo5565_Observacoes_Skipped";
                }

                // Fills the diagnostic only when no earlier step set it, preferring the data
                // layer's LastMessage over the plain "returned false" text.
                if (!_sucesso && string.IsNullOrWhiteSpace(_lastDiagnostic))
                    _lastDiagnostic = string.IsNullOrWhiteSpace(_setNFe.LastMessage)
                        ? etapa + ": returned false"
                        : etapa + ": " + _setNFe.LastMessage;

                return _sucesso;
            }
            catch (Exception ex)
            {
                // Replaces any earlier diagnostic with the step, the exception type and its
                // message. When the import DI step throws, that message already holds the DI
                // diagnostic, so the detail survives.
                _lastDiagnostic = $"{etapa}: {ex.GetType().Name}: {ex.Message}";
                try
                {
                    // The delete runs only when the note carries a non-empty GUID. A failure while
                    // deleting is appended after " | delete: " rather than masking the first
                    // error.
                    if (_nfModelo5565 != null && _nfModelo5565.GUID.HasValue && _nfModelo5565.GUID.Value != Guid.Empty)
                        _setNFe.Delete(_nfModelo5565.GUID.Value, _userBO);
                }
                catch (Exception deleteEx)
                {
                    _lastDiagnostic = _lastDiagnostic + " | delete: " + deleteEx.GetType().Name + ": " + deleteEx.Message;
                }

                return false;
            }
        }

        /// <summary>
        /// Does nothing after a success or when a diagnostic already exists, so the more specific
        /// reason set by a deeper method is kept.
        /// </summary>
        private void EnsureDiagnosticForFailure(string etapa)
        {
            if (_sucesso || !string.IsNullOrWhiteSpace(_lastDiagnostic))
                return;

            _lastDiagnostic = string.IsNullOrWhiteSpace(_setNFe.LastMessage)
                ? etapa + ": returned false"
                : etapa + ": " + _setNFe.LastMessage;
        }

        /// <summary>
        /// Always returns false, so callers can write "return DesfazerNotaAposFalha(etapa)". It
        /// records the reason before the delete, so a delete error is appended to it rather than
        /// standing alone.
        /// </summary>
        private bool DesfazerNotaAposFalha(string etapa)
        {
            EnsureDiagnosticForFailure(etapa);
            try
            {
                if (_nfModelo5565 != null && _nfModelo5565.GUID.HasValue && _nfModelo5565.GUID.Value != Guid.Empty)
                    _setNFe.Delete(_nfModelo5565.GUID.Value, _userBO);
            }
            catch (Exception deleteEx)
            {
                _lastDiagnostic = _lastDiagnostic + " | delete: " + deleteEx.GetType().Name + ": " + deleteEx.Message;
            }

            return false;
        }

        /// <summary>
        /// Ids of zero or less, and ids missing from the map, both give null. Every caller reads
        /// the product through ?. or checks it for null.
        /// </summary>
        private ProdutosModelo5565 GetProduto(long produtoId)
        {
            if (produtoId <= 0)
                return null;

            return _produtos.TryGetValue(produtoId, out ProdutosModelo5565 produto) ? produto : null;
        }

        /// <summary>
        /// Strips a leading "code - " prefix from a description. With codigo "123" and descricao "
        /// 123 - Parafuso" the prefix is "123 - " and the result is "Parafuso". With no match, or a
        /// blank code or description, the original text comes back untouched, including its leading
        /// spaces.
        /// </summary>
        private static string NormalizarDescricaoItem(string codigo, string descricao)
        {
            if (string.IsNullOrWhiteSpace(codigo) || string.IsNullOrWhiteSpace(descricao))
                return descricao;

            string prefixo = codigo.Trim() + " - ";
            string descricaoNormalizada = descricao.TrimStart();

            if (!descricaoNormalizada.StartsWith(prefixo, StringComparison.Ordinal))
                return descricao;

            return descricaoNormalizada.Substring(prefixo.Length);
        }

        /// <summary>
        /// Writes items of an import operation. Taxes come from the item's own bases and rates
        /// through NFModelo5565ImportacaoPolicy instead of CalculaImpostos, and a new item object
        /// is built rather than the input one being inserted. All ICMS, PIS and COFINS CSTs and the
        /// benefit code come from the note's single NATOP.
        /// </summary>
        private bool SetNFModelo5565_Itens_Importacao()
        {
            // Only the approximate-tax list is reset on this path. The import sums never add to
            // it, so it stays empty.
            listDispositivoTribuAprox = new List<DispositivoTribuAprox>();
            bool firstItem = true;

            foreach (NFModelo5565_Itens item in nFModelo5565_Itens)
            {
                // Each item's own Frete, Seguro and Desconto go through itensValor with the list
                // size. The first item receives the rounding remainder and the others the rounded
                // share.
                decimal itens_frete = itensValor(item.Frete, Convert.ToDecimal(nFModelo5565_Itens.Count), firstItem),
                    itens_seguro = itensValor(item.Seguro, Convert.ToDecimal(nFModelo5565_Itens.Count), firstItem),
                    itens_desconto = itensValor(item.Desconto, Convert.ToDecimal(nFModelo5565_Itens.Count), firstItem);

                var produto = GetProduto(item.ProdutoID);
                NATOP natop_item = _natop;

                // Item fields win when filled, and the product record fills the gaps. Origem and
                // CEST are the exceptions, taking the product's value first. CFOP always comes
                // from the loaded nature of operation, and the taxable quantity and unit value
                // copy the commercial ones.
                NFModelo5565_Itens nFModelo5565_Item = new NFModelo5565_Itens()
                {
                    NotaFiscalID = _setNFe.NotaFiscalID,
                    Tipo = "Produto",
                    Origem = produto != null
                    ? produto.Origem
                    : item.Origem,
                    Codigo = string.IsNullOrWhiteSpace(item.Codigo)
                    ? produto?.Codigo
                    : item.Codigo,
                    EAN = string.IsNullOrWhiteSpace(item.EAN)
                    ? produto?.EAN
                    : item.EAN,
                    Descricao = string.IsNullOrWhiteSpace(item.Descricao)
                    ? (produto?.Descricao ?? string.Empty)
                    : item.Descricao,
                    NCM = string.IsNullOrWhiteSpace(item.NCM)
                    ? produto?.NCM
                    : item.NCM,
                    CEST = produto?.CEST ?? item.CEST ?? string.Empty,
                    CFOP = _natureza.Codigo,
                    Unidade = string.IsNullOrWhiteSpace(item.Unidade)
                    ? produto?.Unidade
                    : item.Unidade,
                    Quantidade = item.Quantidade,
                    ValorUnit = item.ValorUnit,
                    ValorTotal = NFModelo5565TotalHelper.CalcularValorProduto(item.Quantidade, item.ValorUnit),
                    EANTrib = string.IsNullOrWhiteSpace(item.EANTrib)
                    ? string.IsNullOrWhiteSpace(item.EAN)
                    ? produto?.EAN
                    : item.EAN
                    : item.EANTrib,
                    UnidadeTrib = string.IsNullOrWhiteSpace(item.UnidadeTrib)
                    ? produto?.Unidade
                    : item.UnidadeTrib,
                    QuantidadeTrib = item.Quantidade,
                    ValorUnitTrib = item.ValorUnit,
                    CompoeTotalNF = item.CompoeTotalNF,
                    Adicao = item.Adicao,
                    InfAdProd = item.InfAdProd,
                    Percentual_IPI_Devolvido = item.Percentual_IPI_Devolvido,
                    Valor_IPI_Devolvido = item.Valor_IPI_Devolvido,
                    Codigo_Beneficio = natop_item.Codigo_Beneficio,
                    Frete = itens_frete,
                    Seguro = itens_seguro,
                    Desconto = itens_desconto,
                    Outro = item.Outro,
                    TotTrib = TotTrib
                };

                string descricaoItem = NormalizarDescricaoItem(nFModelo5565_Item.Codigo, nFModelo5565_Item.Descricao);
                // Descriptions longer than 120 characters are cut to their first 119 characters.
                nFModelo5565_Item.Descricao = descricaoItem.Length > 120 ? descricaoItem.Substring(0, 119) : descricaoItem;

                // A successful insert leaves the new item id in _setNFe.NFItenID, which every tax
                // row below reads.
                if (!_setNFe.Insert_NFModelo5565_Itens(nFModelo5565_Item))
                    return false;
                var item_id = _setNFe.NFItenID;

                // With no item id returned, the item's taxes, DI and totals are skipped, but the
                // loop still moves on to the next item.
                if (item_id > 0)
                {
                    SetNFModelo5565_Itens_IBSCBS(item.Itens_IBSCBS, item_id);
                    SetNFModelo5565_Itens_ICMS_Importacao(natop_item.ICMS_CST, item);

                    // The IPI row is written only when the NATOP marks the operation as subject to
                    // IPI.
                    if (natop_item.IPI_Sujeito)
                    {
                        SetNFModelo5565_itens_IPI_Importacao(natop_item.IPI_CST, item, natop_item.IPI_CodEnquadramento);
                    }

                    SetNFModelo5565_itens_PIS_Importacao(natop_item.PIS_CST, item);
                    SetNFModelo5565_itens_COFINS_Importacao(natop_item.COFINS_CST, item, item_id);
                    SetNFModelo5565_itens_Imposto_Importacao(item);
                    // A DI write failure is raised as an exception carrying the diagnostic.
                    // Inserir catches it, so this failure also ends in the note being deleted.
                    if (!SetNFModelo5565_itens_Declaracao_Importacao(item))
                        throw new InvalidOperationException(_lastDiagnostic);

                    ItensSomaTotais_Importacao(item);

                    // Only products with an ANP code get a fuel row. A failure there returns false
                    // and the caller rolls the note back.
                    if (!string.IsNullOrEmpty(produto?.Codigo_ANP))
                    {
                        if (!SetNFModelo5565_itens_Combustivel(produto))
                        {
                            return false;
                        }
                    }
                }

                firstItem = false;
            }

            // Returns false when the list is empty, so a note with no items stops before totals
            // are written. An item whose insert fails stops the loop and returns false; one whose
            // insert yields no id still counts, and its taxes and totals are skipped.
            return !firstItem;
        }

        /// <summary>
        /// Import ICMS row: base and rate come from the item, the value from the import policy, and
        /// every ST, FCP and relief field is zero. int.Parse throws on a non-numeric CST, and
        /// Inserir catches it.
        /// </summary>
        private void SetNFModelo5565_Itens_ICMS_Importacao(string cstICMS, NFModelo5565_Itens item)
        {
            var nFModelo5565_Itens_ICMS = new NFModelo5565_Itens_ICMS()
            {
                NFItenID = _setNFe.NFItenID,
                NotaFiscalID = _setNFe.NotaFiscalID,
                Tipo = "ICMS",
                CST = int.Parse(cstICMS),
                IVA = 0,
                ReducaoBaseCalculo = 0,
                BaseCalculo = item.BaseIcms,
                Aliquota = item.AliqIcms,
                Valor = NFModelo5565ImportacaoPolicy.CalcularItem(item, _natop.IPI_Sujeito).ValorIcms,
                AliquotaST = 0,
                ReducaoBaseCalculoST = 0,
                BaseCalculoST = 0,
                ValorST = 0,
                AliquotaCreditoSimplesNacional = 0,
                ValorCreditoSimplesNacional = 0,
                ValorBaseCalculoSTRet = 0,
                ValorSTRet = 0,
                ValorBaseCalculoSTRetDest = 0,
                ValorSTRetDest = 0,
                PercReducaoBase = 0,
                PercReducaoBaseST = 0,
                ICMSDeson = 0,
                MotivoDeson = "",
                ValorICMSOperacao = 0,
                PercentualDiferimento = 0,
                ValoICMSDiferido = 0,
                Base_FCP = 0,
                Aliquota_FCP = 0,
                Valor_FCP = 0,
                Base_FCP_ST = 0,
                Aliquota_FCP_ST = 0,
                Valor_FCP_ST = 0,
                Base_FCP_Ret = 0,
                Aliquota_FCP_Ret = 0,
                Valor_FCP_Ret = 0,
            };

            _setNFe.Insert_NFModelo5565_Itens_ICMS(nFModelo5565_Itens_ICMS);
        }

        /// <summary>
        /// The IPI value is computed with the IPI flag fixed to true. This method only runs when
        /// NATOP.IPI_Sujeito is set.
        /// </summary>
        private void SetNFModelo5565_itens_IPI_Importacao(string cstIpi, NFModelo5565_Itens item, string CodEnquadramento)
        {
            var nfModelo5565_itens_IPI = new NFModelo5565_itens_IPI()
            {
                NFItenID = _setNFe.NFItenID,
                NotaFiscalID = _setNFe.NotaFiscalID,
                ClasseEnquadramento = "",
                CNPJProdutor = "",
                CodigoSelo = "",
                QuantidadeSelo = 0,
                CodigoEnquadramento = CodEnquadramento,
                Tipo = "IPI",
                CST = int.Parse(cstIpi),
                BaseCalculo = item.BaseIPI,
                Quantidade = item.Quantidade,
                Valor = NFModelo5565ImportacaoPolicy.CalcularItem(item, true).ValorIpiTotal,
                Aliquota = item.AliqIpi,
            };

            _setNFe.Insert_NFModelo5565_itens_IPI(nfModelo5565_itens_IPI);
        }

        /// <summary>
        /// AliquotaReais repeats the percentage rate here; no per-unit rate is kept on the import
        /// path.
        /// </summary>
        private void SetNFModelo5565_itens_PIS_Importacao(string cstPis, NFModelo5565_Itens item)
        {
            var nfModelo5565_itens_PIS = new NFModelo5565_itens_PIS()
            {
                NFItenID = _setNFe.NFItenID,
                NotaFiscalID = _setNFe.NotaFiscalID,
                Tipo = "PIS",
                CST = int.Parse(cstPis),
                BaseCalculo = item.BaseCalculoPis,
                Quantidade = item.Quantidade,
                Aliquota = item.AliquotaPis,
                AliquotaReais = item.AliquotaPis,
                Valor = NFModelo5565ImportacaoPolicy.CalcularItem(item, _natop.IPI_Sujeito).ValorPis,
            };

            _setNFe.Insert_NFModelo5565_itens_PIS(nfModelo5565_itens_PIS);
        }

        /// <summary>
        /// Takes the item id as an argument, while its sibling methods read _setNFe.NFItenID. Both
        /// hold the same value at the only call.
        /// </summary>
        private void SetNFModelo5565_itens_COFINS_Importacao(string cstCofins, NFModelo5565_Itens item, long idItem)
        {
            var nfModelo5565_itens_COFINS = new NFModelo5565_itens_COFINS()
            {
                NFItenID = idItem,
                NotaFiscalID = _setNFe.NotaFiscalID,
                Tipo = "COFINS",
                CST = int.Parse(cstCofins),
                BaseCalculo = item.BaseCalculoCofins,
                Quantidade = item.Quantidade,
                Aliquota = item.AliquotaCofins,
                AliquotaReais = item.AliquotaCofins,
                Valor = NFModelo5565ImportacaoPolicy.CalcularItem(item, _natop.IPI_Sujeito).ValorCofins,
            };

            _setNFe.Insert_NFModelo5565_itens_COFINS(nfModelo5565_itens_COFINS);
        }

        /// <summary>
        /// The import duty row stores the item's customs expenses and IOF next to the base, rate
        /// and computed duty value.
        /// </summary>
        private void SetNFModelo5565_itens_Imposto_Importacao(NFModelo5565_Itens item)
        {
            var nfModelo5565_itens_Imposto_Importacao = new NFModelo5565_itens_Imposto_Importacao()
            {
                NFItenID = _setNFe.NFItenID,
                NotaFiscalID = _setNFe.NotaFiscalID,
                Tipo = "II",
                BaseCalculo = item.BaseCalculoII,
                Valor = NFModelo5565ImportacaoPolicy.CalcularItem(item, _natop.IPI_Sujeito).ValorII,
                Aliquota = item.AliquotaII,
                DespesaAduaneira = item.DespesaAduaneira,
                IOF = item.IOF_II,
            };
            _setNFe.Insert_NFModelo5565_itens_Imposto_Importacao(nfModelo5565_itens_Imposto_Importacao);
        }

        /// <summary>
        /// The policy builds the DI/DUImp row for this item from the shared import declaration. On
        /// failure the diagnostic names the item id and the data layer's message.
        /// </summary>
        private bool SetNFModelo5565_itens_Declaracao_Importacao(NFModelo5565_Itens item)
        {
            var declaracaoImportacao = NFModelo5565ImportacaoPolicy.CriarDeclaracaoPorItem(
                _nFModelo5565_Itens_di,
                _setNFe.NotaFiscalID,
                _setNFe.NFItenID);

            if (_setNFe.Insert_NFModelo5565_itens_Declaracao_Importacao(declaracaoImportacao))
                return true;

            _lastDiagnostic = $"Falha ao gravar a DI/DUImp do item {declaracaoImportacao.NFItenID}: {_setNFe.LastMessage}";
            return false;
        }

        /// <summary>
        /// Import totals: ST, FCP and approximate-tax totals add zero. The note total grows by each
        /// item's ICMS base, not by product value plus charges, and SetNFModelo5565_Totais uses
        /// that sum directly for import operations.
        /// </summary>
        private void ItensSomaTotais_Importacao(NFModelo5565_Itens item)
        {
            _valortotalprodutos += NFModelo5565TotalHelper.CalcularValorProduto(item.Quantidade, item.ValorUnit);
            _basecalculoicms += item.BaseIcms;
            _valoricms += NFModelo5565ImportacaoPolicy.CalcularItem(item, _natop.IPI_Sujeito).ValorIcms;
            _basecalculoicmsST += 0;
            _valoricmsST += 0;
            _valoripi += NFModelo5565ImportacaoPolicy.CalcularItem(item, true).ValorIpiTotal;
            _valorpis += NFModelo5565ImportacaoPolicy.CalcularItem(item, _natop.IPI_Sujeito).ValorPis;
            _valorcofins += NFModelo5565ImportacaoPolicy.CalcularItem(item, _natop.IPI_Sujeito).ValorCofins;
            _valorii += NFModelo5565ImportacaoPolicy.CalcularItem(item, _natop.IPI_Sujeito).ValorII;
            _tottrib += 0;

            _valor_total_nota += item.BaseIcms;
            _valor_fcp += 0;
            _valor_fcp_st += 0;
            _valor_fcp_ret += 0;
            _valor_IPI_Devolvido += item.Valor_IPI_Devolvido;
        }

        /// <summary>
        /// Returns true without inserting when the emitter's UF does not require a technical
        /// contact. Without a configuration the company's own contact is used. When the helper
        /// returns a record whose NotaFiscalID is zero or less, nothing is inserted and the step
        /// still counts as a success.
        /// </summary>
        private bool SetNFModelo5565_ResponsavelTecnico()
        {
            try
            {
                if (!ResponsavelTecnicoHelper.UfExigeResponsavelTecnico(_empresa?.UF))
                    return true;

                bool useOwn = _configNF55?.ResponsavelTecnicoProprio55 ?? true;
                var responsavel = ResponsavelTecnicoHelper.Criar(_setNFe.NotaFiscalID, _empresa, useOwn);
                return responsavel.NotaFiscalID <= 0 || _setNFe.Insert_NFModelo5565_ResponsavelTecnico(responsavel);
            }
            catch (Exception ex)
            {
                SetLastDiagnostic("SetNFModelo5565_ResponsavelTecnico", ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// One entry per ICMS CST, collecting single-phase fuel quantities, values and the note
        /// text that ItensSomaTotais builds for them.
        /// </summary>
        class ObsTribMono
        {
            public string Cst { get; set; }
            public string Texto { get; set; }
            public decimal Valor { get; set; }
            public decimal Aliq { get; set; }
            public decimal Qtd_Tributado { get; set; }
            public decimal Aliq_Icms_Reten { get; set; }
            public decimal Valor_Icms_Reten { get; set; }
            public decimal Qtd_Tributado_Reten { get; set; }
        }
        /// <summary>
        /// Merges the single-phase texts and the approximate-tax entries with a value above zero
        /// into the note's complementary information. The column is updated only when the trimmed
        /// result differs from the original under an ordinal comparison, and a failed update throws
        /// with the data layer's message.
        /// </summary>
        private void SetNFModelo5565_Observacoes()
        {
            var tributosMonofasicos = listObservacaoTribMono?
                .Where(obs => !string.IsNullOrWhiteSpace(obs.Texto))
                .Select(obs => new InformacaoTributoMonofasico(obs.Texto));
            var tributosAproximados = listDispositivoTribuAprox?
                .Where(trib => trib != null && trib.Valor > 0)
                .Select(trib => new InformacaoTributoAproximado(trib.Texto, trib.Aliq, trib.Valor));

            string infoOriginal = _nfModelo5565.Info_ContribuINTe;
            string infoComplementar = InformacoesComplementaresBuilder.Build(infoOriginal, tributosMonofasicos, tributosAproximados);

            if (!string.Equals(infoOriginal?.Trim(), infoComplementar?.Trim(), StringComparison.Ordinal))
            {
                _nfModelo5565.Info_ContribuINTe = infoComplementar;

                var _conn = new Connection();
                _conn.ComandoSQL.CommandType = CommandType.Text;
                _conn.ComandoSQL.CommandText = @"
                    UPDATE NFModelo5565
                    SET Info_ContribuINTe = @Info_ContribuINTe
                    WHERE NotaFiscalID = @NotaFiscalID";
                // A null result is sent as DBNull so the parameter still carries a value.
                _conn.ComandoSQL.Parameters.Add(new SqlParameter("@Info_ContribuINTe", (object)infoComplementar ?? DBNull.Value));
                _conn.ComandoSQL.Parameters.Add(new SqlParameter("@NotaFiscalID", _setNFe.NotaFiscalID));

                var retorno = _conn.ExecutaComando(false);
                if (!retorno.Success)
                {
                    throw new Exception(retorno.Mensagem);
                }
            }
        }

        /// <summary>
        /// Loads the company's authorization groups, adds the BA default when needed, and writes
        /// one row per group. Insert results are not checked.
        /// </summary>
        private void SetNFModelo5565_GrupoAutorizacao()
        {
            AcessoBanco.Configuracoes.ConfiguracoesNF55GrupoAutorizacao _setGrupoAutorizacao = new AcessoBanco.Configuracoes.ConfiguracoesNF55GrupoAutorizacao(_userBO);
            List<ConfiguracoesNF55GrupoAutorizacao> _grupoAutorizacao = _setGrupoAutorizacao.SelectByEmpresaID(_empresa.EmpresaID);

            foreach (ConfiguracoesNF55GrupoAutorizacao item in ResolverGruposAutorizacao(_empresa.UF, _grupoAutorizacao))
            {
                NFModelo5565_GrupoAutorizacao _nfModelo5565_GrupoAutorizacao = new NFModelo5565_GrupoAutorizacao();
                _nfModelo5565_GrupoAutorizacao.NotaFiscalID = _setNFe.NotaFiscalID;
                _nfModelo5565_GrupoAutorizacao.Nome = item.Nome;
                _nfModelo5565_GrupoAutorizacao.TipoEmpresa = NormalizarTipoEmpresaGrupoAutorizacao(item.TipoEmpresa);
                _nfModelo5565_GrupoAutorizacao.CNPJCPF = item.CNPJCPF;

                _setNFe.Insert_NFModelo5565_GrupoAutorizacao(_nfModelo5565_GrupoAutorizacao);
            }
        }

        /// <summary>
        /// Null entries are dropped. Only when nothing is left and the emitter UF is BA (trimmed,
        /// any case) is the fixed default group added, so a configured list is never extended. A
        /// null input is treated as an empty list.
        /// </summary>
        internal static List<ConfiguracoesNF55GrupoAutorizacao> ResolverGruposAutorizacao(
            string ufEmitente,
            IEnumerable<ConfiguracoesNF55GrupoAutorizacao> configuracoes)
        {
            List<ConfiguracoesNF55GrupoAutorizacao> grupos =
                configuracoes?.Where(item => item != null).ToList()
                ?? new List<ConfiguracoesNF55GrupoAutorizacao>();

            if (grupos.Count == 0 && string.Equals(ufEmitente?.Trim(), "BA", StringComparison.OrdinalIgnoreCase))
            {
                grupos.Add(new ConfiguracoesNF55GrupoAutorizacao
                {
                    Nome = NomeGrupoAutorizacaoSefazBahia,
                    TipoEmpresa = "J",
                    CNPJCPF = CnpjGrupoAutorizacaoSefazBahia
                });
            }

            return grupos;
        }

        /// <summary>
        /// Maps free text to 'F' or 'J': " f" gives 'F'; "Juridica", "X" and blank text give 'J'.
        /// </summary>
        private static char NormalizarTipoEmpresaGrupoAutorizacao(string tipoEmpresa)
        {
            if (string.IsNullOrWhiteSpace(tipoEmpresa))
                return 'J';

            return tipoEmpresa.Trim().ToUpperInvariant()[0] == 'F' ? 'F' : 'J';
        }

        /// <summary>
        /// Copies the new note id into each referenced note and inserts it. A null or empty list
        /// does nothing.
        /// </summary>
        private void SetNFModelo5565_Referenciado_Devolucao()
        {
            if (_nfModelo5565_Referenciados != null)
            {
                if (_nfModelo5565_Referenciados.Count > 0)
                {
                    foreach (NFModelo5565_Referenciado item in _nfModelo5565_Referenciados)
                    {
                        item.NotaFiscalID = _setNFe.NotaFiscalID;
                        _setNFe.Insert_NFModelo5565_Referenciado(item);
                    }
                }
            }
        }

        /// <summary>
        /// Writes regular items. CalculaImpostos computes each item's taxes, and the results are
        /// written back onto the input item before it is inserted, followed by one row per tax.
        /// Everything is added into the note accumulators.
        /// </summary>
        private bool SetNFModelo5565_Itens()
        {
            listDispositivoTribuAprox = new List<DispositivoTribuAprox>();
            listObservacaoTribMono = new List<ObsTribMono>();
            bool firstItem = true;
            // Defaults used when no person record is given: UF SP, a final consumer, IE "Isento"
            // and no IE indicator.
            string UFCliente = "SP";
            var consumidorFinal = true;
            string _IERG = "Isento";
            int? ind_ie_dest = null;

            if (_pessoa != null)
            {
                UFCliente = _pessoa.UF;
                consumidorFinal = _pessoa.TipoEmpresa.ToString().ToUpper().Equals("F");
                _IERG = _pessoa.IERG;
                ind_ie_dest = _pessoa.IndicadorIE;
            }

            bool destinatarioIcmsContribuinte = false;
            // Without an IE indicator, the recipient counts as an ICMS taxpayer only when it is
            // not foreign (EX), its IE text holds no "isent" and is not blank, it is not a person
            // of type F, and the note is not flagged as a final-consumer sale. For example, IE
            // "123456", type J and a non-final-consumer note give true.
            if (!ind_ie_dest.HasValue)
            {
                if (UFCliente == "EX")
                    destinatarioIcmsContribuinte = false;
                else if (_IERG.ToLower().Contains("isent"))
                    destinatarioIcmsContribuinte = false;
                else if (_IERG == "" || consumidorFinal)
                {
                    if (_nfModelo5565.ConsumidorFinal)
                        destinatarioIcmsContribuinte = false;
                    else
                        destinatarioIcmsContribuinte = false;
                }
                else
                {
                    if (_nfModelo5565.ConsumidorFinal)
                        destinatarioIcmsContribuinte = false;
                    else
                        destinatarioIcmsContribuinte = true;
                }
            }
            else
            {
                // An IE indicator, when present, decides alone: only the value 1 counts as a
                // taxpayer.
                destinatarioIcmsContribuinte = ind_ie_dest == 1;
            }

            foreach (NFModelo5565_Itens item in nFModelo5565_Itens)
            {
                // The note's freight, insurance, other expenses and discount are split by the size
                // of the note's NotaFiscalItem collection. With a freight of 10.00 over 3 items,
                // the first gets 3.34 and the others 3.33.
                decimal itens_frete = itensValor(_nfModelo5565.Frete, Convert.ToDecimal(_nfModelo5565.NotaFiscalItem.Count), firstItem),
                    itens_seguro = itensValor(_nfModelo5565.Seguro, Convert.ToDecimal(_nfModelo5565.NotaFiscalItem.Count), firstItem),
                    itens_despesas = itensValor(_nfModelo5565.OUTRO, Convert.ToDecimal(_nfModelo5565.NotaFiscalItem.Count), firstItem),
                    itens_desconto = itensValor(_nfModelo5565.Desconto, Convert.ToDecimal(_nfModelo5565.NotaFiscalItem.Count), firstItem);
                var produto = GetProduto(item.ProdutoID);

                // Receives the item, the NATOP, both UFs, the final-consumer flag, the recipient's
                // person type and IE, the taxpayer decision and the destination municipality code
                // as invariant text. A missing person counts as type F.
                CalculaImpostos impostos = new CalculaImpostos(item.ProdutoID,
                                                               item.Quantidade,
                                                               item.ValorUnit,
                                                               _natop.NATOPID,
                                                               _nfModelo5565_Destinatario.UF,
                                                               _nfModelo5565_Emitente.UF,
                                                               _nfModelo5565.ConsumidorFinal,
                                                               _pessoa?.TipoEmpresa.Equals("F") ?? true,
                                                               _IERG,
                                                               item.CompoeTotalNF,
                                                               destinatarioIcmsContribuinte,
                                                               _userBO,
                                                               produto,
                                                               _natop,
                                                               _nfModelo5565_Destinatario.Codigo_Mun.ToString(CultureInfo.InvariantCulture))
                {
                    DataEmissao = _nfModelo5565.DataEmissao,
                    Simples = SistemaTributacaoPolicy.EhSimplesNacional(_empresa.SistTributacao),
                    Frete = itens_frete,
                    Seguro = itens_seguro,
                    Despesas = itens_despesas,
                    Desconto = itens_desconto
                };

                // Calc must run before any of its results are read below.
                impostos.Calc();

                // The item takes the calculator's possibly adjusted charge shares and the
                // approximate tax, and its total is recomputed from quantity and unit price, so
                // caller-set values are replaced.
                item.Frete = impostos.Frete;
                item.Seguro = impostos.Seguro;
                item.Desconto = impostos.Desconto;
                item.Outro = impostos.Despesas;
                item.TotTrib = impostos.TotTrib;
                item.ValorTotal = NFModelo5565TotalHelper.CalcularValorProduto(item.Quantidade, item.ValorUnit);
                item.NotaFiscalID = _setNFe.NotaFiscalID;
                item.Descricao = NormalizarDescricaoItem(item.Codigo, item.Descricao);

                // A failed item insert returns false at once. The rows already written for earlier
                // items stay until Inserir deletes the note.
                _sucesso = _setNFe.Insert_NFModelo5565_Itens(item);
                if (!_sucesso)
                    return false;
                if (_sucesso && _setNFe.NFItenID != 0)
                {
                    SetNFModelo5565_Itens_IBSCBS(item.Itens_IBSCBS, _setNFe.NFItenID);
                    SetNFModelo5565_Itens_ICMS(_natop.ICMS_CST, impostos, _setNFe.NFItenID, _setNFe.NotaFiscalID);

                    // The interstate row is written only when the calculator produced one and the
                    // recipient's IE indicator is not 1. A missing indicator therefore still
                    // writes it.
                    if (impostos.Icms_InterEstadual != null)
                    {
                        if (ind_ie_dest != 1)
                            SetNFModelo5565_Itens_ICMS_InterEstaduais(impostos, _setNFe.NFItenID);
                    }

                    if (!impostos.NaoSujeitoaIPI)
                    {
                        SetNFModelo5565_itens_IPI(_natop.IPI_CST, impostos, _setNFe.NFItenID, _setNFe.NotaFiscalID);
                    }

                    SetNFModelo5565_itens_PIS(_natop.PIS_CST, impostos, _setNFe.NFItenID, _setNFe.NotaFiscalID);
                    SetNFModelo5565_itens_COFINS(_natop.COFINS_CST, impostos, _setNFe.NFItenID, _setNFe.NotaFiscalID);

                    // The calculated IBS/CBS row is used only when the item brought no usable
                    // block of its own, so an item never gets both. A failed insert here stops the
                    // item loop.
                    if (!TemDadosIBSCBS(item.Itens_IBSCBS))
                    {
                        if (!SetNFModelo5565_Itens_RTC(impostos, _setNFe.NFItenID))
                            return false;
                    }

                    // Runs after the tax rows so the totals reflect the same calculator results.
                    ItensSomaTotais(impostos, item);

                    if (!string.IsNullOrEmpty(produto?.Codigo_ANP))
                    {
                        if (!SetNFModelo5565_itens_Combustivel(produto))
                        {
                            return false;
                        }
                    }
                }
                firstItem = false;
            }

            // Same rule as the import path: an empty item list returns false. An item whose insert
            // fails stops the loop and returns false.
            return !firstItem;
        }

        /// <summary>
        /// Billing installments get the new note id and are inserted one by one. A null or empty
        /// list is skipped.
        /// </summary>
        private void SetNFModelo5565_Cobranca()
        {
            if (_duplicatas != null)
            {
                if (_duplicatas.Count > 0)
                {
                    foreach (NFModelo5565_Cobranca item in _duplicatas)
                    {
                        item.NotaFiscalID = _setNFe.NotaFiscalID;
                        _setNFe.Insert_NFModelo5565_Cobranca(item);
                    }
                }
            }
        }

        /// <summary>
        /// Payments follow the same pattern as billing and are inserted one by one without checking
        /// the result.
        /// </summary>
        private void SetNFModelo5565_Pagamentos()
        {
            if (_pagamentos != null)
            {
                if (_pagamentos.Count > 0)
                {
                    foreach (NFModelo5565_Pagamentos item in _pagamentos)
                    {
                        item.NotaFiscalID = _setNFe.NotaFiscalID;
                        _setNFe.Insert_NFModelo5565_Pagamentos(item);
                    }
                }
            }
        }

        /// <summary>
        /// Builds the note totals from the accumulators. Freight, insurance, discount and other
        /// come straight from the note header, and all ISSQN and retention fields are zero. For
        /// import operations the total is the summed ICMS bases; otherwise NFModelo5565TotalHelper
        /// combines the summed total with IPI, ST, FCP-ST, returned IPI and the note's purpose.
        /// </summary>
        private bool SetNFModelo5565_Totais()
        {
            NFModelo5565_Totais nfModelo5565_Totais = new NFModelo5565_Totais()
            {
                NotaFiscalID = _setNFe.NotaFiscalID,

                // Base e Valor do ICMS
                BaseCalculo_ICMS = _basecalculoicms,
                Valor_ICMS = _valoricms,

                // Base e Valor do ICMS Substituição Tributária
                BaseCalculo_ICMSST = _basecalculoicmsST,
                Valor_ICMSST = _valoricmsST,

                // Valor Total dos Produtos
                Total_Prod_Serv = ValorTotalProdutos,

                Frete = _nfModelo5565.Frete,
                Seguro = _nfModelo5565.Seguro,
                Desconto = _nfModelo5565.Desconto,
                OUTRO = _nfModelo5565.OUTRO,

                // Valores totais de II, IPI, PIS e COFINS
                II = _valorii,
                IPI = _valoripi,
                PIS = _valorpis,
                COFINS = _valorcofins,

                // Valores Monofasicos
                Qtd_Tributada_BC_Mono = Qtd_Tributada_BC_Mono,
                Valor_Tributado_BC_Mono = Valor_Tributado_BC_Mono,

                Qtd_Tributada_BC_Mono_Reten = Qtd_Tributada_BC_Mono_Reten,
                Valor_Tributado_BC_Mono_Reten = Valor_Tributado_BC_Mono_Reten,

                Qtd_Tributada_BC_Mono_Retido = Qtd_Tributada_BC_Mono_Retido,
                Valor_Tributado_BC_Mono_Retido = Valor_Tributado_BC_Mono_Retido,

                Total_NF = _natureza?.Importacao == true
                    ? _valor_total_nota
                    : NFModelo5565TotalHelper.CalcularTotalNF(
                        _valor_total_nota,
                        _valoripi,
                        _valoricmsST,
                        _valor_fcp_st,
                        _valor_IPI_Devolvido,
                        _nfModelo5565.Finalidade),

                TotTrib = _tottrib,

                Valor_FCP = _valor_fcp,
                Valor_FCP_ST = _valor_fcp_st,
                Valor_FCP_Ret = _valor_fcp_ret,

                Valor_IPI_Devolvido = _valor_IPI_Devolvido,

                TOT_Valor_ICMS_FCP_UF_Destino = _tot_valor_icms_FCP_uf_destino,
                TOT_Valor_ICMS_UF_Destino = _tot_valor_icms_uf_destino,
                TOT_Valor_ICMS_UF_Remetente = _tot_valor_icms_uf_remetente,

                Total_Servico = 0,
                Base_Calculo_ISSQN = 0,
                Valor_ISSQN = 0,
                PIS_ISSQN = 0,
                COFINS_ISSQN = 0,
                Data_Prestacao_ISSQN = null,
                Deducao_ISSQN = 0,
                Outro_ISSQN = 0,
                Descincond_ISSQN = 0,
                Desccond_ISSQN = 0,
                Issret_ISSQN = 0,
                Regtrib_ISSQN = "",

                PIS_Retencao = 0,
                COFINS_Retencao = 0,
                CSLL_Retencao = 0,
                Base_IRRF_Retencao = 0,
                IRRF_Retencao = 0,
                Base_INSS_Retencao = 0,
                INSS_Retencao = 0

            };

            // The IBS/CBS totals insert runs only after the main totals succeed, and its result
            // becomes the method's result.
            bool inseriu = _setNFe.Insert_NFModelo5565_Totais(nfModelo5565_Totais);
            if (inseriu && !DeveOmitirIbsCbs() && _notaTemItensIBSCBSCalculado)
            {
                NFModelo5565_Totais_IBSCBS totaisIBSCBS = BuildTotaisIBSCBSCalculado();
                inseriu = _setNFe.Insert_NFModelo5565_Totais_IBSCBS(totaisIBSCBS);
            }
            else if (inseriu && !DeveOmitirIbsCbs() && _notaTemItensIBSCBS && _nfModelo5565.Totais_IBSCBS != null)
            {
                // Item-supplied totals take the new note id, and a CadastroID of 0 is replaced by
                // ResolveIbsCbsCadastroID before the insert.
                _nfModelo5565.Totais_IBSCBS.NotaFiscalID = _setNFe.NotaFiscalID;
                if (_nfModelo5565.Totais_IBSCBS.CadastroID == 0)
                    _nfModelo5565.Totais_IBSCBS.CadastroID = ResolveIbsCbsCadastroID();

                inseriu = _setNFe.Insert_NFModelo5565_Totais_IBSCBS(_nfModelo5565.Totais_IBSCBS);
            }

            return inseriu;
        }

        /// <summary>
        /// Public access to the accumulators. They start at zero and each item adds to them, so any
        /// value set before Inserir is carried into the totals.
        /// </summary>
        public decimal ValorTotalProdutos { get => _valortotalprodutos; set => _valortotalprodutos = value; }
        public decimal BaseCalculoIcms { get => _basecalculoicms; set => _basecalculoicms = value; }
        public decimal Valoricms { get => _valoricms; set => _valoricms = value; }
        public decimal BaseCalculoIcmsST { get => _basecalculoicmsST; set => _basecalculoicmsST = value; }
        public decimal ValoricmsST { get => _valoricmsST; set => _valoricmsST = value; }

        public decimal TotTrib { get => _tottrib; set => _tottrib = value; }
        public decimal ValorIpi { get => _valoripi; set => _valoripi = value; }
        public decimal ValorPis { get => _valorpis; set => _valorpis = value; }
        public decimal ValorCofins { get => _valorcofins; set => _valorcofins = value; }
        public decimal ValorII { get => _valorii; set => _valorii = value; }
        public decimal ValorISSQN { get => _valorissqn; set => _valorissqn = value; }

        /// <summary>
        /// Note-level accumulators filled by the item sum methods and the interstate ICMS writer,
        /// then read once by SetNFModelo5565_Totais.
        /// </summary>
        private decimal _valortotalprodutos, _basecalculoicms, _valoricms, _basecalculoicmsST, _valoricmsST,
            _tottrib, _valoripi, _valorpis, _valorcofins, _valorii, _valorissqn,
            _tot_valor_icms_uf_destino, _tot_valor_icms_uf_remetente, _tot_valor_icms_FCP_uf_destino, _valor_total_nota, _valor_fcp, _valor_fcp_st, _valor_fcp_ret,
            _valor_IPI_Devolvido, _qtd_Tributada_BC_Mono, _valor_Tributado_BC_Mono, _qtd_Tributada_BC_Mono_Reten,
            _valor_Tributado_BC_Mono_Reten, _qtd_Tributada_BC_Mono_Retido, _valor_Tributado_BC_Mono_Retido;

        public decimal Tot_Valor_ICMS_UF_destino { get => _tot_valor_icms_uf_destino; set => _tot_valor_icms_uf_destino = value; }
        public decimal Tot_Valor_ICMS_UF_remetente { get => _tot_valor_icms_uf_remetente; set => _tot_valor_icms_uf_remetente = value; }
        public decimal Tot_Valor_ICMS_FCP_UF_Destino { get => _tot_valor_icms_FCP_uf_destino; set => _tot_valor_icms_FCP_uf_destino = value; }

        public decimal Valor_Total_Nota { get => _valor_total_nota; set => _valor_total_nota = value; }
        public decimal Valor_FCP { get => _valor_fcp; set => _valor_fcp = value; }
        public decimal Valor_FCP_ST { get => _valor_fcp_st; set => _valor_fcp_st = value; }
        public decimal Valor_FCP_Ret { get => _valor_fcp_ret; set => _valor_fcp_ret = value; }

        public decimal Valor_IPI_Devolvido { get => _valor_IPI_Devolvido; set => _valor_IPI_Devolvido = value; }

        public decimal Qtd_Tributada_BC_Mono { get => _qtd_Tributada_BC_Mono; set => _qtd_Tributada_BC_Mono = value; }
        public decimal Valor_Tributado_BC_Mono { get => _valor_Tributado_BC_Mono; set => _valor_Tributado_BC_Mono = value; }
        public decimal Qtd_Tributada_BC_Mono_Reten { get => _qtd_Tributada_BC_Mono_Reten; set => _qtd_Tributada_BC_Mono_Reten = value; }
        public decimal Valor_Tributado_BC_Mono_Reten { get => _valor_Tributado_BC_Mono_Reten; set => _valor_Tributado_BC_Mono_Reten = value; }
        public decimal Qtd_Tributada_BC_Mono_Retido { get => _qtd_Tributada_BC_Mono_Retido; set => _qtd_Tributada_BC_Mono_Retido = value; }
        public decimal Valor_Tributado_BC_Mono_Retido { get => _valor_Tributado_BC_Mono_Retido; set => _valor_Tributado_BC_Mono_Retido = value; }

        /// <summary>
        /// Returns false only when the calculated IBS/CBS insert fails. The IBS/CBS sums grow only
        /// for rows that were actually inserted.
        /// </summary>
        private bool SetNFModelo5565_Itens_RTC(
            CalculaImpostos calc,
            long idItem)
        {
            bool inseriu;
            if (!SetNFModelo5565_Itens_IBSCBS(calc, idItem, out inseriu))
                return false;

            if (inseriu)
                ItensSomaTotais_RTC(calc);

            return true;
        }

        /// <summary>
        /// Returns true with inseriu false when IBS/CBS must be omitted, when the calculator has no
        /// IBS/CBS data, or when its CST or classification is blank. In those cases the item simply
        /// gets no row.
        /// </summary>
        private bool SetNFModelo5565_Itens_IBSCBS(
            CalculaImpostos calc,
            long idItem,
            out bool inseriu)
        {
            inseriu = false;

            if (DeveOmitirIbsCbs())
                return true;

            if (calc?.IBSCBS == null || !calc.IBSCBS.Possui)
                return true;

            if (string.IsNullOrWhiteSpace(calc.IBSCBS.CST) ||
                string.IsNullOrWhiteSpace(calc.IBSCBS.ClassificacaoTributaria))
                return true;

            var rtc = calc.IBSCBS;

            // Copies every calculated IBS/CBS field into a new row, with CST and classification
            // trimmed and CadastroID taken from ResolveIbsCbsCadastroID.
            var itemiIBS = new NFModelo5565_Itens_IBSCBS
            {
                NFItenID        = idItem,
                NotaFiscalID    = _setNFe.NotaFiscalID,
                CadastroID      = ResolveIbsCbsCadastroID(),

                CST                 = rtc.CST.Trim(),
                ClassificacaoTributaria = rtc.ClassificacaoTributaria.Trim(),
                IndicadorDoacao     = rtc.IndicadorDoacao,
                BaseCalculo         = rtc.BaseCalculo,

                ValorIBS            = rtc.ValorIBS,
                AliqIBSUF           = rtc.AliqIBSUF,
                ValorIBSUF          = rtc.ValorIBSUF,
                IBSUF_Dif           = rtc.IBSUF_Dif,
                IBSUF_PercDif       = rtc.IBSUF_PercDif,
                IBSUF_Dev           = rtc.IBSUF_Dev,
                IBSUF_PercRed       = rtc.IBSUF_PercRed,

                AliqIBSMun          = rtc.AliqIBSMun,
                ValorIBSMun         = rtc.ValorIBSMun,
                IBSMun_Dif          = rtc.IBSMun_Dif,
                IBSMun_PercDif      = rtc.IBSMun_PercDif,
                IBSMun_Dev          = rtc.IBSMun_Dev,
                IBSMun_PercRed      = rtc.IBSMun_PercRed,

                AliqCBS             = rtc.AliqCBS,
                ValorCBS            = rtc.ValorCBS,
                CBS_Dif             = rtc.CBS_Dif,
                CBS_PercDif         = rtc.CBS_PercDif,
                CBS_Dev             = rtc.CBS_Dev,
                CBS_PercRed         = rtc.CBS_PercRed,

                IBS_Estorno         = rtc.IBS_Estorno,
                CBS_Estorno         = rtc.CBS_Estorno,

                Mono_Qtd            = rtc.Mono_Qtd,
                Mono_AdRemIBS       = rtc.Mono_AdRemIBS,
                Mono_AdRemCBS       = rtc.Mono_AdRemCBS,
                Mono_ValorIBS       = rtc.Mono_ValorIBS,
                Mono_ValorCBS       = rtc.Mono_ValorCBS,
                MonoReten_Qtd       = rtc.MonoReten_Qtd,
                MonoReten_AdRemIBS  = rtc.MonoReten_AdRemIBS,
                MonoReten_ValorIBS  = rtc.MonoReten_ValorIBS,
                MonoReten_AdRemCBS  = rtc.MonoReten_AdRemCBS,
                MonoReten_ValorCBS  = rtc.MonoReten_ValorCBS,
                MonoRet_Qtd         = rtc.MonoRet_Qtd,
                MonoRet_AdRemIBS    = rtc.MonoRet_AdRemIBS,
                MonoRet_ValorIBS    = rtc.MonoRet_ValorIBS,
                MonoRet_AdRemCBS    = rtc.MonoRet_AdRemCBS,
                MonoRet_ValorCBS    = rtc.MonoRet_ValorCBS,
                MonoDif_PercIBS     = rtc.MonoDif_PercIBS,
                MonoDif_ValorIBS    = rtc.MonoDif_ValorIBS,
                MonoDif_PercCBS     = rtc.MonoDif_PercCBS,
                MonoDif_ValorCBS    = rtc.MonoDif_ValorCBS,
                Mono_TotIBSMonoItem = rtc.Mono_TotIBSMonoItem,
                Mono_TotCBSMonoItem = rtc.Mono_TotCBSMonoItem,

                TransfCred_ValorIBS  = rtc.TransfCred_ValorIBS,
                TransfCred_ValorCBS = rtc.TransfCred_ValorCBS,

                AjusteCompet_CompetApur = rtc.AjusteCompet_CompetApur,
                AjusteCompet_ValorIBS  = rtc.AjusteCompet_ValorIBS,
                AjusteCompet_ValorCBS  = rtc.AjusteCompet_ValorCBS,

                TribCompraGov_AliqIBSUF    = rtc.TribCompraGov_AliqIBSUF,
                TribCompraGov_ValorIBSUF   = rtc.TribCompraGov_ValorIBSUF,
                TribCompraGov_AliqIBSMun   = rtc.TribCompraGov_AliqIBSMun,
                TribCompraGov_ValorIBSMun  = rtc.TribCompraGov_ValorIBSMun,
                TribCompraGov_AliqCBS      = rtc.TribCompraGov_AliqCBS,
                TribCompraGov_ValorCBS     = rtc.TribCompraGov_ValorCBS,

                TribReg_CSTReg                 = rtc.TribReg_CSTReg,
                TribReg_ClassificacaoTributariaReg = rtc.TribReg_ClassificacaoTributariaReg,
                TribReg_AliqEfetUF             = rtc.TribReg_AliqEfetUF,
                TribReg_ValorUF                = rtc.TribReg_ValorUF,
                TribReg_AliqEfetMun            = rtc.TribReg_AliqEfetMun,
                TribReg_ValorMun               = rtc.TribReg_ValorMun,
                TribReg_AliqEfetCBS            = rtc.TribReg_AliqEfetCBS,
                TribReg_ValorCBS               = rtc.TribReg_ValorCBS,

                CredPres_Base        = rtc.CredPres_Base,
                CredPres_Codigo      = rtc.CredPres_Codigo,
                CredPres_IBS         = rtc.CredPres_IBS,
                CredPres_PercIBS     = rtc.CredPres_PercIBS,
                CredPres_IBS_CondSus = rtc.CredPres_IBS_CondSus,
                CredPres_CBS         = rtc.CredPres_CBS,
                CredPres_PercCBS     = rtc.CredPres_PercCBS,
                CredPres_CBS_CondSus = rtc.CredPres_CBS_CondSus,

                CredPresZFM_CompetApur = rtc.CredPresZFM_CompetApur,
                CredPresZFM_Tipo       = rtc.CredPresZFM_Tipo,
                CredPresZFM_Valor      = rtc.CredPresZFM_Valor,
            };

            // The diagnostic uses the data layer's last message under the step "itens-ibs-cbs".
            if (!_setNFe.Insert_NFModelo5565_Itens_IBSCBS(itemiIBS))
            {
                SetLastDiagnostic("itens-ibs-cbs");
                return false;
            }

            // Both flags are set, so the totals step will prefer sums built from calculated rows.
            inseriu = true;
            _notaTemItensIBSCBS = true;
            _notaTemItensIBSCBSCalculado = true;

            return true;
        }

        /// <summary>
        /// Adds one item's calculated IBS/CBS amounts to the _rtc totals. It returns without change
        /// when the calculator has no IBS/CBS data.
        /// </summary>
        private void ItensSomaTotais_RTC(CalculaImpostos calc)
        {
            if (calc?.IBSCBS == null || !calc.IBSCBS.Possui)
                return;

            var rtc = calc.IBSCBS;
            _rtcBaseIBSCBS += rtc.BaseCalculo;
            _rtcValorIBSUF += rtc.ValorIBSUF;
            _rtcValorIBSMun += rtc.ValorIBSMun;
            // The total IBS sums the UF and municipal parts separately from ValorIBS, which is
            // taken as the calculator reports it. With UF 1.00 and municipal 0.50 this adds 1.50.
            _rtcValorIBSTotal += rtc.ValorIBSUF + rtc.ValorIBSMun;
            _rtcValorIBS += rtc.ValorIBS;
            _rtcValorCBS += rtc.ValorCBS;
            _rtcIBSUF_Diferimento += rtc.IBSUF_Dif;
            _rtcIBSMun_Diferimento += rtc.IBSMun_Dif;
            _rtcCBS_Diferimento += rtc.CBS_Dif;
            _rtcIBSUF_Devolucao += rtc.IBSUF_Dev;
            _rtcIBSMun_Devolucao += rtc.IBSMun_Dev;
            _rtcCBS_Devolucao += rtc.CBS_Dev;
            _rtcIBS_Estorno += rtc.IBS_Estorno;
            _rtcCBS_Estorno += rtc.CBS_Estorno;
            _rtcTotalIBS_Mono += rtc.Mono_TotIBSMonoItem;
            _rtcTotalCBS_Mono += rtc.Mono_TotCBSMonoItem;
            _rtcIBS_CredPres += rtc.CredPres_IBS;
            _rtcIBS_CredPresCondSus += rtc.CredPres_IBS_CondSus;
            _rtcCBS_CredPres += rtc.CredPres_CBS;
            _rtcCBS_CredPresCondSus += rtc.CredPres_CBS_CondSus;
            _rtcTotalIBS_MonoReten += rtc.MonoReten_ValorIBS;
            _rtcTotalCBS_MonoReten += rtc.MonoReten_ValorCBS;
            _rtcTotalIBS_MonoRet += rtc.MonoRet_ValorIBS;
            _rtcTotalCBS_MonoRet += rtc.MonoRet_ValorCBS;
        }

        /// <summary>
        /// Maps the _rtc sums one to one onto a totals row for the new note, with CadastroID from
        /// ResolveIbsCbsCadastroID.
        /// </summary>
        private NFModelo5565_Totais_IBSCBS BuildTotaisIBSCBSCalculado()
        {
            return new NFModelo5565_Totais_IBSCBS
            {
                NotaFiscalID             = _setNFe.NotaFiscalID,
                CadastroID               = ResolveIbsCbsCadastroID(),
                Base_IBSCBS              = _rtcBaseIBSCBS,
                Valor_IBS                = _rtcValorIBS,
                Valor_IBS_UF             = _rtcValorIBSUF,
                Valor_IBS_Mun            = _rtcValorIBSMun,
                Valor_IBS_Total          = _rtcValorIBSTotal,
                Valor_CBS                = _rtcValorCBS,
                IBS_UF_Diferimento       = _rtcIBSUF_Diferimento,
                IBS_Mun_Diferimento      = _rtcIBSMun_Diferimento,
                CBS_Diferimento          = _rtcCBS_Diferimento,
                IBS_UF_Devolucao         = _rtcIBSUF_Devolucao,
                IBS_Mun_Devolucao        = _rtcIBSMun_Devolucao,
                CBS_Devolucao            = _rtcCBS_Devolucao,
                IBS_Estorno              = _rtcIBS_Estorno,
                CBS_Estorno              = _rtcCBS_Estorno,
                Total_IBS_Mono           = _rtcTotalIBS_Mono,
                Total_CBS_Mono           = _rtcTotalCBS_Mono,
                IBS_CredPres             = _rtcIBS_CredPres,
                IBS_CredPresCondSus      = _rtcIBS_CredPresCondSus,
                CBS_CredPres             = _rtcCBS_CredPres,
                CBS_CredPresCondSus      = _rtcCBS_CredPresCondSus,
                Total_IBS_MonoReten      = _rtcTotalIBS_MonoReten,
                Total_CBS_MonoReten      = _rtcTotalCBS_MonoReten,
                Total_IBS_MonoRet        = _rtcTotalIBS_MonoRet,
                Total_CBS_MonoRet        = _rtcTotalCBS_MonoRet
            };
        }

        /// <summary>
        /// Both lists are recreated at the start of each item pass. ItensSomaTotais fills them, and
        /// SetNFModelo5565_Observacoes reads them.
        /// </summary>
        private List<DispositivoTribuAprox> listDispositivoTribuAprox;
        private List<ObsTribMono> listObservacaoTribMono;

        /// <summary>
        /// Adds one regular item to the note totals. It also groups approximate taxes and
        /// single-phase fuel notes so that a single text line is produced per group.
        /// </summary>
        private void ItensSomaTotais(CalculaImpostos calc, NFModelo5565_Itens item)
        {
            decimal valor_produto = NFModelo5565TotalHelper.CalcularValorProduto(item.Quantidade, item.ValorUnit);

            DispositivoTribuAprox TribApx = new DispositivoTribuAprox()
            {
                Texto = calc.FonteTotTrib,
                Aliq = calc.AliqTributos,
                Valor = calc.TotTrib
            };

            // Approximate taxes with a value above zero are grouped by source text and rate. Two
            // items with the same text and rate and values 10 and 5 leave one entry worth 15.
            if (TribApx.Valor > 0)
            {
                if (!listDispositivoTribuAprox.Exists(x => x.Texto == TribApx.Texto && x.Aliq == TribApx.Aliq))
                    listDispositivoTribuAprox.Add(TribApx);
                else
                {
                    int _id = listDispositivoTribuAprox.FindIndex(x => x.Texto == TribApx.Texto && x.Aliq == TribApx.Aliq);
                    listDispositivoTribuAprox[_id].Valor += TribApx.Valor;
                }
            }

            ObsTribMono _obsTribMono = new ObsTribMono()
            {
                Cst = calc.Icms.Tipo_icms.ToString(),
                Aliq = calc.Icms.Aliquota_adRem_ICMS,
                Valor = calc.Icms.Valor_Tributado_BC_Mono,
                Qtd_Tributado = calc.Icms.Qtd_Tributada_BC_Mono,
                Aliq_Icms_Reten = calc.Icms.Aliquota_adRem_ICMS_Reten,
                Qtd_Tributado_Reten = calc.Icms.Qtd_Tributada_BC_Mono_Reten,
                Valor_Icms_Reten = calc.Icms.Valor_Tributado_BC_Mono_Reten,
                Texto = ""
            };

            // Single-phase notes are grouped by the ICMS CST name. Any CST not listed in the cases
            // adds nothing to the list, though its quantities still reach the totals below.
            switch (calc.Icms.Tipo_icms)
            {
                // CST 02 with a value: the first item creates the text, and later ones add their
                // value and quantity and rebuild the text with the current item's rate.
                case eTipoIcms.ICMS02:
                    if (_obsTribMono.Valor > 0)
                    {
                        if (!listObservacaoTribMono.Exists(_obs => _obs.Cst == calc.Icms.Tipo_icms.ToString()))
                        {
                            _obsTribMono.Texto = $"INFORMAÇÕES COMPLEMENTARES: ICMS monofásico próprio: BC {_obsTribMono.Qtd_Tributado} (em litros); Alíquota: R$ {_obsTribMono.Aliq}; ICMS mono: R$ {_obsTribMono.Valor};";

                            listObservacaoTribMono.Add(_obsTribMono);
                        }
                        else
                        {
                            int _id = listObservacaoTribMono.FindIndex(_obs => _obs.Cst == calc.Icms.Tipo_icms.ToString());

                            listObservacaoTribMono[_id].Valor += calc.Icms.Valor_Tributado_BC_Mono;
                            listObservacaoTribMono[_id].Qtd_Tributado += calc.Icms.Qtd_Tributada_BC_Mono;

                            listObservacaoTribMono[_id].Texto = $"INFORMAÇÕES COMPLEMENTARES: ICMS monofásico próprio: BC {listObservacaoTribMono[_id].Qtd_Tributado} (em litros); Alíquota: R$ {_obsTribMono.Aliq}; ICMS mono: R$ {listObservacaoTribMono[_id].Valor};";
                        }
                    }
                    break;
                // CST 15 is keyed on the retained value being above zero, and its text has two
                // lines, own and subject to retention, each rebuilt from the summed figures.
                case eTipoIcms.ICMS15:
                    if (_obsTribMono.Valor_Icms_Reten > 0)
                    {
                        if (!listObservacaoTribMono.Exists(_obs => _obs.Cst == calc.Icms.Tipo_icms.ToString()))
                        {
                            StringBuilder _valor = new StringBuilder();
                            _valor.AppendLine($"INFORMAÇÕES COMPLEMENTARES: ICMS monofásico próprio: BC {calc.Icms.Qtd_Tributada_BC_Mono} (em litros); Alíquota: R$ {calc.Icms.Aliquota_adRem_ICMS}; ICMS mono: R$ {calc.Icms.Valor_Tributado_BC_Mono};");
                            _valor.AppendLine($"INFORMAÇÕES COMPLEMENTARES: ICMS monofásico sujeito a retenção: BC {calc.Icms.Qtd_Tributada_BC_Mono_Reten} (em litros); Alíquota: R$ {calc.Icms.Aliquota_adRem_ICMS_Reten}; ICMS mono: R$ {calc.Icms.Valor_Tributado_BC_Mono_Reten};");

                            _obsTribMono.Texto = _valor.ToString();

                            listObservacaoTribMono.Add(_obsTribMono);
                        }
                        else
                        {
                            int _id = listObservacaoTribMono.FindIndex(_obs => _obs.Cst == calc.Icms.Tipo_icms.ToString());
                            listObservacaoTribMono[_id].Valor += calc.Icms.Valor_Tributado_BC_Mono;
                            listObservacaoTribMono[_id].Qtd_Tributado += calc.Icms.Qtd_Tributada_BC_Mono;
                            listObservacaoTribMono[_id].Valor_Icms_Reten += calc.Icms.Valor_Tributado_BC_Mono_Reten;
                            listObservacaoTribMono[_id].Qtd_Tributado_Reten += calc.Icms.Qtd_Tributada_BC_Mono_Reten;

                            StringBuilder _valor = new StringBuilder();
                            _valor.AppendLine($"INFORMAÇÕES COMPLEMENTARES: ICMS monofásico próprio: BC {listObservacaoTribMono[_id].Qtd_Tributado} (em litros); Alíquota: R$ {listObservacaoTribMono[_id].Aliq}; ICMS mono: R$ {listObservacaoTribMono[_id].Valor};");
                            _valor.AppendLine($"INFORMAÇÕES COMPLEMENTARES: ICMS monofásico sujeito a retenção: BC {listObservacaoTribMono[_id].Qtd_Tributado_Reten} (em litros); Alíquota: R$ {listObservacaoTribMono[_id].Aliq_Icms_Reten}; ICMS mono: R$ {listObservacaoTribMono[_id].Valor_Icms_Reten};");

                            listObservacaoTribMono[_id].Texto = _valor.ToString();
                        }
                    }
                    break;
                // CSTs 53 and 61 get a fixed text once per note, with no figures to sum.
                case eTipoIcms.ICMS53:
                    if (!listObservacaoTribMono.Exists(_obs => _obs.Cst == calc.Icms.Tipo_icms.ToString()))
                    {
                        _obsTribMono.Texto = $"INFORMAÇÕES COMPLEMENTARES: ICMS monofásico sobre combustíveis diferido conforme Convênio ICMS 199/2022;";

                        listObservacaoTribMono.Add(_obsTribMono);
                    }
                    break;
                case eTipoIcms.ICMS61:
                    if (!listObservacaoTribMono.Exists(_obs => _obs.Cst == calc.Icms.Tipo_icms.ToString()))
                    {
                        _obsTribMono.Texto = $"INFORMAÇÕES COMPLEMENTARES: ICMS monofásico sobre combustíveis cobrado anteriormente conforme Convênio ICMS 199/2022;";

                        listObservacaoTribMono.Add(_obsTribMono);
                    }
                    break;
            }




            // IPI uses quantity times the per-unit value plus the freight share, the same formula
            // SetNFModelo5565_itens_IPI stores. It is added whether or not an IPI row was written.
            _valortotalprodutos += valor_produto;
            _basecalculoicms += calc.Icms.Base_icms;
            _valoricms += calc.Icms.Valor_icms;
            _basecalculoicmsST += calc.Icms.Base_icms_st;
            _valoricmsST += calc.Icms.Valor_icms_st;
            _valoripi += (calc.Ipi.Quantidade * calc.Ipi.Valor_ipi) + calc.Ipi.Valor_ipi_frete;
            _valorpis += calc.Pis.Valor_final;
            _valorcofins += calc.Cofins.Valor_final;
            _tottrib += calc.TotTrib;
            // The note total takes the product value unless the CFOP excludes it, then adds
            // freight, insurance and expenses and subtracts the discount. A product of 100,
            // freight 10 and discount 5 give 105, or 5 when the CFOP excludes it.
            _valor_total_nota += (calc.Cfop_Nao_Incide_vlTotal_imposto ? 0 : valor_produto) + calc.Frete + calc.Seguro + calc.Despesas - calc.Desconto;
            _valor_fcp += calc.Icms.Valor_FCP;
            _valor_fcp_st += calc.Icms.Valor_FCP_ST;
            _valor_fcp_ret += calc.Icms.Valor_FCP_Ret;

            _valor_IPI_Devolvido += item.Valor_IPI_Devolvido;

            Qtd_Tributada_BC_Mono += calc.Icms.Qtd_Tributada_BC_Mono;
            Valor_Tributado_BC_Mono += calc.Icms.Valor_Tributado_BC_Mono;
            Qtd_Tributada_BC_Mono_Reten += calc.Icms.Qtd_Tributada_BC_Mono_Reten;
            Valor_Tributado_BC_Mono_Reten += calc.Icms.Valor_Tributado_BC_Mono_Reten;
            Qtd_Tributada_BC_Mono_Retido += calc.Icms.Qtd_Tributada_BC_Mono_Retido;
            Valor_Tributado_BC_Mono_Retido += calc.Icms.Valor_Tributado_BC_Mono_Retido;
        }

        /// <summary>
        /// One approximate-tax line: source text, rate and the value summed over items that share
        /// both.
        /// </summary>
        private class DispositivoTribuAprox
        {
            public string Texto { get; set; }
            public decimal Valor { get; set; }
            public decimal Aliq { get; set; }
        }

        /// <summary>
        /// Splits a note-level amount across items so the shares add up exactly. Math.Round uses
        /// banker's rounding, so 0.05 over 2 items gives 0.02 as the share and 0.03 to the first
        /// item. A qtdeItens of zero makes the division throw.
        /// </summary>
        private decimal itensValor(decimal valor, decimal qtdeItens, bool firstItem)
        {
            decimal itens_valor_arr = System.Math.Round(valor / qtdeItens, 2),
            itens_valor_diferenca = valor - (itens_valor_arr * (qtdeItens - 1));

            if (firstItem) { return itens_valor_diferenca; }

            return itens_valor_arr;
        }

        /// <summary>
        /// Copies every ICMS figure from the calculator. The ids are read from _setNFe, so this
        /// must run right after the item insert and before the next one.
        /// </summary>
        private void SetNFModelo5565_Itens_ICMS(string cstICMS, CalculaImpostos calc, long idItem, long notaFiscalID)
        {
            var nFModelo5565_Itens_ICMS = new NFModelo5565_Itens_ICMS()
            {
                NFItenID = _setNFe.NFItenID,
                NotaFiscalID = _setNFe.NotaFiscalID,
                Tipo = "ICMS",
                CST = int.Parse(cstICMS),
                IVA = calc.Icms.Iva,
                Aliquota = calc.Icms.Aliq_icms_real,
                ReducaoBaseCalculo = calc.Icms.Reducao_base,
                BaseCalculo = calc.Icms.Base_icms,
                Valor = calc.Icms.Valor_icms,
                AliquotaST = calc.Icms.Aliq_icms_st,
                ReducaoBaseCalculoST = calc.Icms.Reducao_base_st,
                BaseCalculoST = calc.Icms.Base_icms_st,
                ValorST = calc.Icms.Valor_icms_st,
                AliquotaCreditoSimplesNacional = calc.Icms.Aliquota_credito_sn,
                ValorCreditoSimplesNacional = calc.Icms.Valor_credito_icms_sn,
                ValorBaseCalculoSTRet = calc.Icms.Valor_base_icms_st_ret,
                ValorSTRet = calc.Icms.Valor_icms_st_ret,
                Valor_do_ICMS_Próprio_do_Substituto = calc.Icms.Valor_do_ICMS_Próprio_do_Substituto,
                ValorBaseCalculoSTRetDest = 0,
                ValorSTRetDest = 0,
                PercReducaoBase = calc.Icms.Reducao_icms,
                PercReducaoBaseST = calc.Icms.Reducao_icms_st,
                ICMSDeson = 0,
                MotivoDeson = "",
                ValorICMSOperacao = 0,
                PercentualDiferimento = 0,
                ValoICMSDiferido = 0,
                Base_FCP = calc.Icms.Base_FCP,
                Aliquota_FCP = calc.Icms.Aliquota_FCP,
                Valor_FCP = calc.Icms.Valor_FCP,

                Base_FCP_ST = calc.Icms.Base_FCP_ST,
                Aliquota_FCP_ST = calc.Icms.Aliquota_FCP_ST,
                Valor_FCP_ST = calc.Icms.Valor_FCP_ST,

                Base_FCP_Ret = calc.Icms.Base_FCP_Ret,
                Aliquota_FCP_Ret = calc.Icms.Aliquota_FCP_Ret,
                Valor_FCP_Ret = calc.Icms.Valor_FCP_Ret,

                Qtd_Tributada_BC_Mono = calc.Icms.Qtd_Tributada_BC_Mono,
                Aliquota_adRem_ICMS = calc.Icms.Aliquota_adRem_ICMS,
                Valor_Tributado_BC_Mono = calc.Icms.Valor_Tributado_BC_Mono,

                Qtd_Tributada_BC_Mono_Reten = calc.Icms.Qtd_Tributada_BC_Mono_Reten,
                Aliquota_adRem_ICMS_Reten = calc.Icms.Aliquota_adRem_ICMS_Reten,
                Valor_Tributado_BC_Mono_Reten = calc.Icms.Valor_Tributado_BC_Mono_Reten,

                Percentual_Reducao_Aliquota_AdRem = calc.Icms.Percentual_Reducao_Aliquota_AdRem,
                Motivo_Reducao_AdRem = calc.Icms.Motivo_Reducao_AdRem,

                Qtd_Tributada_BC_Mono_Retido = calc.Icms.Qtd_Tributada_BC_Mono_Retido,
                Aliquota_adRem_ICMS_Retido = calc.Icms.Aliquota_adRem_ICMS_Retido,
                Valor_Tributado_BC_Mono_Retido = calc.Icms.Valor_Tributado_BC_Mono_Retido
            };

            _setNFe.Insert_NFModelo5565_Itens_ICMS(nFModelo5565_Itens_ICMS);
        }

        /// <summary>
        /// The interstate amounts are added to the note totals before the insert, whatever its
        /// result.
        /// </summary>
        private void SetNFModelo5565_Itens_ICMS_InterEstaduais(CalculaImpostos calc, long idItem)
        {
            var nFModelo5565_Itens_ICMS_InterEstaduais = new NFModelo5565_Itens_ICMS_InterEstaduais()
            {
                NFItenID = idItem,
                NotaFiscalID = _setNFe.NotaFiscalID,
                Tipo = "ICMSINTER",
                BaseCalculoICMSUFDestino = calc.Icms_InterEstadual.base_calculo_icms_uf_destino,
                AliquotaICMSUFDestino = calc.Icms_InterEstadual.aliquota_icms_uf_destino,
                ValorICMSUFDestino = calc.Icms_InterEstadual.valor_icms_uf_destino,
                ValorICMSUFRemetente = calc.Icms_InterEstadual.valor_icms_uf_remetente,
                AliquotaInterEnvolvidas = calc.Icms_InterEstadual.aliquota_inter_envolvidas,
                PercProvICMSInterEstadual = calc.Icms_InterEstadual.perc_prov_icms_Interestadual,
                Base_Calculo_FCP_UF_Destino = calc.Icms_InterEstadual.Base_Calculo_FCP_UF_Destino,
                PercICMSFCPUFDestino = calc.Icms_InterEstadual.perc_icms_FCP_uf_destino,
                ValorICMSFCPUFDestino = calc.Icms_InterEstadual.valor_icms_FCP_uf_destino
            };

            _tot_valor_icms_FCP_uf_destino += calc.Icms_InterEstadual.valor_icms_FCP_uf_destino;
            _tot_valor_icms_uf_destino += calc.Icms_InterEstadual.valor_icms_uf_destino;
            _tot_valor_icms_uf_remetente += calc.Icms_InterEstadual.valor_icms_uf_remetente;

            _setNFe.Insert_NFModelo5565_Itens_ICMS_InterEstaduais(nFModelo5565_Itens_ICMS_InterEstaduais);
        }

        /// <summary>
        /// The stored base adds the freight base to the item base, and the value is quantity times
        /// Valor_ipi plus the freight IPI: 2 × 1.50 + 0.30 gives 3.30.
        /// </summary>
        private void SetNFModelo5565_itens_IPI(string cstIpi, CalculaImpostos calc, long idItem, long notaFiscalID)
        {
            var nfModelo5565_itens_IPI = new NFModelo5565_itens_IPI()
            {
                NFItenID = idItem,
                NotaFiscalID = notaFiscalID,
                ClasseEnquadramento = "",
                CNPJProdutor = "",
                CodigoSelo = "",
                QuantidadeSelo = 0,
                CodigoEnquadramento = calc.Ipi.CodEnquadramento,
                Tipo = "IPI",
                CST = int.Parse(cstIpi),
                BaseCalculo = calc.Ipi.Base_ipi + calc.Ipi.Base_ipi_frete,
                Quantidade = calc.Ipi.Quantidade,
                Valor = (calc.Ipi.Quantidade * calc.Ipi.Valor_ipi) + calc.Ipi.Valor_ipi_frete,
                Aliquota = calc.Ipi.Aliq_ipi,
            };

            _setNFe.Insert_NFModelo5565_itens_IPI(nfModelo5565_itens_IPI);
        }

        /// <summary>
        /// Stores both the percentage rate and the per-unit rate, together with the final value the
        /// calculator produced.
        /// </summary>
        private void SetNFModelo5565_itens_PIS(string cstPis, CalculaImpostos calc, long idItem, long notaFiscalID)
        {
            var nfModelo5565_itens_PIS = new NFModelo5565_itens_PIS()
            {
                NFItenID = idItem,
                NotaFiscalID = notaFiscalID,
                Tipo = "PIS",
                CST = int.Parse(cstPis),
                BaseCalculo = calc.Pis.Base_calculo,
                Quantidade = calc.Pis.Quantidade,
                Aliquota = calc.Pis.Aliquota,
                AliquotaReais = calc.Pis.Valor_aliquota,
                Valor = calc.Pis.Valor_final,
            };

            _setNFe.Insert_NFModelo5565_itens_PIS(nfModelo5565_itens_PIS);
        }

        /// <summary>
        /// Mirrors the PIS row for COFINS, using the calculator's COFINS figures.
        /// </summary>
        private void SetNFModelo5565_itens_COFINS(string cstCofins, CalculaImpostos calc, long idItem, long notaFiscalID)
        {
            var nfModelo5565_itens_COFINS = new NFModelo5565_itens_COFINS()
            {
                NFItenID = idItem,
                NotaFiscalID = notaFiscalID,
                Tipo = "COFINS",
                CST = int.Parse(cstCofins),
                BaseCalculo = calc.Cofins.Base_calculo,
                Quantidade = calc.Cofins.Quantidade,
                Aliquota = calc.Cofins.Aliquota,
                AliquotaReais = calc.Cofins.Valor_aliquota,
                Valor = calc.Cofins.Valor_final,
            };

            _setNFe.Insert_NFModelo5565_itens_COFINS(nfModelo5565_itens_COFINS);
        }

        /// <summary>
        /// Writes an item-supplied IBS/CBS block after trimming its codes and attaching the new
        /// ids, filling CadastroID only when it is 0. A failed insert leaves the flag unchanged and
        /// does not stop the item.
        /// </summary>
        private void SetNFModelo5565_Itens_IBSCBS(NFModelo5565_Itens_IBSCBS itemIBS, long idItem)
        {
            if (DeveOmitirIbsCbs() || !TemDadosIBSCBS(itemIBS))
                return;

            itemIBS.CST = itemIBS.CST.Trim();
            itemIBS.ClassificacaoTributaria = itemIBS.ClassificacaoTributaria.Trim();
            itemIBS.NFItenID = idItem;
            itemIBS.NotaFiscalID = _setNFe.NotaFiscalID;
            if (itemIBS.CadastroID == 0)
                itemIBS.CadastroID = ResolveIbsCbsCadastroID();

            if (_setNFe.Insert_NFModelo5565_Itens_IBSCBS(itemIBS))
                _notaTemItensIBSCBS = true;
        }

        /// <summary>
        /// Builds the fuel row from the product's ANP data, with the consumption UF taken from the
        /// person record. Pump, nozzle, tank, CIDE and CODIF fields are left empty or zero.
        /// </summary>
        private bool SetNFModelo5565_itens_Combustivel(ProdutosModelo5565 produto)
        {
            var nfModelo5565_itens_Combustivel = new NFModelo5565_itens_Combustivel()
            {
                NFItenID = _setNFe.NFItenID,
                NotaFiscalID = _setNFe.NotaFiscalID,
                Codigo_ANP = produto.Codigo_ANP,
                Descricao_ANP = produto.Descricao_ANP,
                Percentual_Petroleo_GLP = produto.AliqGNP_ANP,
                Percentual_GasNatural_GLP = produto.AliqGNn_ANP,
                Percentual_GasNaturalImportado_GLP = produto.AliqGNi_ANP,
                ValorPartida = 0,
                CODIF = "",
                Qtde_Combustivel_Faturada_Temperatura_Ambiente = 0,
                UFConsumo = _pessoa.UF,
                Base_CIDE = 0,
                Aliquota_CIDE = 0,
                Valor_CIDE = 0,
                NumeroBico = "",
                NumeroBomba = "",
                NumeroTanque = "",
                Valor_Inicio_Abastecimento = 0,
                Valor_Final_Abastecimento = 0,
                Percentual_Mistura_BioDiesel = produto.Percentual_Mistura_BioDiesel,
                Indicador_Importacao = string.IsNullOrEmpty(produto.Indicador_Importacao) ? 0 : int.Parse(produto.Indicador_Importacao),
                Cod_UF_Importador = produto.Cod_UF_Importador,
                Percentual_Origem_UF = produto.Percentual_Origem_UF,
            };

            // Failure records the data layer's message under "itens-combustivel" and returns false
            // to the item loop.
            if (!_setNFe.Insert_NFModelo5565_itens_Combustivel(nfModelo5565_itens_Combustivel))
            {
                SetLastDiagnostic("itens-combustivel");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks fuel data for every item before anything is written. It stops at the first
        /// failure and stores the policy's message in the diagnostic.
        /// </summary>
        private bool ValidarCombustiveisAntesDeInserir()
        {
            foreach (NFModelo5565_Itens item in nFModelo5565_Itens ?? new List<NFModelo5565_Itens>())
            {
                string falhaItemCombustivel;
                // An item's own fuel block, when present, is checked and normalized by the policy
                // before the product is consulted.
                if (item?.Itens_Combustivel != null
                    && !NFModelo5565CombustivelPolicy.TryNormalizeAndValidate(item.Itens_Combustivel, out falhaItemCombustivel))
                {
                    SetLastDiagnostic("validar-combustiveis", falhaItemCombustivel);
                    return false;
                }

                // Items whose product has no ANP code need no further checks.
                var produto = item == null ? null : GetProduto(item.ProdutoID);
                if (string.IsNullOrWhiteSpace(produto?.Codigo_ANP))
                {
                    continue;
                }

                // A blank import indicator counts as 0. Any text that is not an integer fails with
                // the message stored here.
                int indicadorImportacao = 0;
                if (!string.IsNullOrWhiteSpace(produto.Indicador_Importacao) &&
                    !int.TryParse(produto.Indicador_Importacao, out indicadorImportacao))
                {
                    SetLastDiagnostic("validar-combustiveis", "O indicador de importação cadastrado no produto deve ser 0 ou 1.");
                    return false;
                }

                string falhaProdutoCombustivel;
                // Checks the consumption UF, the import indicator, the importer UF code and the
                // origin percentage together. The normalized UF the policy returns is not used
                // here.
                if (!NFModelo5565CombustivelPolicy.TryNormalizeAndValidate(
                        _pessoa?.UF,
                        indicadorImportacao,
                        produto.Cod_UF_Importador,
                        produto.Percentual_Origem_UF,
                        out string ufConsumo,
                        out falhaProdutoCombustivel))
                {
                    SetLastDiagnostic("validar-combustiveis", falhaProdutoCombustivel);
                    return false;
                }
            }

            return true;
        }
    }
}
