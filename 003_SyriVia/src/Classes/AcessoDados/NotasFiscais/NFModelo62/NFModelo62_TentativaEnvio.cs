/*
 * Represents one send attempt for a note. It records the note and company, environment, series and
 * number, key, digest, batch, XML content and relative path, origin, status and protocol reply, an
 * active flag, and timestamps for creation, last try, finishing and error.
 */
using System;

namespace SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo62
{
    public class NFModelo62_TentativaEnvio
    {
        public long ID { get; set; }
        public long NotaFiscalID { get; set; }
        public int EmpresaID { get; set; }
        public int TipoAmbiente { get; set; }
        public int Serie { get; set; }
        public int NumeroNF { get; set; }
        /// <summary>
        /// Every string property starts as string.Empty, so a new instance reads null there only if
        /// null is assigned. StatusProtocolo and the last three dates are nullable and start as
        /// null.
        /// </summary>
        public string Chave { get; set; } = string.Empty;
        public string DigestValue { get; set; } = string.Empty;
        public string NumeroLote { get; set; } = string.Empty;
        public string ArquivoXml { get; set; } = string.Empty;
        public string CaminhoXmlRelativo { get; set; } = string.Empty;
        public string Origem { get; set; } = string.Empty;
        public string IdentificadorOrigem { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public string NumeroProtocolo { get; set; } = string.Empty;
        public string Motivo { get; set; } = string.Empty;
        public int? StatusProtocolo { get; set; }
        public bool Ativa { get; set; }
        public DateTime DataCriacao { get; set; }
        public DateTime? DataUltimaTentativa { get; set; }
        public DateTime? DataFinalizacao { get; set; }
        public DateTime? DataErro { get; set; }
    }
}
