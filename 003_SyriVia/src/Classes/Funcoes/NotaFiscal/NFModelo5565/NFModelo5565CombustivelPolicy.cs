using System;
using System.Collections.Generic;
using CombustivelDados = SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565_itens_Combustivel;

namespace SyriVia.Classes.Funcoes.NotaFiscal.NFModelo5565
{
    /// <summary>
    /// Rules for the fuel group (comb) of an NF-e item, shared by the fuel DAO, the insert/alter
    /// functions and 008's serializer: UFCons is a UF abbreviation (or EX) in upper case, and the
    /// origin group (origComb: indImport, cUFOrig, pOrig) is either left empty or given whole.
    /// </summary>
    public static class NFModelo5565CombustivelPolicy
    {
        private static readonly HashSet<string> UFs = new HashSet<string>(StringComparer.Ordinal)
        {
            "AC", "AL", "AP", "AM", "BA", "CE", "DF", "ES", "GO", "MA", "MT", "MS", "MG", "PA", "PB", "PR",
            "PE", "PI", "RJ", "RN", "RS", "RO", "RR", "SC", "SP", "SE", "TO", "EX"
        };

        // IBGE codes of the states (cUFOrig).
        private static readonly HashSet<int> CodigosUF = new HashSet<int>
        {
            11, 12, 13, 14, 15, 16, 17, 21, 22, 23, 24, 25, 26, 27, 28, 29, 31, 32, 33, 35, 41, 42, 43, 50, 51, 52, 53
        };

        /// <summary>
        /// Checks one fuel row and writes the normalised UFConsumo back into it.
        /// </summary>
        public static bool TryNormalizeAndValidate(CombustivelDados combustivel, out string erro)
        {
            if (combustivel == null)
            {
                erro = "Os dados de combustível do item não foram informados.";
                return false;
            }

            if (!TryNormalizeAndValidate(
                    combustivel.UFConsumo,
                    combustivel.Indicador_Importacao,
                    combustivel.Cod_UF_Importador,
                    combustivel.Percentual_Origem_UF,
                    out string ufConsumo,
                    out erro))
            {
                return false;
            }

            combustivel.UFConsumo = ufConsumo;
            return true;
        }

        /// <summary>
        /// " sp " gives "SP". Indicador de importação must be 0 (nacional) or 1 (importado); when any
        /// origin value is set, cUFOrig must be a state's IBGE code and pOrig above 0 and at most 100.
        /// </summary>
        public static bool TryNormalizeAndValidate(
            string ufConsumo,
            int indicadorImportacao,
            int codigoUFOrigem,
            decimal percentualOrigem,
            out string ufConsumoNormalizada,
            out string erro)
        {
            ufConsumoNormalizada = (ufConsumo ?? string.Empty).Trim().ToUpperInvariant();
            erro = null;

            if (ufConsumoNormalizada.Length == 0)
            {
                erro = "A UF de consumo do combustível é obrigatória.";
                return false;
            }

            if (!UFs.Contains(ufConsumoNormalizada))
            {
                erro = $"A UF de consumo do combustível '{ufConsumoNormalizada}' é inválida.";
                return false;
            }

            if (indicadorImportacao != 0 && indicadorImportacao != 1)
            {
                erro = "O indicador de importação do combustível deve ser 0 ou 1.";
                return false;
            }

            bool origemInformada = indicadorImportacao != 0 || codigoUFOrigem != 0 || percentualOrigem != 0;
            if (!origemInformada)
            {
                return true;
            }

            if (!CodigosUF.Contains(codigoUFOrigem))
            {
                erro = $"O código da UF de origem do combustível '{codigoUFOrigem}' é inválido.";
                return false;
            }

            if (percentualOrigem <= 0 || percentualOrigem > 100)
            {
                erro = "O percentual de origem do combustível deve ser maior que 0 e no máximo 100.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// origComb is written only when both the origin state and its percentage are given.
        /// </summary>
        public static bool ShouldSerializeOrigComb(int codigoUFOrigem, decimal percentualOrigem)
        {
            return codigoUFOrigem > 0 && percentualOrigem > 0;
        }
    }
}
