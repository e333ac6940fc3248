using System.Diagnostics;
using Emissor.Core.Models;
using Emissor.Infrastructure.Services;
using SyncNFe;
using System.Windows.Forms;
using Xunit;

namespace Program.Tests.SyncNFe;

/// <summary>
/// The main window's emission cycle against the API stand-in: started by the window's load, it polls
/// every queue with the company key, uploads the XML the API asks for, and a 401 that no stored
/// session can resume ends the session; the tray menu's exit clears the session; its XML-folder and
/// site entries hand their folder or address to the desktop's opener.
/// </summary>
[Collection("EmissorDataPaths")]
public class CicloEmissaoTests
{
    private static readonly string[] Filas =
    {
        "api/NFe/xml", "api/NFCom/xml", "api/NFe/cancelamento", "api/NFCom/cancelamento",
        "api/NFe/inutilizar/lista", "api/NFe/carta-correcao/lista", "api/NFSeNacional/xml", "api/NFSeNacional/cancelamento"
    };

    /// <summary>The main window on its own thread and message loop, as Program.Main runs it.</summary>
    private sealed class JanelaEmExecucao
    {
        public frmPrincipal Janela;
        public Thread Thread;

        public T Ler<T>(Func<frmPrincipal, T> leitura) => (T)Janela.Invoke(new Func<T>(() => leitura(Janela)));
    }

    private static JanelaEmExecucao Rodar(WebServiceNFeClient cliente, EmissorIdentityDto identidade)
    {
        // A certificate chosen for the company: with one configured the cycle loads the queues.
        ConfigManagerService.SaveCompanyConfig(identidade.EmpresaID, "CN=EMPRESA TESTE LTDA:12345678000195\r\nValidade: 01/01/2030", null);
        var execucao = new JanelaEmExecucao();
        using var criada = new ManualResetEventSlim();
        execucao.Thread = new Thread(() =>
        {
            execucao.Janela = new frmPrincipal(identidade.RazaoSocial, identidade.NomeFantasia, identidade.Cnpj, identidade.EmpresaID, identidade.Usuario, cliente, new CertificadoService());
            execucao.Janela.Load += (sender, e) => criada.Set();
            Application.Run(execucao.Janela);
        });
        execucao.Thread.SetApartmentState(ApartmentState.STA);
        execucao.Thread.IsBackground = true;
        execucao.Thread.Start();
        Assert.True(criada.Wait(TimeSpan.FromSeconds(30)), "A janela principal não abriu.");
        return execucao;
    }

    private static void EsperarAte(Func<bool> condicao, Func<string> estado, int segundos = 30)
    {
        var relogio = Stopwatch.StartNew();
        while (!condicao())
        {
            Assert.True(relogio.Elapsed < TimeSpan.FromSeconds(segundos), "Tempo esgotado. " + estado());
            Thread.Sleep(100);
        }
    }

    private static string[] Log(frmPrincipal janela)
        => ((ListView)janela.Controls["lvLog"]).Items.Cast<ListViewItem>().Select(item => item.SubItems[1].Text).ToArray();

    private static bool CicloTerminado(JanelaEmExecucao execucao)
        => execucao.Ler(janela => janela.Controls["lbStatus"].Text).StartsWith("Próximo envio fiscal");

    private static string Estado(JanelaEmExecucao execucao)
        => execucao.Ler(janela => janela.Controls["lbStatus"].Text + " | " + string.Join(" | ", Log(janela)));

    [Fact]
    public async Task One_cycle_polls_every_queue_uploads_the_asked_XML_and_the_tray_exit_clears_the_session()
    {
        using var api = new EmissorApiFixture();
        // The API asks for one authorized XML of the company's NF-e folder.
        var pastaXmls = Path.Combine(api.DadosEmissor, "NFe55", "xmls", "12345678000195");
        Directory.CreateDirectory(pastaXmls);
        File.WriteAllText(Path.Combine(pastaXmls, "NFe_1.xml"), "<nfeProc/>");
        var pedidos = Path.Combine(api.Servidor.Estado.PastaDados, "fila", "7");
        Directory.CreateDirectory(pedidos);
        File.WriteAllText(Path.Combine(pedidos, "xml-NFe.txt"), "NFe_1.xml");

        var cliente = api.NovoCliente();
        var login = await cliente.StartEmissorLoginAsync(global::SyncNFe.Utils.Encriptar("ana@exemplo.com.br|ana123"));
        var execucao = Rodar(cliente, login.Identidade);
        EsperarAte(() => CicloTerminado(execucao), () => Estado(execucao));

        var chamadas = api.LogApi();
        foreach (var fila in Filas)
        {
            Assert.Contains(chamadas, linha => linha.Contains("POST " + fila + " -> 200 (EmpresaID 7)"));
        }

        Assert.Equal("<nfeProc/>", File.ReadAllText(Path.Combine(api.Servidor.Estado.PastaDados, "recebidos", "7", "xml-NFe", "NFe_1.xml")));
        // The company key of each call was read back by the API as EmpresaID|now.
        Assert.Contains(api.Servidor.Estado.Recebidos, recebido => recebido.Rota == "api/NFe/set-xml" && recebido.CamposChave[0] == "7");
        Assert.True(File.Exists(Path.Combine(api.DadosEmissor, "Session.dat")));

        // The tray menu's exit ends the window's message loop, as it ends the program.
        execucao.Janela.Invoke(new Action(() =>
            execucao.Janela.GetIcon.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(item => item.Text == "Sair").PerformClick()));
        Assert.True(execucao.Thread.Join(TimeSpan.FromSeconds(30)), "O Emissor não encerrou pelo menu Sair.");

        Assert.False(File.Exists(Path.Combine(api.DadosEmissor, "Session.dat")));
        await Assert.ThrowsAsync<EmissorSessionNotStartedException>(() => cliente.GetNFeXMLAsync("chave"));
    }

