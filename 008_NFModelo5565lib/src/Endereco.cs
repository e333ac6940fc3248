/*
 * A plain serializable holder of settable address fields that Pessoa carries, so issuer and
 * recipient share one shape; nothing here checks or formats the values.
 */
namespace NFModelo5565_lib
{
    /// <summary>Address of the issuer or the recipient (enderEmit / enderDest).</summary>
    [System.Serializable]
    public class Endereco
    {
        public string Logradouro { get; set; }
        public string Numero { get; set; }
        public string Complemento { get; set; }
        public string Bairro { get; set; }
        /// <summary>
        /// Held as an int, so any leading zero is lost; Extensions.int2str pads a number back to a
        /// width.
        /// </summary>
        public int Codigo_municipio { get; set; }
        public string Municipio { get; set; }
        public string Uf { get; set; }
        public string Cep { get; set; }
        public int Codigo_pais { get; set; }
        public string Pais { get; set; }
        public string Fone { get; set; }
    }
}
