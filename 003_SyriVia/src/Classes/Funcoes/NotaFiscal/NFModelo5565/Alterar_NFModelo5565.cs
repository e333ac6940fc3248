/*
 * Saves an edited fiscal note of this model through a fixed chain of data-access stages, stopping
 * at the first stage that fails. The constructor stores the note's parts and the acting user.
 * Update first validates the fuel data of every item that carries any, and writes the normalized
 * UF back onto the caller's items. It then writes the note, the emitter, the items with their fuel
 * and import-tax children, the recipient, the transport, the totals and the billing, in that
 * order. Each stage result passes through SetLegacyStageResult, which leaves a stage-tagged
 * message in LastDiagnostic when Update returns false.
 */
using SyriVia.BusinessObject;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565;
using System.Collections.Generic;
using Banco = SyriVia.Classes.AcessoBanco.NotasFiscais.NFModelo5565;
using Dados = SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565;

namespace SyriVia.Classes.Funcoes.NotaFiscal.NFModelo5565;

public class Alterar_NFModelo5565
{
    /// <summary>
    /// User handed to every data-access object that Update creates; the constructor replaces a null
    /// argument, so it is never null afterwards.
    /// </summary>
    private UsuarioBO _userBO;
    private Dados.NFModelo5565 _nfModelo5565;
    private NFModelo5565_Emitente _nfModelo5565_Emitente;
    private NFModelo5565_Destinatario _nfModelo5565_Destinatario;
    private NFModelo5565_Transporte _nfModelo5565_Transporte;
    private NFModelo5565_Totais _nfModelo5565_Totais;
    private NFModelo5565_Cobranca _nfModelo5565_Cobranca;
    private List<NFModelo5565_Pagamentos> _nfModelo5565_Pagamentos;
    private List<NFModelo5565_Cobranca> _nfModelo5565_Cobrancas;
    private NFModelo5565_itens_Declaracao_Importacao _nfModelo5565_itens_Declaracao_Importacao;
    private List<NFModelo5565_Referenciado> _nfModelo5565_Referenciados;
    /// <summary>
    /// Items to save, with their fuel and import-tax fields; Update treats a null list as empty in
    /// both of its passes.
    /// </summary>
    private List<NFModelo5565_Itens> nFModelo5565_Itens;
    private List<NFModelo5565_itens_Imposto_Importacao> nFModelo5565_Itens_Imposto_Importacao;
    private List<NFModelo5565_itens_Combustivel> nFModelo5565_Itens_Combustivel;
    /// <summary>
    /// Passed unchanged to the totals update as its second argument.
    /// </summary>
    private readonly bool _preservarTotalNF;

    /// <summary>
    /// An item has fuel data when either fuel GUID is non-empty, or when CombustivelLiberado is set
    /// and any fuel field on the item or its child is non-blank or non-zero. Because &amp;&amp;
    /// binds tighter than ||, the GUID checks do not depend on the flag: an item with a
    /// CombustivelGuid but CombustivelLiberado false still returns true.
    /// </summary>
    private static bool HasCombustivelPayload(NFModelo5565_Itens item)
    {
        if (item == null)
        {
            return false;
        }

        var combustivel = item.Itens_Combustivel;
        return (item.CombustivelGuid ?? System.Guid.Empty) != System.Guid.Empty
            || (combustivel?.GUID ?? System.Guid.Empty) != System.Guid.Empty
            || item.CombustivelLiberado
                && (!string.IsNullOrWhiteSpace(item.Codigo_ANP)
                    || !string.IsNullOrWhiteSpace(item.Descricao_ANP)
                    || !string.IsNullOrWhiteSpace(item.UFConsumo)
                    || item.Percentual_Petroleo_GLP != 0
                    || (combustivel != null
                        && (!string.IsNullOrWhiteSpace(combustivel.Codigo_ANP)
                            || !string.IsNullOrWhiteSpace(combustivel.Descricao_ANP)
                            || !string.IsNullOrWhiteSpace(combustivel.UFConsumo)
                            || combustivel.Percentual_Petroleo_GLP != 0
                            || combustivel.Percentual_GasNatural_GLP != 0
                            || combustivel.Percentual_GasNaturalImportado_GLP != 0
                            || combustivel.Percentual_Mistura_BioDiesel != 0
                            || combustivel.Indicador_Importacao != 0
                            || combustivel.Cod_UF_Importador != 0
                            || combustivel.Percentual_Origem_UF != 0)));
    }

