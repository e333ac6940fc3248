/*
 * Holds the fields of an access request (credentials, token, IP, redirect) and of a contact or
 * sign-up request, as plain settable properties behind IAcessoCommand.
 */
namespace SyriVia.Domain.Commands;

public class AcessoCommand : IAcessoCommand
{
    /// <summary>
    /// A call written as new AcessoCommand() binds here rather than to the all-optional overload,
    /// because overload resolution prefers a candidate that needs no default arguments. Every
    /// string then stays null instead of empty.
    /// </summary>
    public AcessoCommand() { }
    public AcessoCommand(string token = "", string guid = "", string login = "", string password = "",
                         string ip = "", string redirect = "", string nomeCompleto = "", string nomeEmpresa = "",
                         string email = "", string telefone = "", string mensagem = "", int? modeloNFe = null,
                         string tokenEmpresa = "", string parceiro = "", string segmento = "")
    {
        Token = token;
        GUID = guid;
        Login = login;
        Password = password;
        IP = ip;
        Redirect = redirect;
        TokenEmpresa = tokenEmpresa;

        NomeCompleto = nomeCompleto;
        NomeEmpresa = nomeEmpresa;
        Email = email;
        Telefone = telefone;
        Mensagem = mensagem;
        ModeloNFe = modeloNFe;
        Parceiro = parceiro;
        Segmento = segmento;
    }

    public string Token { get; set; }
    public string GUID { get; set; }
    public string Login { get; set; }
    public string Password { get; set; }
    public string IP { get; set; }
    public string Redirect { get; set; }
    public string TokenEmpresa { get; set; }

    public string NomeCompleto { get; set; }
    public string NomeEmpresa { get; set; }
    public string Email { get; set; }
    public string Telefone { get; set; }
    public string Mensagem { get; set; }
    public int? ModeloNFe { get; set; }

    public string Parceiro { get; set; }
    public string Segmento { get; set; }
}
