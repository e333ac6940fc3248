/*
 * Turns a NationalPrintData snapshot into either PDF bytes or an HTML preview by passing it to
 * NationalDanfseDocument.Render and taking the Pdf or Svg member of the result. The remaining
 * classes hold that snapshot: NationalPrintData groups the note, provider, parties, service,
 * values, tax and submission blocks that the renderer reads. EffectiveServiceDescription supplies
 * the service text, falling back from the main description to the itemised lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SyriVia.Classes.Funcoes.Prints.Invoices.NFSeMunicipios;

namespace SyriVia.Services.Invoices.Nacional;

public static class NationalInvoicePdf
{
    /// <summary>
    /// When includeWatermark is false the watermark is replaced by an empty string, so a supplied
    /// value is dropped. When it is true the watermark is passed exactly as given, null included.
    /// </summary>
    public static byte[] Render(NationalPrintData data, string? watermark = null, bool includeWatermark = true)
        => NationalDanfseDocument.Render(data, includeWatermark ? watermark : string.Empty).Pdf;

    public static string RenderHtml(NationalPrintData data, string? watermark = null, bool includeWatermark = true)
    {
        // Uses the same render call and watermark rule as Render, but keeps the Svg member instead
        // of the PDF bytes.
        string markup = NationalDanfseDocument.Render(data, includeWatermark ? watermark : string.Empty).Svg;
        // The markup is concatenated inside the wrapper as it is. The class national-danfse and
        // the role and aria-label attributes are the only wrapping added.
        return "<div class=\"national-danfse\" role=\"document\" aria-label=\"Prévia do DANFSe\">" + markup + "</div>";
    }
}

/// <summary>
/// The members initialised with null! start out null until a caller assigns them. Tomador,
/// Destinatario, Intermediario, IBSCBS and Envio are declared nullable and may stay absent.
/// Tomador, Destinatario and Intermediario share the TomadorImpresso shape.
/// </summary>
public sealed class NationalPrintData
{
    public NotaImpresso Nota { get; set; } = null!;
    public PrestadorImpresso Prestador { get; set; } = null!;
    public TomadorImpresso? Tomador { get; set; }
    public TomadorImpresso? Destinatario { get; set; }
    public TomadorImpresso? Intermediario { get; set; }
    public ServicoImpresso Servico { get; set; } = null!;
    public List<ServicoItemImpresso> ServicoItens { get; set; } = null!;
    public ValoresImpresso Valores { get; set; } = null!;
    public IBSCBSImpresso? IBSCBS { get; set; }
    public InformacoesImpresso Informacoes { get; set; } = null!;
    public EnvioImpresso? Envio { get; set; }

    /// <summary>
    /// Prefers the trimmed Servico.Descricao. Otherwise it builds one line per item, ordered by
    /// Ordem, from its Descricao and Complemento. Blank parts are skipped, the rest are trimmed and
    /// joined with " — ", and blank lines are dropped. For example, with a blank main description
    /// and items (Ordem 2, "B", null) and (Ordem 1, " A ", "x"), the result is "A — x\nB".
    /// </summary>
    public string EffectiveServiceDescription()
    {
        // The null-conditional chain also covers a Servico that was never assigned, despite its
        // null! initialiser.
        string? principal = Servico?.Descricao?.Trim();
        if (!string.IsNullOrWhiteSpace(principal)) return principal!;

        // A null ServicoItens list is treated as empty, so the method then returns an empty
        // string. OrderBy is stable, so items with equal Ordem keep their list order.
        string[] linhas = (ServicoItens ?? Enumerable.Empty<ServicoItemImpresso>())
            .OrderBy(x => x.Ordem)
            .Select(x => string.Join(" — ", new[] { x.Descricao, x.Complemento }.Where(value => !string.IsNullOrWhiteSpace(value)).Select(value => value!.Trim())))
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .ToArray();

        return string.Join("\n", linhas);
    }
}

public sealed class NotaImpresso
{
    public Guid GUID { get; set; }
    public int Ambiente { get; set; }
    public string? Serie { get; set; }
    public long? Numero { get; set; }
    public DateTime Competencia { get; set; }
    public DateTimeOffset DataEmissao { get; set; }
    public int TipoEmitente { get; set; }
    public string? NaturezaOperacao { get; set; }
    public string? CodigoMunicipioEmissao { get; set; }
    public bool Enviada { get; set; }
    public bool Cancelada { get; set; }
    public bool Cancelar { get; set; }
    public bool EmProcessamento { get; set; }
    public bool ComErro { get; set; }
}

public sealed class ServicoImpresso
{
    public string? CodigoPaisPrestacao { get; set; }
    public string Descricao { get; set; } = null!;
    public string? CodigoTributacaoNacional { get; set; }
    public string? CodigoTributacaoMunicipal { get; set; }
    public string? CodigoNBS { get; set; }
    public string? CodigoMunicipioPrestacao { get; set; }
}

public sealed class ServicoItemImpresso
{
    public int Ordem { get; set; }
    public string Descricao { get; set; } = null!;
    public string? Complemento { get; set; }
}

/// <summary>
/// ValorServico is the one value here that is always present. Every other amount, rate and code is
/// nullable, so an unset value stays distinct from zero.
/// </summary>
public sealed class ValoresImpresso
{
    public decimal ValorServico { get; set; }
    public decimal? DescontoCondicionado { get; set; }
    public decimal? DescontoIncondicionado { get; set; }
    public string? MunicipioIncidencia { get; set; }
    public int? TributacaoISSQN { get; set; }
    public decimal? AliquotaISSQN { get; set; }
    public int? TipoRetencaoISSQN { get; set; }
    public int? TipoRetencaoPISCOFINS { get; set; }
    public decimal? ValorPIS { get; set; }
    public decimal? ValorCOFINS { get; set; }
    public decimal? RetencaoIR { get; set; }
    public decimal? RetencaoCSLL { get; set; }
    public decimal? RetencaoCP { get; set; }
    public decimal? PercentualTotalTributosSimplesNacional { get; set; }
    public decimal? TotalTributosFederais { get; set; }
    public decimal? TotalTributosEstaduais { get; set; }
    public decimal? TotalTributosMunicipais { get; set; }
    public decimal? PercentualTotalTributosFederais { get; set; }
    public decimal? PercentualTotalTributosEstaduais { get; set; }
    public decimal? PercentualTotalTributosMunicipais { get; set; }
}

public sealed class IBSCBSImpresso
{
    public int? FinalidadeNFSe { get; set; }
    public string? CST { get; set; }
    public string? CodigoClassificacaoTributaria { get; set; }
    public string? CodigoIndicadorOperacao { get; set; }
    public decimal? BaseCalculo { get; set; }
    public decimal? AliquotaIBSUF { get; set; }
    public decimal? ValorIBSUF { get; set; }
    public decimal? AliquotaIBSMunicipio { get; set; }
    public decimal? ValorIBSMunicipio { get; set; }
    public decimal? AliquotaCBS { get; set; }
    public decimal? ValorCBS { get; set; }
}

public sealed class InformacoesImpresso
{
    public string? InformacoesComplementares { get; set; }
}

/// <summary>
/// Every member is nullable, so any of these fields may be missing for a given note.
/// </summary>
public sealed class EnvioImpresso
{
    public long? NumeroNFSe { get; set; }
    public string? Chave { get; set; }
    public string? Situacao { get; set; }
    public bool? RetornoEstruturado { get; set; }
    public int? AmbienteGerador { get; set; }
    public int? CodigoSituacao { get; set; }
    public DateTimeOffset? DataProcessamentoFiscal { get; set; }
    public string? LocalEmissao { get; set; }
    public string? LocalPrestacao { get; set; }
    public string? LocalIncidencia { get; set; }
    public string? MunicipioIncidencia { get; set; }
    public string? TributacaoNacional { get; set; }
    public string? TributacaoMunicipal { get; set; }
    public string? NomePrestador { get; set; }
    public string? IMPrestador { get; set; }
    public string? TelefonePrestador { get; set; }
    public string? EmailPrestador { get; set; }
    public string? LogradouroPrestador { get; set; }
    public string? NumeroPrestador { get; set; }
    public string? ComplementoPrestador { get; set; }
    public string? BairroPrestador { get; set; }
    public string? MunicipioPrestador { get; set; }
    public string? CEPPrestador { get; set; }
    public decimal? BaseISS { get; set; }
    public decimal? AliquotaAplicada { get; set; }
    public decimal? ValorISS { get; set; }
    public decimal? TotalRetencoes { get; set; }
    public decimal? ValorServicoAutorizado { get; set; }
    public decimal? ValorLiquido { get; set; }
    public decimal? IBSCBS_vBC { get; set; }
    public decimal? IBSCBS_vIBSUF { get; set; }
    public decimal? IBSCBS_vIBSMun { get; set; }
    public decimal? IBSCBS_vIBSTot { get; set; }
    public decimal? IBSCBS_vCBS { get; set; }
    public decimal? IBSCBS_vTotNF { get; set; }
    public decimal? IBSCBS_pIBSUF { get; set; }
    public decimal? IBSCBS_pIBSMun { get; set; }
    public decimal? IBSCBS_pCBS { get; set; }
    public decimal? IBSCBS_pRedAliqUF { get; set; }
    public decimal? IBSCBS_pRedAliqMun { get; set; }
    public decimal? IBSCBS_pRedAliqCBS { get; set; }
    public decimal? IBSCBS_pAliqEfetUF { get; set; }
    public decimal? IBSCBS_pAliqEfetMun { get; set; }
    public decimal? IBSCBS_pAliqEfetCBS { get; set; }
    public decimal? IBSCBS_vCalcReeRepRes { get; set; }
    public string? IBSCBS_cLocalidadeIncid { get; set; }
    public string? IBSCBS_xLocalidadeIncid { get; set; }
}