    /// <summary>
    /// Builds the fuel record to validate and save. Without a child record, it takes the ANP code,
    /// ANP description, UF and petroleum percentage from the item and zeroes the rest. With a
    /// child, it copies the child and falls back to the item for the GUID, the ANP code and
    /// description, and the UF when the child's value is empty or blank. NFItenID and NotaFiscalID
    /// are always stamped from the item and the note, so item and _nfModelo5565 must not be null.
    /// </summary>
    private NFModelo5565_itens_Combustivel BuildCombustivelPayload(NFModelo5565_Itens item)
    {
        var combustivel = item.Itens_Combustivel;
        var payload = combustivel == null
            ? new NFModelo5565_itens_Combustivel
            {
                GUID = item.CombustivelGuid ?? System.Guid.Empty,
                NFItenID = item.NFItenID,
                NotaFiscalID = _nfModelo5565.NotaFiscalID,
                Codigo_ANP = item.Codigo_ANP,
                Descricao_ANP = item.Descricao_ANP,
                Percentual_GasNatural_GLP = 0,
                Percentual_Petroleo_GLP = item.Percentual_Petroleo_GLP,
                Percentual_GasNaturalImportado_GLP = 0,
                ValorPartida = 0,
                CODIF = string.Empty,
                Qtde_Combustivel_Faturada_Temperatura_Ambiente = 0m,
                UFConsumo = item.UFConsumo,
                Base_CIDE = 0,
                Aliquota_CIDE = 0,
                Valor_CIDE = 0,
                NumeroBico = string.Empty,
                NumeroBomba = string.Empty,
                NumeroTanque = string.Empty,
                Valor_Inicio_Abastecimento = 0,
                Valor_Final_Abastecimento = 0,
                Percentual_Mistura_BioDiesel = 0,
                Indicador_Importacao = 0,
                Cod_UF_Importador = 0,
                Percentual_Origem_UF = 0m,
            }
            : new NFModelo5565_itens_Combustivel
            {
                ID = combustivel.ID,
                GUID = combustivel.GUID != System.Guid.Empty ? combustivel.GUID : item.CombustivelGuid ?? System.Guid.Empty,
                NFItenID = item.NFItenID,
                NotaFiscalID = _nfModelo5565.NotaFiscalID,
                Codigo_ANP = !string.IsNullOrWhiteSpace(combustivel.Codigo_ANP) ? combustivel.Codigo_ANP : item.Codigo_ANP,
                Descricao_ANP = !string.IsNullOrWhiteSpace(combustivel.Descricao_ANP) ? combustivel.Descricao_ANP : item.Descricao_ANP,
                Percentual_GasNatural_GLP = combustivel.Percentual_GasNatural_GLP,
                Percentual_Petroleo_GLP = combustivel.Percentual_Petroleo_GLP,
                Percentual_GasNaturalImportado_GLP = combustivel.Percentual_GasNaturalImportado_GLP,
                ValorPartida = combustivel.ValorPartida,
                CODIF = combustivel.CODIF,
                Qtde_Combustivel_Faturada_Temperatura_Ambiente = combustivel.Qtde_Combustivel_Faturada_Temperatura_Ambiente,
                UFConsumo = !string.IsNullOrWhiteSpace(combustivel.UFConsumo) ? combustivel.UFConsumo : item.UFConsumo,
                Base_CIDE = combustivel.Base_CIDE,
                Aliquota_CIDE = combustivel.Aliquota_CIDE,
                Valor_CIDE = combustivel.Valor_CIDE,
                NumeroBico = combustivel.NumeroBico,
                NumeroBomba = combustivel.NumeroBomba,
                NumeroTanque = combustivel.NumeroTanque,
                Valor_Inicio_Abastecimento = combustivel.Valor_Inicio_Abastecimento,
                Valor_Final_Abastecimento = combustivel.Valor_Final_Abastecimento,
                Percentual_Mistura_BioDiesel = combustivel.Percentual_Mistura_BioDiesel,
                Indicador_Importacao = combustivel.Indicador_Importacao,
                Cod_UF_Importador = combustivel.Cod_UF_Importador,
                Percentual_Origem_UF = combustivel.Percentual_Origem_UF,
            };

        // Null text fields become empty strings, so neither validation nor persistence receives
        // null text. Only the branch with a child copies ID; a fresh payload keeps the default.
        payload.Codigo_ANP ??= string.Empty;
        payload.Descricao_ANP ??= string.Empty;
        payload.CODIF ??= string.Empty;
        payload.UFConsumo ??= string.Empty;
        payload.NumeroBico ??= string.Empty;
        payload.NumeroBomba ??= string.Empty;
        payload.NumeroTanque ??= string.Empty;
        return payload;
    }

