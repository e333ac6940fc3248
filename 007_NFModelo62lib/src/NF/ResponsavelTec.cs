using System;

namespace NFModelo62_lib.NF
{
    /// <summary>The technical responsible for the issuing software (gRespTec).</summary>
    [Serializable]
    public class ResponsavelTec
    {
        public string CNPJ { get; set; }
        public string NomeContato { get; set; }
        public string Email { get; set; }
        public string Fone { get; set; }
    }
}
