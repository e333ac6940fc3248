/*
 * Holds the values a due-date change e-mail shows: who asked, the company and its document, the
 * old and new due dates, and the prorated charge. The first and next billing dates and amounts are
 * nullable, so either pair can be absent.
 */
using System;

namespace SyriVia.Classes.Funcoes.Email
{
    /// <summary>
    /// Dados consumidos pelo template de e-mail de alteração de vencimento.
    /// </summary>
    public class VencimentoAlteracaoEmailDados
    {
        public string Solicitante { get; set; }
        public string Empresa { get; set; }
        public string Documento { get; set; }
        public DateTime DataContratacao { get; set; }
        public DateTime DataAlteracao { get; set; }
        public DateTime VencimentoAnterior { get; set; }
        public DateTime NovoVencimento { get; set; }
        public bool CobrarProporcional { get; set; }
        public int DiasProporcionais { get; set; }
        public decimal ValorProporcional { get; set; }
        public DateTime? PrimeiroVencimento { get; set; }
        public decimal? PrimeiroValor { get; set; }
        public DateTime? ProximoVencimento { get; set; }
        public decimal? ProximoValor { get; set; }
    }
}
