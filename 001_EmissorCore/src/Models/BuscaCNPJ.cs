/*
 * Holds the result of a lookup by CNPJ, together with lists of main activities, secondary
 * activities and qsa entries. The lower-case snake_case property names have no naming attributes,
 * so a name-matching JSON deserializer binds keys to these names directly, and renaming a property
 * changes which key fills it. Every string and list starts non-null, so a key missing from the
 * input leaves an empty value rather than null.
 */
namespace Emissor.Core.Models
{
    public class BuscaCNPJ
    {
        /// <summary>
        /// This is the only date typed as DateTime; data_situacao, abertura and
        /// data_situacao_especial stay strings, so only this key must parse as a date during
        /// deserialization.
        /// </summary>
        public DateTime ultima_atualizacao { get; set; }
        public string data_situacao { get; set; } = string.Empty;
        public string complemento { get; set; } = string.Empty;
        public IList<AtividadePrincipal> atividade_principal { get; set; } = new List<AtividadePrincipal>();
        public string nome { get; set; } = string.Empty;
        public string uf { get; set; } = string.Empty;
        public string telefone { get; set; } = string.Empty;
        public string email { get; set; } = string.Empty;
        public IList<AtividadesSecundaria> atividades_secundarias { get; set; } = new List<AtividadesSecundaria>();
        public IList<Qsa> qsa { get; set; } = new List<Qsa>();
        public string situacao { get; set; } = string.Empty;
        public string bairro { get; set; } = string.Empty;
        public string logradouro { get; set; } = string.Empty;
        public string numero { get; set; } = string.Empty;
        public string cep { get; set; } = string.Empty;
        public string municipio { get; set; } = string.Empty;
        public string abertura { get; set; } = string.Empty;
        public string natureza_juridica { get; set; } = string.Empty;
        public string fantasia { get; set; } = string.Empty;
        public string cnpj { get; set; } = string.Empty;
        public string status { get; set; } = string.Empty;
        public string tipo { get; set; } = string.Empty;
        public string efr { get; set; } = string.Empty;
        public string motivo_situacao { get; set; } = string.Empty;
        public string situacao_especial { get; set; } = string.Empty;
        public string data_situacao_especial { get; set; } = string.Empty;
        /// <summary>
        /// Kept as a string, so the amount passes through with whatever formatting it had, without
        /// being parsed.
        /// </summary>
        public string capital_social { get; set; } = string.Empty; 
    }

    /// <summary>
    /// AtividadePrincipal and AtividadesSecundaria have the same text and code fields but remain
    /// separate types, one for each list property.
    /// </summary>
    public class AtividadePrincipal
    {
        public string text { get; set; } = string.Empty;
        public string code { get; set; } = string.Empty;
    }

    public class AtividadesSecundaria
    {
        public string text { get; set; } = string.Empty;
        public string code { get; set; } = string.Empty;
    }

    public class Qsa
    {
        public string qual { get; set; } = string.Empty;
        public string nome { get; set; } = string.Empty;
    }
}
