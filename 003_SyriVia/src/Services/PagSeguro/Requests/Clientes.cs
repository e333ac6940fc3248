/*
 * Carries a person's full name, email, document, phone and mobile numbers as unvalidated settable
 * strings.
 */
namespace SyriVia.Services.PagSeguro.Requests
{
    public class Clientes
    {
        public string NomeCompleto { get; set; }
        public string Email { get; set; }
        public string Documento { get; set; }
        public string Telefone { get; set; }
        public string Celular { get; set; }
    }
}