    /// <summary>
    /// Import-tax data exists when ImportacaoGuid is non-empty, or when IILiberado is set and any
    /// of base, rate, value, customs expense or IOF is non-zero. For example, IILiberado true with
    /// all five at 0 gives false, and no import-tax row is written for that item.
    /// </summary>
    private static bool HasImportacaoPayload(NFModelo5565_Itens item)
    {
        if (item == null)
        {
            return false;
        }

        return (item.ImportacaoGuid ?? System.Guid.Empty) != System.Guid.Empty
            || item.IILiberado
                && (item.BaseCalculoII != 0
                    || item.AliquotaII != 0
                    || item.ValorII != 0
                    || item.DespesaAduaneira != 0
                    || item.IOF_II != 0);
    }
    /// <summary>
    /// Stores each argument as given without validating it. When userBO is null, it falls back to a
    /// UsuarioBO built from Utils.SyncUserIDSistema and Utils.SyncEmpresaID.
    /// </summary>
    public Alterar_NFModelo5565(Dados.NFModelo5565 nfModelo5565
                              , NFModelo5565_Emitente nfModelo5565_Emitente
                              , NFModelo5565_Destinatario nfModelo5565_Destinatario
                              , NFModelo5565_Transporte nfModelo5565_Transporte
                              , NFModelo5565_Totais nfModelo5565_Totais
                              , NFModelo5565_Cobranca nfModelo5565_Cobranca
                              , List<NFModelo5565_Pagamentos> nfModelo5565_Pagamentos
                              , List<NFModelo5565_Cobranca> nfModelo5565_Cobrancas
                              , NFModelo5565_itens_Declaracao_Importacao nfModelo5565_itens_Declaracao_Importacao
                              , List<NFModelo5565_Referenciado> nfModelo5565_Referenciados
                              , List<NFModelo5565_Itens> nfModelo5565_Itens
                              , UsuarioBO userBO = null
                              , bool preservarTotalNF = false)
    {
        _preservarTotalNF = preservarTotalNF;
        _nfModelo5565 = nfModelo5565;
        _nfModelo5565_Emitente = nfModelo5565_Emitente;
        _nfModelo5565_Destinatario = nfModelo5565_Destinatario;
        _nfModelo5565_Transporte = nfModelo5565_Transporte;
        _nfModelo5565_Totais = nfModelo5565_Totais;
        _nfModelo5565_Cobranca = nfModelo5565_Cobranca;
        _nfModelo5565_Pagamentos = nfModelo5565_Pagamentos;
        _nfModelo5565_Cobrancas = nfModelo5565_Cobrancas;
        _nfModelo5565_itens_Declaracao_Importacao = nfModelo5565_itens_Declaracao_Importacao;
        _nfModelo5565_Referenciados = nfModelo5565_Referenciados;
        this.nFModelo5565_Itens = nfModelo5565_Itens;

        _userBO = userBO ?? new UsuarioBO
        {
            UserID = Utils.SyncUserIDSistema,
            EmpresaID = Utils.SyncEmpresaID,
        };
    }

