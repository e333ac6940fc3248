/*
 * Flat record of a note's ID, company, emitter details, number, series, certificate, registration
 * date and send type, with auto-properties only and no behavior.
 */
using System;

namespace SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62
{
    public class NFModelo62_NotasParadas
    {
        public Int64 NotaFiscalID { get; set; }
        /// <summary>
        /// Nullable Guid, so a row may carry no GUID at all.
        /// </summary>
        public Guid? Guid { get; set; }
        public Int64 EmpresaID { get; set; }
        public String Emitente { get; set; }
        public String EmitenteCnpj { get; set; }
        public String EmitenteUf { get; set; }
        public String Numero { get; set; }
        public String Serie { get; set; }
        public String Certificado { get; set; }
        public DateTime DataCadastro { get; set; }
        public String TipoEnvio { get; set; }
    }
}
