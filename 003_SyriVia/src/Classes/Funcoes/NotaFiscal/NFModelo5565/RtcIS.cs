/*
 * Property bag for an item's IS figures. Its nullable rate and quantity fields keep "not given"
 * apart from zero, and nothing here derives ValorIS from them.
 */
namespace SyriVia.Classes.Funcoes.NotaFiscal.NFModelo5565
{
    public class RtcIS
    {
        public bool Possui { get; set; }

        public decimal BaseCalculo { get; set; }

        public decimal? AliquotaPercentual { get; set; }

        public decimal? AliquotaEspecifica { get; set; }

        public string UnidadeTributavel { get; set; }

        public decimal? QuantidadeTributavel { get; set; }

        public decimal ValorIS { get; set; }

        public string CSTIS { get; set; } = "";

        public string ClassificacaoTributariaIS { get; set; } = "";
    }
}
