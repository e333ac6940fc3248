/*
 * Flat record of a note with its company, document, number, series, model and address fields, all
 * auto-properties with no checks.
 */
using System;

namespace SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62
{
    public class NFModelo62_NotasSemIbge
    {
        public Int64 NotaFiscalID { get; set; }
        public Guid? Guid { get; set; }
        public Int64 EmpresaID { get; set; }
        public String Empresa { get; set; }
        public String Documento { get; set; }
        public String Numero { get; set; }
        public String Serie { get; set; }
        public String Modelo { get; set; }
        public String Estado { get; set; }
        public String Cidade { get; set; }
        public String Cep { get; set; }
        /// <summary>
        /// Ibge is a plain string with no format or length check.
        /// </summary>
        public String Ibge { get; set; }
    }
}
