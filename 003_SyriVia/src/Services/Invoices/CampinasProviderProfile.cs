/*
 * Replaces company 1 with a fixed provider identity and leaves every other company as given.
 * Resolve builds a new Empresas from the constants for that company, carrying over only IE and
 * PaisID from the loaded record. Address joins the street parts of any company into one line.
 */
using System.Linq;
using SyriVia.Classes.AcessoDados.Cadastros;

namespace SyriVia.Services.Invoices;

public static class CampinasProviderProfile
{
    /// <summary>
    /// Only this company ID receives the fixed profile; AppliesTo compares against it.
    /// </summary>
    public const int SyncCompanyId = 1;
    public const string LegalName = "EMPRESA MODELO DE SOFTWARE";
    public const string TradeName = "ValbeVo";
    public const string Document = "11.222.333/0001-81";
    public const string MunicipalRegistration = "00.000.000-0";
    public const string Phone = "01900000000";
    public const string Email = "contato@emissor.example";
    public const string Street = "RUA EXEMPLO";
    public const string Number = "100";
    public const string District = "CENTRO";
    public const string City = "CAMPINAS";
    public const string State = "SP";
    public const string ZipCode = "13000-000";
    public const int MunicipalityId = 3606;
    public const string MunicipalityCode = "3509502";

    public static bool AppliesTo(int companyId) => companyId == SyncCompanyId;

    public static Empresas Resolve(Empresas? company, int companyId)
    {
        // Other companies keep their loaded record, and a null record becomes a blank Empresas
        // with only the ID set, so callers never get null.
        if (!AppliesTo(companyId))
            return company ?? new Empresas { EmpresaID = companyId };

        // Only IE and PaisID are taken from the input record, and PaisID falls back to 0 when
        // there is none. Complemento is forced empty, so Address leaves it out.
        return new Empresas
        {
            EmpresaID = SyncCompanyId,
            RazaoSocial = LegalName,
            NomeFantasia = TradeName,
            CNPJ = Document,
            IE = company?.IE,
            IM = MunicipalRegistration,
            EmailContato = Email,
            Telefone = Phone,
            Logradouro = Street,
            Numero = Number,
            Complemento = string.Empty,
            Bairro = District,
            PaisID = company?.PaisID ?? 0,
            MunicipioID = MunicipalityId,
            CodigoMunicipio = MunicipalityCode,
            NomeMunicipio = City,
            UF = State,
            CEP = ZipCode
        };
    }

    /// <summary>
    /// Blank parts are dropped: Logradouro "RUA A", Numero "10", an empty Complemento and Bairro
    /// "CENTRO" give "RUA A 10 CENTRO". A null company gives an empty string.
    /// </summary>
    public static string Address(Empresas? company)
        => company == null
            ? string.Empty
            : string.Join(" ", new[] { company.Logradouro, company.Numero, company.Complemento, company.Bairro }
                .Where(value => !string.IsNullOrWhiteSpace(value)));
}
