/*
 * Holds what building one bank boleto yields: nosso número, optional due date, digitable line,
 * barcode and link.
 */
using System;

namespace SyriVia.Services.Boletos
{
    public class BoletoBancarioBuildResult
    {
        public string NossoNumero { get; set; } = string.Empty;
        public DateTime? DataVencimento { get; set; }
        public string LinhaDigitavel { get; set; } = string.Empty;
        public string Barcode { get; set; } = string.Empty;
        public string Link { get; set; } = string.Empty;
    }
}
