/*
 * Plain settable data for the contract-change email template: item lists and totals before and
 * after the change, proportional-charge figures, and upcoming due dates with their amounts. It has
 * no logic, so its collections and nullable members stay null unless the code that builds it sets
 * them.
 */
using System;
using System.Collections.Generic;
using SyriVia.Classes.Funcoes;

namespace SyriVia.Classes.Funcoes.Email
{
    /// <summary>
    /// Dados consumidos pelo template de e-mail de alteração contratual.
    /// </summary>
    public class PlanoAlteracaoEmailDados
    {
        public string Empresa { get; set; }
        public string CNPJ { get; set; }
        public string Solicitante { get; set; }
        public string Vendedor { get; set; }
        public DateTime DataContratacao { get; set; }
        public DateTime DataAlteracao { get; set; }
        public IReadOnlyCollection<string> ItensAnteriores { get; set; }
        public IReadOnlyCollection<string> Alteracoes { get; set; }
        public IReadOnlyCollection<string> ItensAtuais { get; set; }
        public decimal TotalAnterior { get; set; }
        public decimal TotalAtual { get; set; }
        /// <summary>
        /// Nullable, so it can hold true, false or no value, while DiasProporcionais and
        /// ValorProporcional simply default to zero.
        /// </summary>
        public bool? CobrarProporcional { get; set; }
        public int DiasProporcionais { get; set; }
        public decimal ValorProporcional { get; set; }
        public DateTime? PrimeiroVencimento { get; set; }
        public decimal? PrimeiroValor { get; set; }
        public DateTime? ProximoVencimento { get; set; }
        public decimal? ProximoValor { get; set; }
    }
}
