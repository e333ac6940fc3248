/*
 * These auto-properties form an IS block: code, classification, base, percentage and specific
 * rates, taxable unit and quantity, and ValorIS, which is stored rather than calculated.
 */
namespace NFModelo5565_lib.ItemNF.Impostos
{
    [System.Serializable()]
    public class IS
    {
        public string CSTIS { get; set; }
        public string ClassificacaoTributariaIS { get; set; }
        public decimal BaseCalculo { get; set; }
        public decimal AliquotaPercentual { get; set; }
        public decimal AliquotaEspecifica { get; set; }
        public string UnidadeTributavel { get; set; }
        public decimal QuantidadeTributavel { get; set; }
        public decimal ValorIS { get; set; }

        
    }
}
