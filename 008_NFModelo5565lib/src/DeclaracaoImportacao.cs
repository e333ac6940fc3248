using System.Collections.Generic;

namespace NFModelo5565_lib
{
    /// <summary>An import declaration (DI or DUImp) of an item.</summary>
    [System.Serializable]
    public class DeclaracaoImportacao
    {
        public string Numero { get; set; }
        public DateTime Data { get; set; }
        public string Local_Desembaraco { get; set; }
        public string UF_Desembaraco { get; set; }
        public DateTime Data_Desembaraco { get; set; }
        public eViaEransporteInternacional Via_Transporte { get; set; }
        /// <summary>vAFRMM, written only for maritime transport.</summary>
        public decimal AFRMM { get; set; }
        public eIntermedio TipoIntermedio { get; set; } = eIntermedio.ImportacaoContaPropria;
        /// <summary>CNPJ and UF of the third party, written when the import is not on own account.</summary>
        public string CNPJTerceito { get; set; }
        public string UFTerceito { get; set; }
        public string Codigo_Exportador { get; set; }
        public List<Adicao> Adicoes { get; set; } = new List<Adicao>();
    }
}
