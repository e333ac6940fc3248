/*
 * Carries one new sale row for a list: the company and person, contact and seller, status flags,
 * an activation pending item, and the due-date and payer choices offered as SelectOption lists.
 */
using System;
using System.Collections.Generic;
using SyriVia.Services.Companies;

namespace SyriVia.Classes.AcessoDados.MenuSync
{
    public class NovasVendas
    {
        public int EmpresaID { get; set; }
        public ActivationPending Pendencia { get; set; }
        public long PessoaID { get; set; }
        public Guid? GUID { get; set; }
        public string RazaoSocial { get; set; }
        public string NomeFantasia { get; set; }
        public string CNPJCPF { get; set; }
        public string Telefone { get; set; }
        public string Celular { get; set; }
        public DateTime DataCadastro { get; set; }
        public string NomeContato { get; set; }
        public string Vendedor { get; set; }
        public bool ConcluirFinanceiro { get; set; }
        public bool Ativo { get; set; }
        public string PrimeiraParcela { get; set; }
        /// <summary>
        /// In a custom format the slash and colon become the current culture's date and time
        /// separators; an unset DataCadastro gives text for year 0001.
        /// </summary>
        public string GeradoEm => DataCadastro.ToString("dd/MM/yyyy HH:mm:ss");

        public IEnumerable<SelectOption> OpcoesVencimento { get; set; }
        public IEnumerable<SelectOption> Pagadores { get; set; }
    }

}