    [Fact]
    public async Task A_401_that_no_stored_session_resumes_ends_the_session_and_the_cycles()
    {
        using var api = new EmissorApiFixture(sessaoSegundos: 1);
        var cliente = api.NovoCliente();
        var login = await cliente.StartEmissorLoginAsync(global::SyncNFe.Utils.Encriptar("ana@exemplo.com.br|ana123"));
        Thread.Sleep(1500);

        var execucao = Rodar(cliente, login.Identidade);
        EsperarAte(() => CicloTerminado(execucao), () => Estado(execucao));

        Assert.Contains(api.LogApi(), linha => linha.Contains("POST api/NFe/xml -> 401"));
        Assert.Contains(api.LogApi(), linha => linha.Contains("POST api/Auth/resume -> 401"));
        Assert.Contains("Sua sessão expirou. Feche e abra o Emissor para fazer login novamente.", execucao.Ler(Log));
        Assert.False(File.Exists(Path.Combine(api.DadosEmissor, "Session.dat")));
        execucao.Janela.Invoke(new Action(Application.ExitThread));
        Assert.True(execucao.Thread.Join(TimeSpan.FromSeconds(30)));
    }

    [Fact]
    public async Task The_tray_XML_folder_and_site_entries_hand_their_folder_or_address_to_xdg_open()
    {
        // A stand-in for the desktop's opener, first on PATH, writes down what it is given.
        string pastaAbridor = Path.Combine(Path.GetTempPath(), "syncnfe-xdg-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(pastaAbridor);
        string abertos = Path.Combine(pastaAbridor, "abertos.txt");
        File.WriteAllText(Path.Combine(pastaAbridor, "xdg-open"), "#!/bin/sh\necho \"$1\" >> \"" + abertos + "\"\n");
        Process.Start(new ProcessStartInfo("chmod", "+x xdg-open") { WorkingDirectory = pastaAbridor, UseShellExecute = false })!.WaitForExit();
        string path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", pastaAbridor + Path.PathSeparator + path);
        try
        {
            using var api = new EmissorApiFixture();
            var cliente = api.NovoCliente();
            var login = await cliente.StartEmissorLoginAsync(global::SyncNFe.Utils.Encriptar("ana@exemplo.com.br|ana123"));
            var execucao = Rodar(cliente, login.Identidade);
            EsperarAte(() => CicloTerminado(execucao), () => Estado(execucao));

            // Each entry as the tray menu runs it; a failure would show a message box, so none waits here.
            var entradas = new[] { "XMLs NF-e 55", "XML's NFCom 62", "XMLs NFS-e Nacional", "ValbeVo" };
            foreach (var entrada in entradas)
                execucao.Janela.BeginInvoke(new Action(() =>
                    execucao.Janela.GetIcon.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(item => item.Text == entrada).PerformClick()));
            EsperarAte(() => File.Exists(abertos) && File.ReadAllLines(abertos).Length == entradas.Length, () => Estado(execucao));

            string Xmls(string modelo) => Path.Combine(api.DadosEmissor, modelo, "xmls", "12345678000195");
            Assert.Equal(
                new[] { Xmls("NFe55"), Xmls("NFCom62"), Xmls("NFSeNacional"), global::SyncNFe.Utils.URL_SiteSync }.OrderBy(item => item),
                File.ReadAllLines(abertos).OrderBy(item => item));
            execucao.Janela.Invoke(new Action(Application.ExitThread));
            Assert.True(execucao.Thread.Join(TimeSpan.FromSeconds(30)));
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
            Directory.Delete(pastaAbridor, true);
        }
    }
}
