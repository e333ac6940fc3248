/*
 * Validates, normalizes and computes the import data of a model 55 invoice. Import document
 * numbers (DI or DUImp) are stripped of whitespace and separators before any check. Per-item tax
 * values come from each item's bases and percentage rates, and the totals are summed from those
 * per-item results. TryValidate checks the header fields in a fixed order and then each item,
 * returning the first failure message. NormalizarDadosDaOperacaoExterior and
 * AplicarValoresCalculados write into the objects passed to them. The policy class holds no state.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565;

namespace SyriVia.Classes.Funcoes.NotaFiscal.NFModelo5565
{
    /// <summary>
    /// Valores calculados de um item na importação de mercadorias no NF-e modelo 55.
    /// </summary>
    public class NFModelo5565ImportacaoValores
    {
        public decimal ValorProduto { get; set; }
        public decimal ValorIcms { get; set; }
        public decimal ValorIpi { get; set; }
        /// <summary>
        /// Always holds the computed IPI, while ValorIpi is zero when the operation is not subject
        /// to IPI; CalcularTotais sums this one.
        /// </summary>
        public decimal ValorIpiTotal { get; set; }
        public decimal ValorPis { get; set; }
        public decimal ValorCofins { get; set; }
        public decimal ValorII { get; set; }
    }

    /// <summary>
    /// Filled by CalcularTotais: each Base* field adds the item's input base and each tax field
    /// adds the value computed by CalcularItem.
    /// </summary>
    public class NFModelo5565ImportacaoTotais
    {
        public decimal TotalProdutos { get; set; }
        public decimal BaseIcms { get; set; }
        public decimal ValorIcms { get; set; }
        public decimal BaseIPI { get; set; }
        public decimal IPI { get; set; }
        public decimal BasePis { get; set; }
        public decimal PIS { get; set; }
        public decimal BaseCofins { get; set; }
        public decimal COFINS { get; set; }
        public decimal BaseII { get; set; }
        public decimal II { get; set; }
        public decimal Outro { get; set; }
        public decimal DespesaAduaneira { get; set; }
        public decimal IOF { get; set; }
        public decimal IPIDevolvido { get; set; }
        public decimal TotalNF { get; set; }
    }

    public static class NFModelo5565ImportacaoPolicy
    {
        /// <summary>
        /// Null becomes empty; after trimming and uppercasing, every whitespace, dot, slash and
        /// hyphen is removed, so "12.345-6" becomes "123456". Applying it again changes nothing, so
        /// already normalized input is safe to pass.
        /// </summary>
        public static string NormalizarDocumento(string numero)
        {
            return Regex.Replace((numero ?? string.Empty).Trim().ToUpperInvariant(), "[\\s./-]", string.Empty);
        }

        /// <summary>
        /// Matches only the normalized 15-character shape of two digits, "BR" and eleven digits, so
        /// a DUImp typed with a hyphen before its last digit still matches.
        /// </summary>
        public static bool EhDuimp(string numero)
        {
            return Regex.IsMatch(NormalizarDocumento(numero), "^[0-9]{2}BR[0-9]{11}$");
        }

        /// <summary>
        /// Returns an empty string when the normalized number fits, or when the capacity is -1,
        /// which skips the check. Otherwise it returns a message with both lengths; for example,
        /// capacity 10 and a 15-character number produce the message.
        /// </summary>
        public static string ValidarCapacidadeDocumento(string numero, int capacidade)
        {
            if (capacidade == -1 || NormalizarDocumento(numero).Length <= capacidade)
                return string.Empty;

            return $"O banco permite apenas {capacidade} caracteres em NumeroDI, mas o documento informado possui " +
                   $"{NormalizarDocumento(numero).Length}. A ampliação de NumeroDI para VARCHAR(15) deve ser aplicada " +
                   "manualmente no banco antes de salvar esta nota. Nenhum dígito será truncado.";
        }

        /// <summary>
        /// Throws when the source is null or has a blank number. Otherwise it copies the source
        /// into a new record bound to the given note and item ids. The number is normalized, null
        /// text fields become empty strings, and the CNPJ loses whitespace, dots, slashes and
        /// hyphens but is not uppercased.
        /// </summary>
        public static NFModelo5565_itens_Declaracao_Importacao CriarDeclaracaoPorItem(
            NFModelo5565_itens_Declaracao_Importacao origem,
            long notaFiscalID,
            long nfItemID)
        {
            if (origem == null || string.IsNullOrWhiteSpace(origem.NumeroDI))
                throw new InvalidOperationException(
                    "Os dados da DI/DUImp não foram informados para o item de importação.");

            return new NFModelo5565_itens_Declaracao_Importacao
            {
                NotaFiscalID   = notaFiscalID,
                NFItenID       = nfItemID,
                NumeroDI       = NormalizarDocumento(origem.NumeroDI),
                DataDI         = origem.DataDI,
                LocalDesembaraco = origem.LocalDesembaraco ?? string.Empty,
                UFDesembaraco  = origem.UFDesembaraco      ?? string.Empty,
                DataDesembaraco = origem.DataDesembaraco,
                ViaTransporte  = origem.ViaTransporte       ?? string.Empty,
                ValorAFRMM     = origem.ValorAFRMM,
                TipoIntermedio = origem.TipoIntermedio      ?? string.Empty,
                CNPJ           = Regex.Replace(origem.CNPJ ?? string.Empty, "[\\s./-]", string.Empty),
                UFTerceiro     = origem.UFTerceiro          ?? string.Empty,
                Exportador     = origem.Exportador          ?? string.Empty
            };
        }

        /// <summary>
        /// For a DI the addition must be 1 to 999 with no leading zero: "7" and "999" pass, while
        /// "0", "007", "1000" and null fail. For a DUImp only a blank value passes.
        /// </summary>
        public static bool AdicaoValida(string numeroDocumento, string adicao)
        {
            // Na DUImp, o grupo de adição do item não é preenchido.
            return EhDuimp(numeroDocumento)
                ? string.IsNullOrWhiteSpace(adicao)
                : Regex.IsMatch(adicao ?? string.Empty, "^[1-9][0-9]{0,2}$");
        }

        /// <summary>
        /// Returns empty when valid. The length limit applies to the normalized value, so
        /// separators don't count toward the 15 characters. Any value containing "BR" must match
        /// the DUImp shape, while values without "BR" pass as DI numbers of 1 to 15 characters.
        /// </summary>
        public static string ValidarDocumento(string documento)
        {
            var numero = NormalizarDocumento(documento);
            if (numero.Length == 0 || numero.Length > 15)
                return "Informe o documento de importação com até 15 caracteres sem máscara. " +
                       "Exemplo de formato da DUImp: AABRNNNNNNNNNN-D (hífen opcional).";

            if (numero.Contains("BR") && !EhDuimp(numero))
                return "DUImp inválida. Exemplo de formato: AABRNNNNNNNNNN-D (2 dígitos do ano + BR + " +
                       "10 dígitos sequenciais + verificador). Hífen opcional.";

            return string.Empty;
        }

        /// <summary>
        /// Rates are percentages, so a base of 1000 at 12 gives 120. Only the product value is
        /// rounded, to two places through the total helper; the tax values keep full decimal
        /// precision.
        /// </summary>
        public static NFModelo5565ImportacaoValores CalcularItem(
            NFModelo5565_Itens item,
            bool ipiSujeito)
        {
            var valorIpi = item.BaseIPI * item.AliqIpi / 100m;
            return new NFModelo5565ImportacaoValores
            {
                ValorProduto = NFModelo5565TotalHelper.CalcularValorProduto(item.Quantidade, item.ValorUnit),
                ValorIcms = item.BaseIcms * item.AliqIcms / 100m,
                ValorIpi = ipiSujeito ? valorIpi : 0m,
                ValorIpiTotal = valorIpi,
                ValorPis = item.BaseCalculoPis * item.AliquotaPis / 100m,
                ValorCofins = item.BaseCalculoCofins * item.AliquotaCofins / 100m,
                ValorII = item.BaseCalculoII * item.AliquotaII / 100m
            };
        }

        /// <summary>
        /// A null sequence is treated as empty and null items are skipped. IPI sums ValorIpiTotal,
        /// so it includes the computed IPI even when ipiSujeito is false.
        /// </summary>
        public static NFModelo5565ImportacaoTotais CalcularTotais(
            System.Collections.Generic.IEnumerable<NFModelo5565_Itens> itens,
            bool ipiSujeito,
            int finalidade)
        {
            var totais = new NFModelo5565ImportacaoTotais();
            foreach (var item in itens ?? System.Linq.Enumerable.Empty<NFModelo5565_Itens>())
            {
                if (item == null)
                    continue;

                var valor = CalcularItem(item, ipiSujeito);
                totais.TotalProdutos += valor.ValorProduto;
                totais.BaseIcms += item.BaseIcms;
                totais.ValorIcms += valor.ValorIcms;
                totais.BaseIPI += item.BaseIPI;
                totais.IPI += valor.ValorIpiTotal;
                totais.BasePis += item.BaseCalculoPis;
                totais.PIS += valor.ValorPis;
                totais.BaseCofins += item.BaseCalculoCofins;
                totais.COFINS += valor.ValorCofins;
                totais.BaseII += item.BaseCalculoII;
                totais.II += valor.ValorII;
                totais.Outro += item.Outro;
                totais.DespesaAduaneira += item.DespesaAduaneira;
                totais.IOF += item.IOF_II;
                totais.IPIDevolvido += item.Valor_IPI_Devolvido;
            }

            // The invoice total is set to the summed ICMS base of the items; none of the other
            // sums enter it.
            totais.TotalNF = totais.BaseIcms;
            return totais;
        }

        /// <summary>
        /// Writes the computed values into the item, with ValorIpi zero when not subject to IPI,
        /// and mirrors the ICMS base, rate and value into the ICMS child when it exists. Without
        /// IPI the IPI child is removed; with IPI an existing child is updated but a missing one is
        /// never created.
        /// </summary>
        public static void AplicarValoresCalculados(NFModelo5565_Itens item, bool ipiSujeito)
        {
            var valor = CalcularItem(item, ipiSujeito);
            item.ValorIcms = valor.ValorIcms;
            item.ValorIpi = valor.ValorIpi;
            item.ValorPis = valor.ValorPis;
            item.ValorCofins = valor.ValorCofins;
            item.ValorII = valor.ValorII;

            if (item.Itens_ICMS != null)
            {
                item.Itens_ICMS.BaseCalculo = item.BaseIcms;
                item.Itens_ICMS.Aliquota = item.AliqIcms;
                item.Itens_ICMS.Valor = valor.ValorIcms;
            }

            if (!ipiSujeito)
            {
                item.Itens_IPI = null;
            }
            else if (item.Itens_IPI != null)
            {
                item.Itens_IPI.BaseCalculo = item.BaseIPI;
                item.Itens_IPI.Aliquota = item.AliqIpi;
                item.Itens_IPI.Valor = valor.ValorIpi;
            }

            item.IpiLiberado = ipiSujeito;
        }

        /// <summary>
        /// Returns true with an empty message when the operation is not an import; otherwise each
        /// check stops at the first failure. Dates must differ from default(DateTime), the local
        /// and the exporter must be at most 60 characters after trimming, and the transport mode
        /// must parse as an integer from 1 to 13.
        /// </summary>
        public static bool TryValidate(AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565 nota, bool operacaoImportacao, out string mensagem)
        {
            mensagem = string.Empty;
            if (!operacaoImportacao)
                return true;

            var documento = NormalizarDocumento(nota.NumeroDI);
            var erroDocumento = ValidarDocumento(documento);
            if (erroDocumento.Length > 0) { mensagem = erroDocumento; return false; }
            if (nota.DataDI == default || nota.DataDesembaraco == default)
            { mensagem = "Informe as datas do documento de importação e do desembaraço."; return false; }
            if (string.IsNullOrWhiteSpace(nota.LocalDesembaraco) || nota.LocalDesembaraco.Trim().Length > 60 || !UfValida(nota.UFDesembaraco))
            { mensagem = "Informe o local e a UF de desembaraço válidos."; return false; }
            if (!int.TryParse(nota.ViaTransporte, out var via) || via < 1 || via > 13)
            { mensagem = "Informe a via de transporte internacional da importação."; return false; }
            if (nota.ValorAFRMM < 0m) { mensagem = "O valor da AFRMM não pode ser negativo."; return false; }
            // Compared exactly, with no trimming, so " 1" fails.
            if (nota.TipoIntermedio != "1" && nota.TipoIntermedio != "2" && nota.TipoIntermedio != "3")
            { mensagem = "Informe a forma de importação."; return false; }

            // For modes 2 and 3 the normalized CNPJ must be 12 uppercase letters or digits
            // followed by 2 digits, and the third-party UF must be valid.
            if (nota.TipoIntermedio != "1" &&
                (!Regex.IsMatch(NormalizarDocumento(nota.CNPJ), "^[A-Z0-9]{12}[0-9]{2}$") || !UfValida(nota.UFTerceiro)))
            { mensagem = "Informe o CNPJ e a UF do adquirente ou encomendante na importação por conta e ordem ou por encomenda."; return false; }
            if (string.IsNullOrWhiteSpace(nota.Exportador) || nota.Exportador.Trim().Length > 60)
            { mensagem = "Informe o código do exportador, com até 60 caracteres."; return false; }

            // Counts null entries too, so "Item 3" always names the third position in the list.
            var item = 0;
            foreach (var itemNota in nota.NotaFiscalItem ?? System.Linq.Enumerable.Empty<NFModelo5565_Itens>())
            {
                item++;
                if (itemNota == null) continue;
                if (!AdicaoValida(documento, itemNota.Adicao))
                { mensagem = EhDuimp(documento) ? $"Item {item}: na DUImp, a adição deve ficar em branco." : $"Item {item}: informe uma adição de 1 a 999."; return false; }
                if (new[] { itemNota.BaseIcms, itemNota.AliqIcms, itemNota.BaseIPI, itemNota.AliqIpi,
                        itemNota.BaseCalculoPis, itemNota.AliquotaPis, itemNota.BaseCalculoCofins, itemNota.AliquotaCofins,
                        itemNota.BaseCalculoII, itemNota.AliquotaII, itemNota.Outro, itemNota.DespesaAduaneira,
                        itemNota.IOF_II }.Any(valor => valor < 0m))
                { mensagem = $"Item {item}: os valores de importação não podem ser negativos."; return false; }
            }
            return true;
        }

        /// <summary>
        /// The two clearings are independent: a note that is neither an import nor an export loses
        /// both groups of fields.
        /// </summary>
        public static void NormalizarDadosDaOperacaoExterior(AcessoDados.NotasFiscais.NFModelo5565.NFModelo5565 nota, bool importacao, bool exportacao)
        {
            if (!importacao)
            {
                nota.NumeroDI = string.Empty; nota.DataDI = default; nota.DataDesembaraco = default;
                nota.LocalDesembaraco = string.Empty; nota.UFDesembaraco = string.Empty;
                nota.ViaTransporte = string.Empty; nota.ValorAFRMM = 0m; nota.TipoIntermedio = string.Empty;
                nota.CNPJ = string.Empty; nota.UFTerceiro = string.Empty; nota.Exportador = string.Empty;
            }

            if (!exportacao)
            {
                nota.DestinatarioExportacaoUF = string.Empty;
                nota.DestinatarioExportacaoLocalEmbarq = string.Empty;
                nota.DestinatarioExportacaoLocalDespacho = string.Empty;
            }
        }

        /// <summary>
        /// Exact, case-sensitive match against the 27 state codes with no trimming, so "sp" or "
        /// SP" fail.
        /// </summary>
        private static bool UfValida(string uf)
            => Regex.IsMatch(uf ?? string.Empty,
                "^(AC|AL|AP|AM|BA|CE|DF|ES|GO|MA|MT|MS|MG|PA|PB|PR|PE|PI|RJ|RN|RS|RO|RR|SC|SP|SE|TO)$");
    }
}
