/*
 * Builds a multi-line free-text block from an initial text, then monophasic-tax notes, then
 * approximate-tax lines, in that order. The two small holder classes carry the inputs and are
 * immutable once built. Build passes every piece through a local AppendTexto, which trims it,
 * skips blanks and case-insensitive repeats, and puts line breaks only between entries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace SyriVia.Classes.Funcoes.NotaFiscal.NFModelo5565
{
    internal sealed class InformacaoTributoMonofasico
    {
        public string Texto { get; }
        public InformacaoTributoMonofasico(string texto)
        {
            Texto = texto;
        }
    }
    internal sealed class InformacaoTributoAproximado
    {
        public string Fonte { get; }
        public decimal Aliquota { get; }
        public decimal Valor { get; }
        public InformacaoTributoAproximado(string fonte, decimal aliquota, decimal valor)
        {
            Fonte = fonte;
            Aliquota = aliquota;
            Valor = valor;
        }
    }
    internal static class InformacoesComplementaresBuilder
    {
        internal static string Build(string infoOriginal, IEnumerable<InformacaoTributoMonofasico> observacoesMonofasicas, IEnumerable<InformacaoTributoAproximado> tributosAproximados)
        {
            StringBuilder builder = new StringBuilder();
            // Shared by every AppendTexto call, so a note equal to the initial text (ignoring case
            // and surrounding spaces) is dropped, and the first occurrence keeps its position.
            HashSet<string> textosAdicionados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            void AppendTexto(string texto)
            {
                if (string.IsNullOrWhiteSpace(texto))
                {
                    return;
                }
                texto = texto.Trim();
                if (!textosAdicionados.Add(texto))
                {
                    return;
                }
                // Breaks go only between entries, so the result has no leading or trailing
                // newline, and it is empty when every input was blank.
                if (builder.Length > 0)
                {
                    builder.AppendLine();
                }
                builder.Append(texto);
            }
            AppendTexto(infoOriginal);
            if (observacoesMonofasicas != null)
            {
                foreach (InformacaoTributoMonofasico o in observacoesMonofasicas)
                {
                    AppendTexto(o?.Texto);
                }
            }
            if (tributosAproximados != null)
            {
                foreach (InformacaoTributoAproximado d in tributosAproximados)
                {
                    // Skips null entries and any with Valor zero or negative, so such items add no
                    // line.
                    if (d != null && !(d.Valor <= 0m))
                    {
                        // Example: Fonte null, Aliquota 12.5, Valor 1234.5 gives "Valor aproximado
                        // dos tributos (alíquota 12.5%): R$ 1.234,50". The rate uses the current
                        // thread culture, while the value is always formatted as pt-BR.
                        StringBuilder stringBuilder = new StringBuilder((string.IsNullOrWhiteSpace(d.Fonte) ? "Valor aproximado dos tributos" : d.Fonte.Trim()));
                        if (d.Aliquota > 0m)
                        {
                            stringBuilder.Append($" (alíquota {d.Aliquota:0.##}%)");
                        }
                        stringBuilder.Append($": R$ {d.Valor.ToString("N2", CulturaBrasileira)}");
                        AppendTexto(stringBuilder.ToString());
                    }
                }
            }
            return builder.ToString();
        }
        /// <summary>
        /// Static readonly, so it is initialized once for the type before Build first reads it,
        /// even though it is declared after Build.
        /// </summary>
        private static readonly CultureInfo CulturaBrasileira = new CultureInfo("pt-BR");
    }
}
