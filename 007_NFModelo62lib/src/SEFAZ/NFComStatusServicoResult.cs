using System;

namespace NFModelo62_lib.SEFAZ
{
    /// <summary>Outcome of NFComStatusServicoTester.TestarAsync: what was tested and what SEFAZ said.</summary>
    public class NFComStatusServicoResult
    {
        public string Ambiente { get; set; }
        public string Uf { get; set; }
        public DateTime TestadoEm { get; set; }
        public long LatenciaMs { get; set; }
        /// <summary>True when SEFAZ answered cStat 107 (service in operation).</summary>
        public bool Online { get; set; }
        public int? CStat { get; set; }
        public string XMotivo { get; set; }
        public string Mensagem { get; set; }
    }
}
