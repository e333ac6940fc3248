namespace SyriVia.Domain.Commands
{
    /// <summary>
    /// Data of an access request: login, recovery, company choice or trial sign-up.
    /// </summary>
    public interface IAcessoCommand
    {
        string Token { get; set; }
        string GUID { get; set; }
        string Login { get; set; }
        string Password { get; set; }
        string IP { get; set; }
        string Redirect { get; set; }
        string TokenEmpresa { get; set; }
        string NomeCompleto { get; set; }
        string NomeEmpresa { get; set; }
        string Email { get; set; }
        string Telefone { get; set; }
        string Mensagem { get; set; }
        int? ModeloNFe { get; set; }
        string Parceiro { get; set; }
        string Segmento { get; set; }
    }
}
