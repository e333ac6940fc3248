/*
 * Checks the invoice month and year and turns them into a yyyyMM competence string. When no
 * invoice change is requested, it succeeds with an empty competence and no errors.
 */
using System;
using System.Collections.Generic;

namespace SyriVia.Classes.Funcoes.NotaFiscal.NFModelo62
{
    public static class NFModelo62FaturaImportacaoPolicy
    {
        public static bool TryResolverCompetencia(bool mudarFatura, int? mesFatura, int? anoFatura, out string competencia,
            out IReadOnlyList<string> erros)
        {
            competencia = string.Empty;
            erros = Array.Empty<string>();

            if (!mudarFatura)
                return true;

            // Both fields are checked before returning, so a bad month and a bad year are reported
            // together.
            List<string> mensagens = new List<string>();
            if (!mesFatura.HasValue || mesFatura.Value < 1 || mesFatura.Value > 12)
                mensagens.Add("Selecione um mês de fatura válido.");

            if (!anoFatura.HasValue || anoFatura.Value < 1 || anoFatura.Value > 9999)
                mensagens.Add("Selecione um ano de fatura válido.");

            erros = mensagens;
            if (mensagens.Count > 0)
                return false;

            // Invariant culture keeps the output digits fixed; month 3 of year 1 gives "000103".
            competencia = new DateTime(anoFatura.Value, mesFatura.Value, 1).ToString("yyyyMM", System.Globalization.CultureInfo.InvariantCulture);
            return true;
        }
    }
}
