/*
 * A mutable record for one item: links to a fiscal note and its item, a service reference, a
 * description, a CFOP value, unit and total amounts, a place and subscriber type, and a set of tax
 * rates. It has no behaviour, and every member is an auto-property that callers fill and read.
 */
namespace SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62
{
    public sealed class DICIBootstrapItem62
    {
        public long NotaFiscalID { get; set; }
        public long NFItenID { get; set; }
        public long ServicoDiciID { get; set; }
        public string Descricao { get; set; }
        public int CFOP { get; set; }
        public decimal ValorUnit { get; set; }
        public decimal ValorUnitTrib { get; set; }
        /// <summary>
        /// Stored as given, because no member here derives it from ValorUnit or ValorUnitTrib.
        /// </summary>
        public decimal ValorTotal { get; set; }

        public string UF { get; set; }
        public int MunicipioID { get; set; }
        public int TipoAssinante { get; set; }

        public decimal AliquotaPIS { get; set; }
        public decimal AliquotaCOFINS { get; set; }
        public decimal AliquotaICMS { get; set; }
        public decimal ReducaoBaseCalculoICMS { get; set; }
        public decimal AliquotaFCP { get; set; }
        public decimal AliquotaCBS { get; set; }
        public decimal AliquotaIBSUF { get; set; }
        public decimal AliquotaIBSMunicipio { get; set; }
        public decimal AliquotaPISRetTrib { get; set; }
        public decimal AliquotaCOFINSRetTrib { get; set; }
        public decimal AliquotaCSLLRetTrib { get; set; }
        public decimal AliquotaIRRFRetTrib { get; set; }
    }
}
