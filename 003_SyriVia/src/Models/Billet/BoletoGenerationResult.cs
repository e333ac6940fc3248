/*
 * Reports the outcome of a boleto generation. It holds the identifiers and payment data obtained,
 * the status and error details, and flags that separate external creation from local persistence,
 * along with the attempt count and any skipped nosso número values.
 */
using System;
using System.Collections.Generic;

namespace SyriVia.Models.Billet;

public class BoletoGenerationResult
{
    public long? BoletoID { get; set; }

    public Guid? BoletoGuid { get; set; }

    public bool Success { get; set; }

    public string Message { get; set; }

    public string ExternalErrorCode { get; set; }

    public string LinhaDigitavel { get; set; }

    public string Barcode { get; set; }

    public string LinkBoleto { get; set; }

    public string GuidBoleto { get; set; }

    public string NossoNumero { get; set; }

    public string Status { get; set; }

    public DateTime? DataVencimento { get; set; }

    public BoletoExternalCreationState ExternalCreationState { get; set; }

    public bool LocalPersistenceCompleted { get; set; }

    public bool PersistencePending { get; set; }

    public string FailureStage { get; set; }

    public string RecoverySqlPath { get; set; }

    public int GenerationAttemptCount { get; set; }

    /// <summary>
    /// True only for a successful result with at least one skipped value: Success with one ignored
    /// number gives true, and an empty or null list gives false.
    /// </summary>
    public bool RecoveredFromDuplicateNossoNumero => IgnoredNossoNumeros != null
                                                    && IgnoredNossoNumeros.Count > 0
                                                    && Success;

    /// <summary>
    /// Starts as an empty list so the usual case needs no null check; assigning null makes
    /// RecoveredFromDuplicateNossoNumero false.
    /// </summary>
    public List<string> IgnoredNossoNumeros { get; set; } = new List<string>();
}
