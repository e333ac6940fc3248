using System.Diagnostics;
using System.Net.Http;
using Emissor.Core.Models;
using Emissor.Infrastructure.Services;
using SyncNFe;
using System.Windows.Forms;
using Xunit;

namespace Program.Tests.SyncNFe;

/// <summary>
/// Both stand-ins, the company's test certificate chosen in the emitter, and its main window on its
/// own thread and message loop as Program.Main runs it; each cycle is started the way the tray
/// menu's "Iniciar Envio" starts it.
/// </summary>
public sealed class EmissorEmExecucao : IDisposable
{
    private readonly EmissorApiFixture _api;
    private readonly SefazFixture _sefaz;
    private readonly Xunit.Abstractions.ITestOutputHelper _saida;
    private Thread _thread;

    /// <param name="saida">Gets, at the end, the window's log and what each stand-in logged (read on a failure).</param>
    public EmissorEmExecucao(Xunit.Abstractions.ITestOutputHelper saida = null)
    {
        _saida = saida;
        _sefaz = new SefazFixture();
        _api = new EmissorApiFixture();
    }

    public EmissorApiFixture Api => _api;
    public SefazFixture Sefaz => _sefaz;
    public frmPrincipal Janela { get; private set; }

    /// <summary>The company's queue folder of the API stand-in (fila/7/&lt;fila&gt;).</summary>
    public string Fila(string fila)
    {
        var pasta = _api.Servidor.Estado.PastaFila(7, fila);
        Directory.CreateDirectory(pasta);
        return pasta;
    }

    public void PorNaFila(string fila, string arquivo, string conteudo) => File.WriteAllText(Path.Combine(Fila(fila), arquivo), conteudo);

    public bool NaFila(string fila, string arquivo) => File.Exists(Path.Combine(Fila(fila), arquivo));

    /// <summary>Logs in, chooses the test certificate (as frmCertificado saves it) and opens the main window, whose load runs a first cycle.</summary>
    public async Task Abrir(Func<HttpRequestMessage, bool> semConexao = null)
    {
        var cliente = semConexao == null
            ? _api.NovoCliente()
            : new WebServiceNFeClient(new HttpClient(new ConexaoInterrompida(semConexao) { InnerHandler = new HttpClientHandler() }) { BaseAddress = _api.Endereco },
                null, new ProtectedEmissorSessionStore(Path.Combine(_api.DadosEmissor, "Session.dat")));
        var identidade = (await cliente.StartEmissorLoginAsync(global::SyncNFe.Utils.Encriptar("ana@exemplo.com.br|ana123"))).Identidade;
        ConfigManagerService.SaveCompanyConfig(identidade.EmpresaID,
            _sefaz.Certificado.Subject + "\r\nValidade: " + _sefaz.Certificado.NotAfter.ToString("dd/MM/yyyy"), null);
        using var criada = new ManualResetEventSlim();
        _thread = new Thread(() =>
        {
            Janela = new frmPrincipal(identidade.RazaoSocial, identidade.NomeFantasia, identidade.Cnpj, identidade.EmpresaID, identidade.Usuario, cliente, new CertificadoService());
            Janela.Load += (sender, e) => criada.Set();
            Application.Run(Janela);
        });
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.IsBackground = true;
        _thread.Start();
        Assert.True(criada.Wait(TimeSpan.FromSeconds(30)), "A janela principal não abriu.");
        EsperarCiclo();
    }

    /// <summary>A connection to the API that drops the calls the test names, as a network failure would.</summary>
    private sealed class ConexaoInterrompida : DelegatingHandler
    {
        private readonly Func<HttpRequestMessage, bool> _cair;

        public ConexaoInterrompida(Func<HttpRequestMessage, bool> cair) => _cair = cair;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            => _cair(request) ? throw new HttpRequestException("Conexão com a API interrompida.") : base.SendAsync(request, cancellationToken);
    }

    public T Ler<T>(Func<frmPrincipal, T> leitura) => (T)Janela.Invoke(new Func<T>(() => leitura(Janela)));

    public string[] Log() => Ler(janela => ((ListView)janela.Controls["lbStatus"].Parent.Controls["lvLog"]).Items.Cast<ListViewItem>().Select(item => item.SubItems[1].Text).ToArray());

    private string Status() => Ler(janela => janela.Controls["lbStatus"].Text);

    /// <summary>Waits until the running cycle writes its "next run" line.</summary>
    public void EsperarCiclo(int segundos = 120)
    {
        var relogio = Stopwatch.StartNew();
        while (!Status().StartsWith("Próximo envio fiscal"))
        {
            Assert.True(relogio.Elapsed < TimeSpan.FromSeconds(segundos), "Tempo esgotado. " + string.Join(" | ", Log()));
            Thread.Sleep(100);
        }
    }

    /// <summary>Starts one more cycle through the tray menu's "Iniciar Envio" and waits for its end.</summary>
    public void Ciclo()
    {
        // The worker marks itself finished only after writing its "next run" line.
        var finalizado = typeof(frmPrincipal).GetField("_threadIniciaEmissaoNFeFinalizado", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
        var relogio = Stopwatch.StartNew();
        while (!(bool)finalizado.GetValue(finalizado.IsStatic ? null : Janela) && relogio.Elapsed < TimeSpan.FromSeconds(30))
            Thread.Sleep(50);
        Janela.Invoke(new Action(() =>
        {
            Janela.Controls["lbStatus"].Text = string.Empty;
            Janela.GetIcon.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(item => item.Text == "Iniciar Envio").PerformClick();
        }));
        EsperarCiclo();
    }

    /// <summary>Reports the API stand-in received on a route, oldest first.</summary>
    public List<EmissorApi.RecebidoApi> Recebidos(string rota) => _api.Servidor.Estado.Recebidos.Where(item => item.Rota == rota).ToList();

    public void Dispose()
    {
        if (Janela != null)
        {
            try
            {
                foreach (var linha in Log().Reverse()) _saida?.WriteLine("Emissor: " + linha);
                foreach (var linha in _api.LogApi()) _saida?.WriteLine("EmissorApi: " + linha);
                foreach (var linha in _sefaz.Log()) _saida?.WriteLine("Sefaz: " + linha);
            }
            catch (Exception) { }

            try { Janela.Invoke(new Action(Application.ExitThread)); } catch (Exception) { }
            _thread?.Join(TimeSpan.FromSeconds(30));
        }

        _api.Dispose();
        _sefaz.Dispose();
    }
}
