using Emissor.Infrastructure.Services;
using SyncNFe;
using System.Windows.Forms;
using Xunit;

namespace Program.Tests.SyncNFe;

/// <summary>The emitter's log-in form against the API stand-in: e-mail and password, then the company.</summary>
[Collection("EmissorDataPaths")]
public class LoginTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own server, folder and
    /// users, and Dispose removes them.
    /// </summary>
    private readonly EmissorApiFixture _api = new EmissorApiFixture();

    public LoginTests()
    {
        // No message loop runs here: the form's awaits go on in the test's own context.
        WindowsFormsSynchronizationContext.AutoInstall = false;
    }

    public void Dispose() => _api.Dispose();

    /// <summary>
    /// The form gets a remembered-password store in the emitter's data folder and the same base
    /// address as the client. The credentials then go into cbEmail and txtSenha.
    /// </summary>
    private frmLogin Login(out WebServiceNFeClient cliente, string email, string senha)
    {
        cliente = _api.NovoCliente();
        var login = new frmLogin(cliente, new ProtectedRememberedPasswordStore(Path.Combine(_api.DadosEmissor, "Lembradas.dat")), _api.Endereco);
        Controle<ComboBox>(login, "cbEmail").Text = email;
        Controle<TextBox>(login, "txtSenha").Text = senha;
        return login;
    }

    /// <summary>
    /// Looks only among the form's direct child controls. A missing name gives null, and a control
    /// of another type throws InvalidCastException.
    /// </summary>
    private static T Controle<T>(Form form, string nome) where T : Control => (T)form.Controls[nome];

    [Fact]
    public async Task A_wrong_password_is_refused_with_the_APIs_message_and_opens_no_session()
    {
        using var login = Login(out var cliente, "ana@exemplo.com.br", "errada");

        Assert.False(await login.EntrarAsync());

        Assert.Equal("Usuário ou senha inválidos.", Controle<Label>(login, "lbMensagem").Text);
        Assert.Null(login.Identidade);
        // A call with a dummy key still throws EmissorSessionNotStartedException, which shows no
        // session was opened by the failed attempt.
        await Assert.ThrowsAsync<EmissorSessionNotStartedException>(() => cliente.GetNFeXMLAsync("chave"));
    }

    [Fact]
    public async Task The_right_password_settles_company_and_user_opens_the_session_and_remembers_the_user()
    {
        using var login = Login(out var cliente, "ana@exemplo.com.br", "ana123");
        Controle<CheckBox>(login, "chkLembrar").Checked = true;

        Assert.True(await login.EntrarAsync());

        Assert.Equal(7, login.Identidade.EmpresaID);
        Assert.Equal("Empresa Teste Ltda", login.Identidade.RazaoSocial);
        Assert.Equal("12345678000195", login.Identidade.Cnpj);
        Assert.Equal("Ana Souza", login.Identidade.Usuario);
        // The session is open: a company key call goes through, and the company's key is read back by the API.
        Assert.Empty(await cliente.GetNFeXMLAsync(global::SyncNFe.Utils.Encriptar("7|" + DateTime.Now)));
        Assert.Contains(_api.LogApi(), linha => linha.EndsWith("POST api/NFe/xml -> 200 (EmpresaID 7)"));
        Assert.Equal("ana@exemplo.com.br", ConfigManagerService.LoadUsers().Single().Email);
        // A new store over the same file reads the password back, so it was saved to disk and not
        // just held in memory.
        Assert.Equal("ana123", new ProtectedRememberedPasswordStore(Path.Combine(_api.DadosEmissor, "Lembradas.dat")).Load(_api.Endereco, "ana@exemplo.com.br"));
    }

    [Fact]
    public async Task A_user_of_several_companies_chooses_one_before_the_session_opens()
    {
        using var login = Login(out var cliente, "bruno@exemplo.com.br", "bruno123");

        // Bruno's first EntrarAsync returns false and fills cbEmpresa with his two companies, and
        // the session stays closed.
        Assert.False(await login.EntrarAsync());
        Assert.Equal(2, Controle<ComboBox>(login, "cbEmpresa").Items.Count);
        await Assert.ThrowsAsync<EmissorSessionNotStartedException>(() => cliente.GetNFeXMLAsync("chave"));

        // Index 1 is company 8, as the Identidade check below confirms.
        Controle<ComboBox>(login, "cbEmpresa").SelectedIndex = 1;
        Assert.True(await login.EntrarAsync());

        Assert.Equal(8, login.Identidade.EmpresaID);
        Assert.Equal("Bruno Lima", login.Identidade.Usuario);
        Assert.Empty(await cliente.GetNFeXMLAsync(global::SyncNFe.Utils.Encriptar("8|" + DateTime.Now)));
    }
}