    /// <summary>
    /// Empty after a successful Update. After a failure it reads "stage:message", for example
    /// "emitente:false" or "item-combustivel:&lt;guid&gt;: ...".
    /// </summary>
    public string LastDiagnostic => _lastDiagnostic;

    private string _lastDiagnostic = string.Empty;

    /// <summary>
    /// Returns true only if every stage it attempted succeeded. Stages after the first failure are
    /// not attempted, and writes already done in this call are not undone here.
    /// </summary>
    public bool Update()
    {
        // Cleared first so that a message left by an earlier call cannot be read as belonging to
        // this one.
        _lastDiagnostic = string.Empty;
        var result = false;

        // A null item list is treated as empty in this pass and in the save loop below.
        foreach (var item in nFModelo5565_Itens ?? new List<NFModelo5565_Itens>())
        {
            // Items without fuel data skip validation entirely.
            if (!HasCombustivelPayload(item))
            {
                continue;
            }

            var combustivelPayload = BuildCombustivelPayload(item);
            // Validation of all items runs before any database write, so one invalid fuel item
            // makes Update return false with nothing saved.
            if (!NFModelo5565CombustivelPolicy.TryNormalizeAndValidate(combustivelPayload, out var combustivelDiagnostic))
            {
                // Here item is not null, since HasCombustivelPayload returned false for null.
                _lastDiagnostic = $"item-combustivel:{item?.GUID}: {combustivelDiagnostic}";
                return false;
            }

            // Only the normalized UFConsumo is copied back, onto the caller's item and its child.
            // The payload rebuilt later by BuildCombustivelPayload takes the child's UF, or the
            // item's when that is blank, so either way it picks up the normalized value.
            item.UFConsumo = combustivelPayload.UFConsumo;
            if (item.Itens_Combustivel != null)
            {
                item.Itens_Combustivel.UFConsumo = combustivelPayload.UFConsumo;
            }
        }

        // The note header is written first. Each later stage runs only while result is still true.
        var nfModelo5565 = new Banco.NFModelo5565(_userBO);
        result = SetLegacyStageResult("nota", nfModelo5565.Update(_nfModelo5565));

        if (result)
        {
            var nfModelo5565_Emitente = new Banco.NFModelo5565_Emitente(_userBO);
            result = SetLegacyStageResult("emitente", nfModelo5565_Emitente.Update(_nfModelo5565_Emitente));
        }
        if (result)
        {
            // The data-access objects are created once and reused for every item in the loop.
            var nfModelo5565_Itens = new Banco.NFModelo5565_Itens(_userBO);
            var nfModelo5565_Itens_Combustivel = new Banco.NFModelo5565_itens_Combustivel(_userBO);
            var nfModelo5565_Itens_Imposto_Importacao = new Banco.NFModelo5565_itens_Imposto_Importacao(_userBO);
            foreach (var itemOrigem in nFModelo5565_Itens ?? new List<NFModelo5565_Itens>())
            {
                // Only the fields listed here reach the item update; the fuel and import fields
                // travel through their own payloads below.
                var item = new NFModelo5565_Itens
                {
                    GUID = itemOrigem.GUID,
                    Codigo = itemOrigem.Codigo,
                    EAN = itemOrigem.EAN,
                    Descricao = itemOrigem.Descricao,
                    NCM = itemOrigem.NCM,
                    CFOP = itemOrigem.CFOP,
                    Unidade = itemOrigem.Unidade,
                    Quantidade = itemOrigem.Quantidade,
                    ValorUnit = itemOrigem.ValorUnit,
                    ValorTotal = itemOrigem.ValorTotal,
                    EANTrib = itemOrigem.EANTrib,
                    UnidadeTrib = itemOrigem.UnidadeTrib,
                    QuantidadeTrib = itemOrigem.QuantidadeTrib,
                    ValorUnitTrib = itemOrigem.ValorUnitTrib,
                    Frete = itemOrigem.Frete,
                    Seguro = itemOrigem.Seguro,
                    Desconto = itemOrigem.Desconto,
                    Outro = itemOrigem.Outro,
                    CompoeTotalNF = itemOrigem.CompoeTotalNF,
                    TotTrib = itemOrigem.TotTrib,
                    Adicao = itemOrigem.Adicao,
                    CEST = itemOrigem.CEST,
                    Indicador_Escala = itemOrigem.Indicador_Escala,
                    CNPJ_Fabricante = itemOrigem.CNPJ_Fabricante,
                    Codigo_Beneficio = itemOrigem.Codigo_Beneficio,
                    NumeroPedidoCompra = itemOrigem.NumeroPedidoCompra,
                    ItemPedidoCompra = itemOrigem.ItemPedidoCompra,
                    InfAdProd = itemOrigem.InfAdProd,
                    Valor_IPI_Devolvido = itemOrigem.Valor_IPI_Devolvido,
                    Percentual_IPI_Devolvido = itemOrigem.Percentual_IPI_Devolvido,
                };
                // Both payloads are built for every item, but each is saved only when its
                // Has...Payload check holds.
                var nFModelo5565_Itens_Combustivel = BuildCombustivelPayload(itemOrigem);
                // Tipo is fixed to "II". A non-empty ImportacaoGuid selects update over insert
                // below.
                var nFModelo5565_Itens_Imposto_Importacao = new NFModelo5565_itens_Imposto_Importacao
                {
                    GUID = itemOrigem.ImportacaoGuid ?? System.Guid.Empty,
                    NFItenID = itemOrigem.NFItenID,
                    NotaFiscalID = _nfModelo5565.NotaFiscalID,
                    Tipo = "II",
                    BaseCalculo = itemOrigem.BaseCalculoII,
                    Valor = itemOrigem.ValorII,
                    Aliquota = itemOrigem.AliquotaII,
                    DespesaAduaneira = itemOrigem.DespesaAduaneira,
                    IOF = itemOrigem.IOF_II,
                };
                // The item update result replaces result. On failure the check at 292 ends the
                // loop.
                result = SetLegacyStageResult($"item:{item.GUID}", nfModelo5565_Itens.Update(item));

                if (result && HasCombustivelPayload(itemOrigem))
                {
                    // A fuel record with an empty GUID would be inserted. That is refused when the
                    // user's UserID is 0 or absent, and the failure gets its own diagnostic
                    // instead of a database message.
                    if (nFModelo5565_Itens_Combustivel.GUID == System.Guid.Empty && (_userBO?.UserID).GetValueOrDefault() == 0)
                    {
                        _lastDiagnostic = $"item-combustivel:{item.GUID}: usuário da sessão sem CadastroID válido";
                        result = false;
                        break;
                    }

                    // A non-empty GUID means an existing row, so it is updated; otherwise a new
                    // row is inserted.
                    ErrorComando resultadoCombustivel = nFModelo5565_Itens_Combustivel.GUID != System.Guid.Empty
                        ? nfModelo5565_Itens_Combustivel.Update(nFModelo5565_Itens_Combustivel)
                        : nfModelo5565_Itens_Combustivel.Insert(nFModelo5565_Itens_Combustivel);
                    result = SetLegacyStageResult($"item-combustivel:{item.GUID}", resultadoCombustivel);
                }

                if (result && HasImportacaoPayload(itemOrigem))
                {
                    // Same rule as fuel: a non-empty GUID updates the row, an empty one inserts
                    // it.
                    ErrorComando resultadoImportacao = nFModelo5565_Itens_Imposto_Importacao.GUID != System.Guid.Empty
                        ? nfModelo5565_Itens_Imposto_Importacao.Update(nFModelo5565_Itens_Imposto_Importacao)
                        : nfModelo5565_Itens_Imposto_Importacao.Insert(nFModelo5565_Itens_Imposto_Importacao);
                    result = SetLegacyStageResult($"item-importacao:{item.GUID}", resultadoImportacao);
                }

                // Stops at the first failing item. Items saved earlier in the loop stay written.
                if (!result)
                {
                    break;
                }
            }
        }
        if (result)
        {
            // Runs only after every item and its children have saved.
            var nfModelo5565_Destinatario = new Banco.NFModelo5565_Destinatario(_userBO);
            result = SetLegacyStageResult("destinatario", nfModelo5565_Destinatario.Update(_nfModelo5565_Destinatario));
        }
        if (result)
        {
            var nfModelo5565_Transporte = new Banco.NFModelo5565_Transporte(_userBO);
            ErrorComando transporteResult;
            // Given a transport, it is tied to this note and then updated or inserted by its GUID.
            // Given none, any stored transport row for the note is deleted.
            if (_nfModelo5565_Transporte != null)
            {
                _nfModelo5565_Transporte.NotaFiscalID = _nfModelo5565.NotaFiscalID;
                transporteResult = _nfModelo5565_Transporte.GUID != System.Guid.Empty
                    ? nfModelo5565_Transporte.Update(_nfModelo5565_Transporte)
                    : nfModelo5565_Transporte.Insert(_nfModelo5565_Transporte);
            }
            else
            {
                // Looks up the stored transport by note ID so that a transport removed by the
                // caller is also removed from the database.
                var nfModelo5565GetNFe = new Banco.NFModelo5565GetNFe();
                var transporteExistente = nfModelo5565GetNFe.Transporte_SelectByNotaFiscalID(_nfModelo5565.NotaFiscalID);
                // With no stored row, a synthetic success stands in, so a note that never had
                // transport still passes this stage.
                transporteResult = transporteExistente != null && transporteExistente.GUID != System.Guid.Empty
                    ? nfModelo5565_Transporte.Delete(transporteExistente.GUID)
                    : new ErrorComando { Success = true, LinhasAfetadas = 0, Mensagem = string.Empty };
            }

            result = SetLegacyStageResult("transporte", transporteResult);
        }
        if (result)
        {
            var nfModelo5565_Totais = new Banco.NFModelo5565_Totais(_userBO);
            // Totals are written with the preservation flag from the constructor.
            result = SetLegacyStageResult("totais", nfModelo5565_Totais.Update(_nfModelo5565_Totais, _preservarTotalNF));
        }
        // Unlike transport, a null billing object skips this stage and leaves any stored billing
        // row untouched.
        if (result && _nfModelo5565_Cobranca != null)
        {
            var nfModelo5565_Cobranca = new Banco.NFModelo5565_Cobranca(_userBO);
            // Tied to the current note before an upsert chosen by GUID, as with transport.
            _nfModelo5565_Cobranca.NotaFiscalID = _nfModelo5565.NotaFiscalID;
            ErrorComando resultadoCobranca = _nfModelo5565_Cobranca.GUID != System.Guid.Empty
                ? nfModelo5565_Cobranca.Update(_nfModelo5565_Cobranca)
                : nfModelo5565_Cobranca.Insert(_nfModelo5565_Cobranca);
            result = SetLegacyStageResult("cobranca", resultadoCobranca);
        }

        return result;
    }

    /// <summary>
    /// Turns a data-access result into a bool. A null command gives "stage:command-null". A failed
    /// one gives "stage:" plus Mensagem, or "stage:false" when Mensagem is blank. Success returns
    /// true and leaves _lastDiagnostic as it was.
    /// </summary>
    private bool SetLegacyStageResult(string stage, ErrorComando comando)
    {
        if (comando == null)
        {
            _lastDiagnostic = stage + ":command-null";
            return false;
        }

        if (!comando.Success)
        {
            _lastDiagnostic = string.IsNullOrWhiteSpace(comando.Mensagem)
                ? stage + ":false"
                : stage + ":" + comando.Mensagem;
            return false;
        }

        return true;
    }
}
