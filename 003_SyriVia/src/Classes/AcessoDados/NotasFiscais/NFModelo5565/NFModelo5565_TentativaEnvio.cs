/*
 * Records one send attempt for a fiscal note: identifiers of the note, the XML content and path,
 * its origin, and outcome fields filled in as the attempt progresses; all are auto-properties with
 * no logic.
 */
using System;

namespace SyriVia.Classes.AcessoDados.NotasFiscais.NFModelo5565
{
    public class NFModelo5565_TentativaEnvio
    {
        public long ID { get; set; }
        public long NotaFiscalID { get; set; }
        public int EmpresaID { get; set; }
        public int TipoAmbiente { get; set; }
        public int Modelo { get; set; }
        public int Serie { get; set; }
        public int NumeroNF { get; set; }
        /// <summary>
        /// Strings start as string.Empty, so a fresh instance reads empty text, not null, unless
        /// null is assigned.
        /// </summary>
        public string Chave { get; set; } = string.Empty;
        public string DigestValue { get; set; } = string.Empty;
        public string NumeroLote { get; set; } = string.Empty;
        public string ArquivoXml { get; set; } = string.Empty;
        public string CaminhoXmlRelativo { get; set; } = string.Empty;
        public string Origem { get; set; } = string.Empty;
        public string IdentificadorOrigem { get; set; } = string.Empty;
        public bool Ativa { get; set; }
        public string Status { get; set; } = string.Empty;
        public string NumeroProtocolo { get; set; } = string.Empty;
        /// <summary>
        /// Nullable so that an undecided state stays distinct from false.
        /// </summary>
        public bool? EnvioPermitido { get; set; }
        public string Motivo { get; set; } = string.Empty;
        public DateTime DataCriacao { get; set; }
        /// <summary>
        /// Event timestamps stay null until set, whereas DataCriacao defaults to DateTime.MinValue.
        /// </summary>
        public DateTime? DataUltimaTentativa { get; set; }
        public DateTime? DataFinalizacao { get; set; }
        public DateTime? DataErro { get; set; }
        public int? StatusProtocolo { get; set; }
    }
}
