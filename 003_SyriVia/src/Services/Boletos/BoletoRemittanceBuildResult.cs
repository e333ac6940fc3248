/*
 * Carries a built remittance file as raw bytes with its boleto count, total value and
 * BoletoNetCore file type.
 */
using System;
using BoletoNetCore;

namespace SyriVia.Services.Boletos
{
    public class BoletoRemittanceBuildResult
    {
        public byte[] Content { get; set; } = Array.Empty<byte>();
        public int QuantidadeBoletos { get; set; }
        public decimal ValorTotal { get; set; }
        public TipoArquivo TipoArquivo { get; set; }
    }
}
