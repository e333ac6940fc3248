/*
 * An abstract base with the fields Emitente and Destinatario share, so code taking a Pessoa reads
 * either one; no field is checked or required here.
 */
namespace NFModelo5565_lib
{
    /// <summary>Base for issuer and recipient: identification, name and address.</summary>
    [System.Serializable]
    public abstract class Pessoa
    {
        public string Cnpj { get; set; }
        public string Cpf { get; set; }
        public string IdEstrangeiro { get; set; }
        public string Nome { get; set; }
        public string Fantasia { get; set; }
        public Endereco Endereco { get; set; }
        public string IE { get; set; }
        public string IM { get; set; }
    }
}
