/*
 * Carries one plan line of a sales contact: a plan with quantity and value, an API consultation
 * item with its own value, and two read-only currency texts.
 */
using System;
using System.Globalization;

namespace SyriVia.Classes.AcessoDados.MenuSync
{
    public class ContatosComerciaisPlanos
    {
        public long ContatoComercialPlanoID { get; set; }
        public Guid? GUID { get; set; }
        public long ContatoComercialID { get; set; }

        // ===== Plano
        public int? PlanoID { get; set; }
        public string DescricaoPlano { get; set; }
        public int Quantidade { get; set; }
        public decimal Valor { get; set; }

        // ===== API Consulta
        public int? PlanoAPIID { get; set; }
        public string DescricaoAPI { get; set; }
        public decimal ValorAPI { get; set; }

        // ===== Metadados
        public int CadastroID { get; set; }
        public DateTime DataCadastro { get; set; }
        public DateTime? DataAtualizacao { get; set; }

        // ===== Auxiliares (formatação)
        public string ValorTexto => Valor.ToString("C", new CultureInfo("pt-BR"));
        /// <summary>
        /// Both text properties build a new pt-BR culture on every read and format as Brazilian
        /// real currency, so 1234.5 becomes R$ 1.234,50.
        /// </summary>
        public string ValorAPITexto => ValorAPI.ToString("C", new CultureInfo("pt-BR"));
    }
}
