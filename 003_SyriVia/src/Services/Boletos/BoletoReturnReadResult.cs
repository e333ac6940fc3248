/*
 * Collects the items read from one return file with its header data: generation date, optional
 * sequence number and file type.
 */
using System;
using System.Collections.Generic;
using BoletoNetCore;

namespace SyriVia.Services.Boletos
{
    public class BoletoReturnReadResult
    {
        public List<BoletoReturnReadItem> Items { get; set; } = new List<BoletoReturnReadItem>();
        public DateTime? DataGeracao { get; set; }
        public int? NumeroSequencial { get; set; }
        public TipoArquivo TipoArquivo { get; set; }
    }
}
