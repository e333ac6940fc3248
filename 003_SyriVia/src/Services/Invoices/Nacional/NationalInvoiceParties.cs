namespace SyriVia.Services.Invoices.Nacional;

/// <summary>
/// The provider on a national service invoice print: identification, contact, address (municipality by
/// IBGE code) and the Simples Nacional regime codes (opSimpNac, regApTribSN) the DPS carries.
/// </summary>
public sealed class PrestadorImpresso
{
    public string? Documento { get; set; }
    public string? InscricaoMunicipal { get; set; }
    public string? RazaoSocial { get; set; }
    public string? Telefone { get; set; }
    public string? Email { get; set; }
    public string? Logradouro { get; set; }
    public string? Numero { get; set; }
    public string? Complemento { get; set; }
    public string? Bairro { get; set; }
    public string? CEP { get; set; }
    public string? CodigoMunicipio { get; set; }
    public int? OpcaoSimplesNacional { get; set; }
    public int? RegimeApuracaoTributosSN { get; set; }
}

/// <summary>
/// Another party on the print (tomador, destinatário, intermediário; also the provider as emitter):
/// identification, contact and address.
/// </summary>
public sealed class TomadorImpresso
{
    public string? Documento { get; set; }
    public string? InscricaoMunicipal { get; set; }
    public string? RazaoSocial { get; set; }
    public string? Telefone { get; set; }
    public string? Email { get; set; }
    public string? Logradouro { get; set; }
    public string? Numero { get; set; }
    public string? Complemento { get; set; }
    public string? Bairro { get; set; }
    public string? CEP { get; set; }
    public string? CodigoMunicipio { get; set; }
}
