/*
 * Builds upper-case Portuguese receivable descriptions from a company's plans and active APIs, and
 * joins the documents of grouped companies. Format puts plan 3 first, then the other plans by ID,
 * then the active APIs by ID. It renders each item with a price and joins them with " MAIS ".
 * FormatPlanCore and FormatApi supply the item names, NormalizeName tidies free-text names and
 * FormatPrice renders the amount in pt-BR currency format.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SyriVia.Classes.AcessoDados.Cadastros;

namespace SyriVia.Services.Payments;

public static class ReceivableDescriptionFormatter
{
    /// <summary>
    /// Quantities at or above this value print as unlimited.
    /// </summary>
    public const int UnlimitedQuantity = 999999999;
    public const string GroupPrefix = "Pagamento das empresas ";
    public const string GroupSeparator = ", ";

    public static string Format(
        IEnumerable<EmpresasPlanos>? plans,
        IEnumerable<EmpresasPlanosAPIs>? apis)
    {
        // Null and inactive APIs are dropped here, so they never appear in the description.
        var apiItems = (apis ?? Enumerable.Empty<EmpresasPlanosAPIs>())
            .Where(api => api != null && api.Ativo)
            .OrderBy(api => api.PlanoAPIID)
            .ToList();
        var planItems = (plans ?? Enumerable.Empty<EmpresasPlanos>())
            .Where(plan => plan != null)
            .OrderBy(plan => plan.PlanoID == 3 ? 0 : 1)
            .ThenBy(plan => plan.PlanoID)
            .Select(plan => FormatPlanCore(plan.PlanoID, plan.DescricaoPlano, plan.Quantidade, true)
                            + " POR " + FormatPrice(plan.Valor))
            .Concat(apiItems.Select(api => FormatApi(api) + " POR " + FormatPrice(api.Valor)))
            .ToList();

        // With no plans and no active APIs the text is "SERVIÇO DE EMISSÃO DE PLANOS.".
        var subject = planItems.Count == 0
            ? "SERVIÇO DE EMISSÃO DE PLANOS."
            : "SERVIÇO DE EMISSÃO DE " + string.Join(" MAIS ", planItems) + ".";

        // The suffix depends only on active APIs. Plan 2 with 10 notes at 99.9 gives "SERVIÇO DE
        // EMISSÃO DE NFE MODELO 55 ATÉ 10 NOTAS/MÊS POR R$ 99,90. SEM API.".
        return apiItems.Count == 0 ? subject + " SEM API." : subject;
    }

    /// <summary>
    /// A null plan gives an empty string.
    /// </summary>
    public static string FormatPlan(EmpresasPlanos plan)
        => plan != null ? FormatPlan(plan.PlanoID, plan.DescricaoPlano, plan.Quantidade) : string.Empty;

    public static string FormatPlan(int planId, string description, int quantity)
        => FormatPlanCore(planId, description, quantity, false);
    
    /// <summary>
    /// The financial flag picks the suffix: "/MÊS" inside Format and " POR MÊS" through FormatPlan.
    /// One note is singular, as in "ATÉ 1 NOTA POR MÊS".
    /// </summary>
    private static string FormatPlanCore(int planId, string description, int quantity, bool financial)
    {
        var namedPlan = planId switch
        {
            1 => "NFE MODELO 21/22",
            2 => "NFE MODELO 55",
            3 => "NFCOM MODELO 62",
            4 => "NOTA FATURA",
            5 => "NFSE",
            _ => string.IsNullOrWhiteSpace(description)
                ? "PLANO " + planId.ToString(CultureInfo.InvariantCulture)
                : NormalizeName(description)
        };
        
        var limit = quantity >= UnlimitedQuantity
            ? "QUANTIDADE ILIMITADA"
            : "ATÉ " + quantity.ToString(CultureInfo.InvariantCulture) + (quantity == 1 ? " NOTA" : " NOTAS")
              + (financial ? "/MÊS" : " POR MÊS");
        
        return namedPlan + " " + limit;
    }

    public static string FormatApi(EmpresasPlanosAPIs? api)
    {
        // Null or inactive APIs give an empty string; Format never passes them.
        if (api == null || !api.Ativo)
            return string.Empty;

        switch (api.PlanoAPIID)
        {
            case 1: return "API NFCOM MODELO 62";
            case 2: return "API PESSOAS";
            case 3: return "API NFCOM MODELO 62 + PESSOAS";
            case 4: return "CONSULTA NF TERCEIROS";
        }

        // NomePlanoAPI wins over DescricaoPlanoAPI. When both are blank, the label is "API" plus
        // the ID.
        var name = !string.IsNullOrWhiteSpace(api.NomePlanoAPI)
            ? api.NomePlanoAPI
            : api.DescricaoPlanoAPI;
        if (string.IsNullOrWhiteSpace(name))
            return "API " + api.PlanoAPIID.ToString(CultureInfo.InvariantCulture);

        var normalized = NormalizeName(name);
        // Four spellings of the model 55 API merge into one label after normalization, so "api nfe
        // 55." becomes "API NFE MODELO 55".
        return normalized is "API NF 55" or "API NFE 55" or "API NF MODELO 55" or "API NFE MODELO 55"
            ? "API NFE MODELO 55"
            : normalized;
    }

    public static string FormatGroupedCompany(string? document, bool ownCompany = false)
    {
        var clean = (document ?? string.Empty).Trim();
        // Blank input gives an empty string, and the own-company marker follows the document
        // without a space.
        return clean.Length == 0 ? string.Empty : clean + (ownCompany ? "(Própria)" : string.Empty);
    }

    public static string FormatGroup(IEnumerable<string?>? companies)
    {
        // Drops blank entries, trims the rest and removes case-sensitive duplicates, then joins
        // them with the separator after the prefix. If nothing usable remains, the result is an
        // empty string.
        var distinct = (companies ?? Enumerable.Empty<string?>())
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .Select(item => item!.Trim())
            .Distinct(StringComparer.Ordinal);
        var joined = string.Join(GroupSeparator, distinct);
        return joined.Length == 0 ? string.Empty : GroupPrefix + joined;
    }

    private static string NormalizeName(string value)
        => string.Join(" ", value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
            .TrimEnd('.')
            .ToUpperInvariant();

    private static string FormatPrice(decimal value)
        => "R$ " + decimal.Round(value, 2, MidpointRounding.AwayFromZero)
            .ToString("N2", CultureInfo.GetCultureInfo("pt-BR"));
}
