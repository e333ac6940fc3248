/*
 * Computes receivable due dates, with "today" taken in the Windows time zone E. South America
 * Standard Time, and defines the data carried through an annual renewal. People with their plans
 * feed a preview of installment rows, and the preview's counts, total and go-ahead are read from
 * those rows. Batch items wrap one preview each, and the batch summary derives every figure from
 * its item list and general failure. All derived properties are recomputed from the lists on each
 * read, so they reflect any later changes to those lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SyriVia.Services.Payments
{
    public static class ReceivableCalendar
    {
        /// <summary>
        /// Converts the current UTC instant to that zone and keeps only the date, so the day
        /// changes at local midnight there, not at the server's midnight. FindSystemTimeZoneById
        /// throws if the host does not know this zone id.
        /// </summary>
        public static DateTime Today => TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, TimeZoneInfo.FindSystemTimeZoneById("E. South America Standard Time")).Date;

        /// <summary>
        /// Clamps the day into 1 to the month's length, so DueDate(2023, 2, 31) gives 28 Feb 2023
        /// and day 0 gives the 1st. An invalid year or month still throws.
        /// </summary>
        public static DateTime DueDate(int year, int month, int day)
            => new DateTime(year, month, Math.Min(Math.Max(day, 1), DateTime.DaysInMonth(year, month)));

        /// <summary>
        /// Only November and December yield a year to renew, which is the following one: any date
        /// in Nov 2024 gives [2025], and October gives an empty array.
        /// </summary>
        public static int[] RenewalYears(DateTime date)
            => date.Month < 11 ? Array.Empty<int>() : new[] { date.Year + 1 };
    }

    public static class SaleReceivableCalendar
    {
        public static DateTime PurchaseDueDate(DateTime saleDate)
        {
            // Days 1 to 27 fall due the next day, so 27 Mar becomes 28 Mar.
            if (saleDate.Day < 28) return saleDate.Date.AddDays(1);
            // From day 28 on, the due date is the month's last day. That can be the sale day
            // itself, as with 28 Feb 2023 or 30 Apr.
            return new DateTime(saleDate.Year, saleDate.Month, DateTime.DaysInMonth(saleDate.Year, saleDate.Month));
        }

        /// <summary>
        /// Maps the reference day to a fixed due day in steps of five: day 8 gives 10 and day 23
        /// gives 25. Day 28 or later gives 28 in February and 30 in any other month, including
        /// months of 31 days.
        /// </summary>
        public static int LegacyRecurringDueDay(DateTime referenceDate)
        {
            if (referenceDate.Day <= 7) return 5;
            if (referenceDate.Day <= 12) return 10;
            if (referenceDate.Day <= 17) return 15;
            if (referenceDate.Day <= 22) return 20;
            if (referenceDate.Day <= 27) return 25;
            return referenceDate.Month == 2 ? 28 : 30;
        }
    }

    public sealed class AnnualRenewalPlan
    {
        public string Tipo { get; set; }
        public string Nome { get; set; }
        public int Quantidade { get; set; }
        public decimal Valor { get; set; }
        public bool Temporario { get; set; }
        public DateTime? Inicio { get; set; }
        public DateTime? Fim { get; set; }
    }

    public sealed class AnnualRenewalPerson
    {
        public long PessoaID { get; set; }
        public int? EmpresaID { get; set; }
        public string RazaoSocial { get; set; }
        public string NomeFantasia { get; set; }
        public string CNPJ { get; set; }
        public string Email { get; set; }
        public string Telefone { get; set; }
        public string Papel { get; set; }
        public string Situacao { get; set; }
        public bool Elegivel { get; set; }
        public List<AnnualRenewalPlan> Planos { get; set; } = new List<AnnualRenewalPlan>();
        /// <summary>
        /// Sums only non-temporary plans. An empty list gives 0.
        /// </summary>
        public decimal TotalPlano => Planos.Where(p => !p.Temporario).Sum(p => p.Valor);
    }

    public sealed class AnnualRenewalRow
    {
        public long PessoaID { get; set; }
        public int Mes { get; set; }
        public string Empresa { get; set; }
        public string CNPJ { get; set; }
        public string Papel { get; set; }
        public string Parcela { get; set; }
        public DateTime? Vencimento { get; set; }
        public decimal Valor { get; set; }
        public int FormaPagamento { get; set; }
        /// <summary>
        /// Codes 5, 2 and 1 have fixed labels. Any other code shows as generic text, so 3 gives
        /// "Pagamento online (3)".
        /// </summary>
        public string FormaPagamentoDescricao =>
            FormaPagamento == 5 ? "Cartão / Asaas" :
            FormaPagamento == 2 ? "Cartão / PagSeguro" :
            FormaPagamento == 1 ? "Boleto" : "Pagamento online (" + FormaPagamento + ")";
        public string Situacao { get; set; }
        public string Motivo { get; set; }
        public int? ContaReceberID { get; set; }
        public int? ReferenciaID { get; set; }
        public DateTime? ReferenciaVencimento { get; set; }
        public decimal? ReferenciaValor { get; set; }
        public string Descricao { get; set; }
        public string ReferenciaFingerprint { get; set; }
        public int Status { get; set; }
        public bool Quitado { get; set; }
        public bool Cancelado { get; set; }
    }

    public sealed class AnnualRenewalPreview
    {
        public int Ano { get; set; }
        public long PessoaSelecionadaID { get; set; }
        public long PessoaPagadoraID { get; set; }
        public bool Grupo { get; set; }
        public List<AnnualRenewalPerson> Pessoas { get; set; } = new List<AnnualRenewalPerson>();
        public List<AnnualRenewalRow> Parcelas { get; set; } = new List<AnnualRenewalRow>();
        public List<string> Impedimentos { get; set; } = new List<string>();
        /// <summary>
        /// These counts and Total match the exact Situacao texts. A row with any other status
        /// counts toward neither.
        /// </summary>
        public int Novas => Parcelas.Count(p => p.Situacao == "Será criada");
        public int Existentes => Parcelas.Count(p => p.Situacao == "Já existente");
        public decimal Total => Parcelas.Where(p => p.Situacao == "Será criada").Sum(p => p.Valor);
        /// <summary>
        /// Renewal needs at least one row to create and no impediments.
        /// </summary>
        public bool PodeRenovar => Novas > 0 && Impedimentos.Count == 0;
    }

    public sealed class AnnualRenewalResult
    {
        public AnnualRenewalPreview Previa { get; set; }
        public int Criadas { get; set; }
        public bool JaConcluida { get; set; }
    }

    public sealed class AnnualRenewalBatchItem
    {
        public long PessoaID { get; set; }
        public int Ano { get; set; }
        public AnnualRenewalPreview Previa { get; set; }
        public int Criadas { get; set; }
        public string Falha { get; set; }
        public bool Sucesso => string.IsNullOrEmpty(Falha);
        /// <summary>
        /// A failed item, or one that created nothing, adds no value to the batch total.
        /// </summary>
        public decimal ValorCriado => Sucesso && Criadas > 0 ? Previa.Total : 0m;
    }

    public sealed class AnnualRenewalBatchSummary
    {
        public DateTime DataReferencia { get; set; }
        public DateTimeOffset Inicio { get; set; }
        public DateTimeOffset Fim { get; set; }
        public TimeSpan Duracao { get; set; }
        public int[] Anos { get; set; } = Array.Empty<int>();
        public List<AnnualRenewalBatchItem> Itens { get; set; } = new List<AnnualRenewalBatchItem>();
        public string FalhaGeral { get; set; }
        public int ParcelasCriadas => Itens.Where(i => i.Sucesso).Sum(i => i.Criadas);
        public decimal ValorTotal => Itens.Sum(i => i.ValorCriado);
        /// <summary>
        /// Counts successful items that created no installments.
        /// </summary>
        public int UnidadesCompletas => Itens.Count(i => i.Sucesso && i.Criadas == 0);
        /// <summary>
        /// A general batch failure counts as one extra failure on top of the failed items.
        /// </summary>
        public int Falhas => Itens.Count(i => !i.Sucesso) + (string.IsNullOrEmpty(FalhaGeral) ? 0 : 1);
        /// <summary>
        /// Counts distinct paying people among successful single-company items that created
        /// installments. The Grupo == false test leaves out items with no preview.
        /// </summary>
        public int EmpresasRenovadas => Itens.Where(i => i.Sucesso && i.Criadas > 0 && i.Previa?.Grupo == false).Select(i => i.Previa.PessoaPagadoraID).Distinct().Count();
        public int GruposRenovados => Itens.Where(i => i.Sucesso && i.Criadas > 0 && i.Previa?.Grupo == true).Select(i => i.Previa.PessoaPagadoraID).Distinct().Count();
    }
}
