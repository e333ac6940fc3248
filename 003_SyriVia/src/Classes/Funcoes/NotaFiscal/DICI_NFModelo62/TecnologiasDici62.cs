/*
 * Supplies technology codes and display labels for selection lists. Nome first looks a code up in
 * the local label table, then in the Description of the matching DICI.eTipoTecnologia member, and
 * otherwise returns a generic legacy label. ParaServico offers the fixed service codes in listed
 * order and adds the current code when it is outside them, so a stored value stays selectable.
 * Todas offers every enum value except SEM_DICI.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace SyriVia.Classes.Funcoes.NotaFiscal.DICI_NFModelo62;

public static class TecnologiasDici62
{
    public const string MensagemNrLegado =
        "Selecione NR NSA ou NR SA para substituir a tecnologia 5G legado (NR).";

    /// <summary>
    /// ParaServico yields codes in this order. Codes 4 and 5 have no entry in Nomes, so Nome labels
    /// them through its enum fallback.
    /// </summary>
    private static readonly int[] CodigosServico =
    {
        13, 12, 18, 33, 14, 10, 17, 31,
        1, 2, 4, 5, 7, 8, 9, 11, 15, 16, 19, 24, 27, 34, 35, 36
    };

    private static readonly IReadOnlyDictionary<int, string> Nomes =
        new Dictionary<int, string>
        {
            [1]  = "ADSL (ADSL1)",
            [2]  = "ADSL (ADSL2)",
            [7]  = "2,5G (CDMA2000)",
            [8]  = "TV via satélite (DTH)",
            [9]  = "2G (EDGE)",
            [10] = "Ethernet (ETHERNET)",
            [11] = "Frame Relay (FR)",
            [12] = "Fibra no prédio (FTTB)",
            [13] = "Fibra em casa (FTTH)",
            [14] = "Acesso fixo sem fio (FWA)",
            [15] = "2G (GPRS)",
            [16] = "2G (GSM)",
            [17] = "Link dedicado (HDSL)",
            [18] = "Fibra + cabo coaxial (HFC)",
            [19] = "3G (HSDPA)",
            [24] = "4G (LTE)",
            [26] = "5G legado (NR) — selecione NSA ou SA",
            [27] = "OFDMA (OFDMA/TDD)",
            [31] = "Internet via satélite (VSAT)",
            [33] = "Internet via rádio (Wi-Fi)",
            [34] = "WiMAX (WIMAX)",
            [35] = "5G Non Stand Alone (NR NSA)",
            [36] = "5G Stand Alone (NR SA)"
        };

    /// <summary>
    /// Indica se um tipo de banda e tecnologia da modelo 62 devem ser classificados
    /// como NR NSA ou NR SA antes do envio do DICI.
    /// </summary>
    public static bool PrecisaClassificarNr(int tipoBanda, int tipoTecnologia) =>
        tipoBanda > 0 && tipoTecnologia == (int)DICI.eTipoTecnologia.NR;

    public sealed record Opcao(int Codigo, string Nome);

    public static string Nome(int codigo)
    {
        // Zero and negative codes give an empty label without any lookup.
        if (codigo <= 0) return string.Empty;
        if (Nomes.TryGetValue(codigo, out string? nome)) return nome;

        // A code with no named member prints as its digits and finds no field, so it ends at the
        // fallback, such as "Tecnologia 99 (legado)".
        var enumValue = (DICI.eTipoTecnologia)codigo;
        return typeof(DICI.eTipoTecnologia).GetField(enumValue.ToString())?.GetCustomAttribute<DescriptionAttribute>()?.Description
               ?? $"Tecnologia {codigo} (legado)";
    }

    public static IEnumerable<Opcao> ParaServico(int tecnologiaAtual = 0)
    {
        foreach (var codigo in CodigosServico)
            yield return new Opcao(codigo, Nome(codigo));

        // Code 26 is not among the service codes, so a service already on 26 gets it appended,
        // labelled with the request to pick NSA or SA.
        if (tecnologiaAtual > 0 && !CodigosServico.Contains(tecnologiaAtual))
            yield return new Opcao(tecnologiaAtual, Nome(tecnologiaAtual));
    }

    public static IEnumerable<Opcao> Todas() =>
        Enum.GetValues<DICI.eTipoTecnologia>()
            .Where(tecnologia => tecnologia != DICI.eTipoTecnologia.SEM_DICI)
            .Select(tecnologia => new Opcao((int)tecnologia, Nome((int)tecnologia)));
}
