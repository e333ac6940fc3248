/*
 * Holds the outcome of one automatic boleto run: counters set by the service, plus per-receivable
 * items from which the other totals are recomputed on every read. An item is counted as generated,
 * failed or skipped by its Success, Skipped and BoletoID values. Selected receivables with no item
 * at all count as not processed.
 */
using SyriVia.Models.Billet;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SyriVia.Services.Payments;

public sealed class AutomaticBoletoGenerationResult
{
    public bool Success { get; set; }
    public string Message { get; set; }
    public string Periodo { get; set; }
    public string ModoExecucao { get; set; }
    public int? QuantidadeSolicitada { get; set; }
    public int TotalElegivel { get; set; }
    public int TotalSelecionado { get; set; }
    public int TotalInadimplenteTorveDor { get; set; }
    public int TotalTorveDorDistribuido { get; set; }
    public int TotalBradesco { get; set; }
    /// <summary>
    /// Generated requires a positive BoletoID as well as Success.
    /// </summary>
    public int TotalGerado => Items.Count(item => item != null && item.Success && item.BoletoID.HasValue && item.BoletoID.Value > 0);
    /// <summary>
    /// Failures exclude skipped items; TotalFalhaGeracao reports the same number under another
    /// name.
    /// </summary>
    public int TotalFalha => Items.Count(item => item != null && !item.Success && !item.Skipped);
    public int TotalFalhaGeracao => TotalFalha;
    /// <summary>
    /// Only items whose email was attempted count here, so a run with email sending off always
    /// reports zero.
    /// </summary>
    public int TotalEmailNaoEnviado => Items.Count(item => item != null && item.Success && item.EmailDispatchAttempted && !item.EmailSent);
    public int TotalIgnorado => Items.Count(item => item != null && item.Skipped);
    /// <summary>
    /// Selected receivables with no recorded item, clamped at zero.
    /// </summary>
    public int TotalNaoProcessado => Math.Max(0, TotalSelecionado - Items.Count(item => item != null));
    /// <summary>
    /// E.g. 10 selected with 7 generated, 1 skipped and 2 failed gives 10 and reconciles. A
    /// receivable left without an item still counts, through TotalNaoProcessado.
    /// </summary>
    public int TotalContabilizado => TotalGerado + TotalIgnorado + TotalFalhaGeracao + TotalNaoProcessado;
    public bool TotaisReconciliados => TotalSelecionado == TotalContabilizado;
    /// <summary>
    /// Sums Valor over every successful item; the service overwrites that value with the stored
    /// boleto's value when it can read the boleto.
    /// </summary>
    public decimal ValorTotalGerado => Items.Where(item => item != null && item.Success).Sum(item => item.Valor);
    public List<AutomaticBoletoGenerationItem> Items { get; } = new();
    public List<string> Errors { get; } = new();
}

public sealed class AutomaticBoletoGenerationItem
{
    public string OrigemConta { get; set; }
    public int ContaReceberID { get; set; }
    public long? BoletoID { get; set; }
    public long PessoaID { get; set; }
    public int EmpresaID { get; set; }
    public string CNPJ { get; set; }
    public string RazaoSocial { get; set; }
    public string NomeFantasia { get; set; }
    public DateTime? Vencimento { get; set; }
    public decimal Valor { get; set; }
    public bool Success { get; set; }
    public bool Skipped { get; set; }
    public bool EmailDispatchAttempted { get; set; }
    public bool EmailSent { get; set; }
    public string EmailError { get; set; }
    public string FailureStage { get; set; }
    public bool PersistencePending { get; set; }
    public BoletoExternalCreationState ExternalCreationState { get; set; }
    public string RecoverySqlPath { get; set; }
    public string Situacao { get; set; }
}
