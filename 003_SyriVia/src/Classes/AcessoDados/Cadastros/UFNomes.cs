using System;
using System.Collections.Generic;

namespace SyriVia.Classes.AcessoDados.Cadastros
{
    /// <summary>
    /// State name of a UF abbreviation, for the Estado/UF_Str texts of the register rows.
    /// </summary>
    internal static class UFNomes
    {
        private static readonly Dictionary<string, string> Nomes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["AC"] = "Acre", ["AL"] = "Alagoas", ["AP"] = "Amapá", ["AM"] = "Amazonas", ["BA"] = "Bahia", ["CE"] = "Ceará",
            ["DF"] = "Distrito Federal", ["ES"] = "Espírito Santo", ["GO"] = "Goiás", ["MA"] = "Maranhão", ["MT"] = "Mato Grosso",
            ["MS"] = "Mato Grosso do Sul", ["MG"] = "Minas Gerais", ["PA"] = "Pará", ["PB"] = "Paraíba", ["PR"] = "Paraná",
            ["PE"] = "Pernambuco", ["PI"] = "Piauí", ["RJ"] = "Rio de Janeiro", ["RN"] = "Rio Grande do Norte",
            ["RS"] = "Rio Grande do Sul", ["RO"] = "Rondônia", ["RR"] = "Roraima", ["SC"] = "Santa Catarina",
            ["SP"] = "São Paulo", ["SE"] = "Sergipe", ["TO"] = "Tocantins"
        };

        /// <summary>
        /// "SP" gives "São Paulo"; anything that is not a Brazilian UF (EX, blank, null) gives "".
        /// </summary>
        public static string Nome(string uf)
        {
            return uf != null && Nomes.TryGetValue(uf.Trim(), out var nome) ? nome : string.Empty;
        }
    }
}
