/*
 * The main window of the fiscal emitter keeps per-company folder paths, the selected certificate,
 * session state and throttled user notices, and runs one fiscal cycle per call to IniciaEmissaoNFe
 * on a worker thread. A cycle reprocesses pending authorizations, then reads the certificate named
 * in txtCertificado and loads the fiscal queues from the API. Authentication failures get one
 * attempt to resume the stored session; other failures are classified as local or server-side
 * before the user is told. With a valid certificate the cycle then sends, cancels, voids numbers,
 * issues correction letters, uploads XML and processes NFS-e, in that order. Worker-thread code
 * reaches the UI only through Invoke.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows.Forms;
using NFModelo5565_lib.SEFAZ;
using NFModeloServicoNacional_lib;

using Emissor.Core.Interfaces;
using Emissor.Core.Models;
using Emissor.Infrastructure.Services;


namespace SyncNFe
{
    public partial class frmPrincipal : Form
    {
        readonly IWebServiceNFeClient _apiClient;
        readonly ICertificadoService _certificadoService;
        readonly EnvioFiscalCoordinator _envioFiscalCoordinator;
        /// <summary>
        /// Batch-keyed maps for NF-e and NFCom contexts and adapters; they are concurrent
        /// dictionaries, so threads can add and remove batches without an outside lock.
        /// </summary>
        readonly ConcurrentDictionary<Lote, ContextoEnvioFiscal> _contextosNFe = new();
        readonly ConcurrentDictionary<Lote, IEnvioFiscalAdapter> _adaptadoresNFe = new();
        readonly ConcurrentDictionary<NFModelo62_lib.SEFAZ.LoteNFCom, ContextoEnvioFiscal> _contextosNFCom = new();
        readonly ConcurrentDictionary<NFModelo62_lib.SEFAZ.LoteNFCom, IEnvioFiscalAdapter> _adaptadoresNFCom = new();
        readonly AutorizacaoPendenteStore _autorizacaoPendenteStore;
        /// <summary>
        /// Keys of both pending-authorization maps are compared ignoring case, so two keys
        /// differing only in letter case are the same entry.
        /// </summary>
        readonly ConcurrentDictionary<string, AutorizacaoFinalizarRequest> _autorizacoesPendentesEmMemoria = new(StringComparer.OrdinalIgnoreCase);
        readonly ConcurrentDictionary<string, AutorizacaoPendenteEstado> _estadosAutorizacoesPendentes = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// This is a plain Dictionary, unlike the concurrent maps above, so any access from more
        /// than one thread has to lock the object declared just before it.
        /// </summary>
        readonly object _sincronizacaoNotasEmProcessamento = new();
        readonly Dictionary<string, DateTime> _notasEmProcessamento = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Both notices share IntervaloAvisoCertificado, so each message is shown at most once per
        /// interval until Limpar resets its state.
        /// </summary>
        readonly AvisoHorario _avisoCertificadoLocalAusente = new(IntervaloAvisoCertificado);
        readonly AvisoHorario _avisoCertificadoA1Configurado = new(IntervaloAvisoCertificado);
        /// <summary>
        /// The const is declared after its use, which C# allows, and gives the incident control its
        /// threshold of consecutive failed cycles.
        /// </summary>
        readonly ControleIncidenteConexaoFiscal _controleIncidenteConexao = new(CiclosParaAvisoIndisponibilidadeServidor);
        const int CiclosParaAvisoIndisponibilidadeServidor = 5;
        /// <summary>
        /// Set once by InformarSessaoExpirada; from then on every cycle returns at its first check.
        /// Nothing here sets it back to false.
        /// </summary>
        bool _sessaoExpirada;
        bool _sessaoArmazenadaRemovida;

        /// <summary>
        /// The NF-e paths are filled by setPastas and the NFCom paths by SetPastasNFCom; each "Min"
        /// path is set to the same value as its full XML path.
        /// </summary>
        private string _temp = "";
        private string _guarda = "";
        private string _portal = "";
        private string _xmlPath = "";
        private string _xmlPathMin = "";
        private string _tempNFCom = "";
        private string _guardaNFCom = "";
        private string _portalNFCom = "";
        private string _xmlPathNFCom = "";
        private string _xmlPathMinNFCom = "";
        private string _versaoNFCom = "1.00";
        /// <summary>
        /// Assigned only after TentarPrepararCertificadoDoCiclo has validated a certificate, so it
        /// keeps the last certificate that passed validation.
        /// </summary>
        X509Certificate2 _cert = null;
        FiscalCompanyPaths _nfeCompanyPaths;
        FiscalCompanyPaths _nfcomCompanyPaths;

        Thread _threadIniciaEmissaoNFe;
        Thread _threadTimerClock;

        public string _RazaoSocial = "";
        public string _NomeFantasia = "";
        public string _Cnpj = "";
        public string _Usuario = "";
        public int _EmpresaID;
        string _versao = "4.00";
        static bool _stop = false;

        ContextMenuStrip _menu;
        NotifyIcon _icon;
        bool _close = false;
        Point DragCursor;
        Point DragForm;
        bool Dragging;

        /// <summary>
        /// Win32 scroll-bar codes; SB_VERT (1) is the bar the constructor passes as a literal to
        /// ShowScrollBar.
        /// </summary>
        const uint SB_HORZ = 0;
        const uint SB_VERT = 1;
        const uint ESB_DISABLE_BOTH = 3;
        const uint ESB_ENABLE_BOTH = 0;

        long[] numero = new long[13];
        Random rand = new Random();

        long soma1;
        long soma2;
        long i;
        long erro;
        long cnpj;
        long cpf;
        long parte1;
        long parte2;
        long parte3;
        long dig1;
        long parte5;
        long parte6;
        long parte7;
        long dig2;

        private System.ComponentModel.IContainer components;
        private Label lbHora;
        private Label lbStatus;
        private Label lbUsuario;
        private Label lbCertificado;
        private TextBox txtCertificado;
        private TextBox txtUsuario;
        private ListView lvLog;
        private ColumnHeader Data;
        private ColumnHeader Mensagem;
        private Button btnSair;
        private Label lbVersao;
        private System.Windows.Forms.Timer tmIniciaEmissaoNFe;
        private System.Windows.Forms.Timer tmTimerClock;
        private Button btnAlterarCertificado;

        /// <summary>
        /// The raw user32 import; callers go through the ShowScrollBar wrapper below, which checks
        /// the platform first.
        /// </summary>
        [DllImport("user32", EntryPoint = "ShowScrollBar")]
        static extern bool ShowScrollBarWin32(nint hWnd, int wBar, bool bShow);

        /// <summary>
        /// user32's ShowScrollBar on Windows; under Mono (no user32) the list keeps the scroll bars
        /// its own toolkit draws, and nothing is changed.
        /// </summary>
        public static bool ShowScrollBar(nint hWnd, int wBar, bool bShow)
            => Environment.OSVersion.Platform == PlatformID.Win32NT && ShowScrollBarWin32(hWnd, wBar, bShow);

        /// <summary>
        /// Only certificadoService is checked for null; apiClient is stored as given.
        /// InitializeComponent has to run before setPastas and SetPastasNFCom, because both write
        /// to txtCertificado.
        /// </summary>
        public frmPrincipal(string RazaoSocial, string NomeFantasia, string Cnpj, int EmpresaID, string Usuario, IWebServiceNFeClient apiClient, ICertificadoService certificadoService)
        {
            _RazaoSocial = RazaoSocial;
            _NomeFantasia = NomeFantasia;
            _Cnpj = Cnpj;
            _EmpresaID = EmpresaID;
            _Usuario = Usuario;
            _apiClient = apiClient;
            _certificadoService = certificadoService ?? throw new ArgumentNullException(nameof(certificadoService));
            // A single data root is read once and shared by the send coordinator and the
            // pending-authorization store; the path setters read Utils.DataPath() again on their
            // own.
            var dataPath = Utils.DataPath();
            _envioFiscalCoordinator = new EnvioFiscalCoordinator(dataPath);
            _autorizacaoPendenteStore = new AutorizacaoPendenteStore(dataPath, Utils.URL_Api, _EmpresaID, _Cnpj);
            InitializeComponent();
            txtUsuario.Text = _Usuario;
            setPastas(_Cnpj);
            SetPastasNFCom(_Cnpj);
            lvLog.View = View.Details;
            // The list is owner-drawn with its own scrolling turned off, and then the vertical bar
            // (1 = SB_VERT) is forced visible. On platforms other than Windows the wrapper returns
            // false and the bar stays as the toolkit draws it.
            lvLog.OwnerDraw = true;
            lvLog.Scrollable = false;

            ShowScrollBar(lvLog.Handle, 1, true);

            lvLog.Focus();

        }

        /// <summary>
        /// Resolves the model 62 folders for the CNPJ without creating them; GarantirPastasNFCom
        /// creates them later. It then loads the certificate name from company config, the same
        /// value setPastas loads, so whichever runs last sets the text box.
        /// </summary>
        void SetPastasNFCom(string CNPJ)
        {
            _nfcomCompanyPaths = FiscalDataPaths.CompanyPaths(Utils.DataPath(), 62, CNPJ);
            _tempNFCom = _nfcomCompanyPaths.Temp;
            _guardaNFCom = _nfcomCompanyPaths.Guarda;
            _portalNFCom = _nfcomCompanyPaths.Portal;
            _xmlPathNFCom = _nfcomCompanyPaths.Xmls;
            _xmlPathMinNFCom = _xmlPathNFCom;
            try
            {
                var config = ConfigManagerService.GetCompanyConfig(_EmpresaID);
                txtCertificado.Text = config.Certificado;
            }
            catch (Exception ex)
            {
                ListViewItem lvi = null;
                // A config failure does not stop the form. It is logged as a new first row of the
                // list, timestamped as dd/MM/yyyy HH:mm:ss, and the paths set above are kept.
                lvi = new ListViewItem(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"));
                lvi.SubItems.Add($"{DateTime.Now} - Erro durante o serviço de Envio de NFCom 62: SetPastasNFCom(): Erro: {ex.Message}");
                // Invoke is used only off the UI thread; otherwise the item is inserted directly.
                MethodInvoker inserir = delegate
                {
                    lvLog.Items.Insert(0, lvi);
                };
                if (lvLog.InvokeRequired)
                    lvLog.Invoke(inserir);
                else
                    inserir();

                // DoEvents pumps pending window messages so the new row can paint while the
                // constructor is still running.
                Application.DoEvents();
                return;
            }
        }

        void setPastas(string CNPJ)
        {
            // Same steps as SetPastasNFCom, but for model 55, the folder set shared by NF-e and
            // NFC-e.
            _nfeCompanyPaths = FiscalDataPaths.CompanyPaths(Utils.DataPath(), 55, CNPJ);
            _temp = _nfeCompanyPaths.Temp;
            _guarda = _nfeCompanyPaths.Guarda;
            _portal = _nfeCompanyPaths.Portal;
            _xmlPath = _nfeCompanyPaths.Xmls;
            _xmlPathMin = _xmlPath;

            try
            {
                var config = ConfigManagerService.GetCompanyConfig(_EmpresaID);
                txtCertificado.Text = config.Certificado;
            }
            catch (Exception ex)
            {
                ListViewItem lvi = null;
                lvi = new ListViewItem(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"));
                lvi.SubItems.Add($"{DateTime.Now} - Erro durante o serviço de Envio de NF-e/NFC-e 55/65: setPastas(): Erro: {ex.Message}");
                MethodInvoker inserir = delegate
                {
                    lvLog.Items.Insert(0, lvi);
                };
                if (lvLog.InvokeRequired)
                    lvLog.Invoke(inserir);
                else
                    inserir();

                Application.DoEvents();
                return;
            }
        }

        void GarantirPastasNFe()
        {
            FiscalDataPaths.EnsureCompanyDirectories(_nfeCompanyPaths);
        }

        void GarantirPastasNFCom()
        {
            FiscalDataPaths.EnsureCompanyDirectories(_nfcomCompanyPaths);
        }

        /// <summary>
        /// Dispatches on the model name, ignoring case: "nfcom" creates the NFCom folders. Any
        /// other value, including null, throws ArgumentException.
        /// </summary>
        void GarantirPastasDoModelo(string tipo)
        {
            if (string.Equals(tipo, "NFe", StringComparison.OrdinalIgnoreCase))
            {
                GarantirPastasNFe();
                return;
            }

            if (string.Equals(tipo, "NFCom", StringComparison.OrdinalIgnoreCase))
            {
                GarantirPastasNFCom();
                return;
            }

            throw new ArgumentException("Tipo fiscal inválido para criar as pastas locais.", nameof(tipo));
        }

        /// <summary>
        /// Keeps the text before the first "Validade", trimmed. "CN=ACME:123 Validade: ..." gives
        /// "CN=ACME:123". When the word is missing (-1), or when the text starts with it (0), the
        /// whole trimmed text is returned.
        /// </summary>
        static string ExtrairSubjectCertificado(string certificado)
        {
            if (string.IsNullOrWhiteSpace(certificado))
            {
                return "";
            }

            var indiceValidade = certificado.IndexOf("Validade", StringComparison.OrdinalIgnoreCase);
            if (indiceValidade <= 0)
            {
                return certificado.Trim();
            }

            return certificado.Substring(0, indiceValidade).Trim();
        }

        /// <summary>
        /// Searches the personal store of CurrentUser and then LocalMachine for an exact,
        /// case-sensitive Subject match. The first match that has a private key is returned at
        /// once. Otherwise the first match found is kept, so a keyless CurrentUser certificate is
        /// returned only when neither store has a keyed match.
        /// </summary>
        static X509Certificate2 FindCertificadoPorSubject(string subject)
        {
            if (string.IsNullOrWhiteSpace(subject))
            {
                return null;
            }

            X509Certificate2 fallback = null;
            foreach (var storeLocation in new[] { StoreLocation.CurrentUser, StoreLocation.LocalMachine })
            {
                using var store = new X509Store(StoreName.My, storeLocation);
                try
                {
                    // OpenExistingOnly does not create a missing store; opening then throws, and
                    // the catch below moves on to the next location.
                    store.Open(OpenFlags.OpenExistingOnly);
                    foreach (var cert in store.Certificates)
                    {
                        if (!string.Equals(cert.Subject, subject, StringComparison.Ordinal))
                        {
                            continue;
                        }

                        if (cert.HasPrivateKey)
                        {
                            return cert;
                        }

                        fallback ??= cert;
                    }
                }
                catch
                {
                    // Segue para o próximo repositório quando o atual não estiver disponível.
                }
            }

            return fallback;
        }

        /// <summary>
        /// The configured text goes through subject extraction, a store lookup and validation by
        /// the certificate service against the company CNPJ. When no certificate is found, null is
        /// passed on for the service to reject. Any failure returns false with a one-line message.
        /// </summary>
        bool TentarPrepararCertificadoDoCiclo(string certificadoConfigurado, out X509Certificate2 certificado, out string mensagemErro)
        {
            certificado = null;
            mensagemErro = string.Empty;

            if (!CertificadoLocalConfiguracao.EstaConfigurado(certificadoConfigurado))
            {
                mensagemErro = "S001 - Rejeição: Certificado não selecionado. Selecione o certificado antes de iniciar o envio.";
                return false;
            }

            try
            {
                var subject = ExtrairSubjectCertificado(certificadoConfigurado);
                certificado = FindCertificadoPorSubject(subject);

                if (!_certificadoService.TryValidarParaEnvio(certificado, _Cnpj, out mensagemErro))
                {
                    mensagemErro = NormalizarMensagemEmUmaLinha(mensagemErro);
                    return false;
                }

                // The shared field changes only when validation has passed, so a failed cycle
                // leaves the last good certificate in place.
                _cert = certificado;
                return true;
            }
            catch (Exception ex)
            {
                mensagemErro = NormalizarMensagemEmUmaLinha(
                    "S001 - Rejeição: Não foi possível validar o certificado configurado. " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Splits on CR and LF, trims each piece, drops empty ones and joins the rest with single
        /// spaces: "Erro\r\n  prazo\n" becomes "Erro prazo". When nothing is left, as with null or
        /// whitespace, the default S001 message is returned.
        /// </summary>
        internal static string NormalizarMensagemEmUmaLinha(string mensagem)
        {
            var normalizada = string.Join(" ", (mensagem ?? string.Empty)
                .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(trecho => trecho.Trim())
                .Where(trecho => trecho.Length > 0));

            return string.IsNullOrWhiteSpace(normalizada)
                ? "S001 - Rejeição: Não foi possível validar o certificado configurado."
                : normalizada;
        }

        bool TentarObterCertificadoLocalConfigurado(out string certificado)
        {
            var valorConfigurado = string.Empty;
            // Invoke runs the read on the UI thread and waits for it, so the value is set before
            // the next line. This matters because the cycle runs on a worker thread.
            txtCertificado.Invoke((MethodInvoker)(() => valorConfigurado = txtCertificado.Text));
            certificado = valorConfigurado;
            return CertificadoLocalConfiguracao.EstaConfigurado(certificado);
        }

        void InformarCertificadoLocalAusenteSeNecessario()
        {
            if (!_avisoCertificadoLocalAusente.DeveExibir(DateTime.UtcNow))
            {
                return;
            }

            setLog(
                "Certificado digital não está configurado neste Emissor. " +
                "Selecione um certificado para iniciar a consulta das operações fiscais.",
                false);
        }

        /// <summary>
        /// Asks the portal whether an A1 certificate is configured there. If not, the notice state
        /// is cleared; if so, a throttled message tells the user the server handles the operations.
        /// Errors only go to the error log, and a failure to write that log is swallowed, so the
        /// cycle carries on either way.
        /// </summary>
        void VerificarCertificadoA1Configurado(string key)
        {
            try
            {
                var verificacao = _apiClient.GetCertificadoA1StatusAsync(key).GetAwaiter().GetResult();
                if (!verificacao.Configurado)
                {
                    _avisoCertificadoA1Configurado.Limpar();
                    return;
                }

                if (_avisoCertificadoA1Configurado.DeveExibir(DateTime.UtcNow))
                {
                    setLog(
                        "Certificado A1 configurado no portal. As operações fiscais são processadas pelo servidor e não serão buscadas neste Emissor.",
                        false);
                }
            }
            catch (Exception ex)
            {
                try
                {
                    EmissorErrorLogWriter.Write(
                        Utils.LogsPath(),
                        "Falha ao verificar se existe certificado A1 configurado no portal.",
                        ex);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Wraps each queue query in a delegate that blocks on the API call, lets the coordinator
        /// run them and collects technical messages through the callback. A partial failure still
        /// returns true with the queue, so the queues that did load are processed. Only a thrown
        /// exception gives false.
        /// </summary>
        bool TentarCarregarFilaFiscalDoCiclo(string key, out FilaFiscalDoCiclo fila, bool permitirRetomadaSessao = true)
        {
            fila = null;
            var mensagensTecnicasFalha = new List<string>();

            try
            {
                var operacoes = new FilaFiscalConsultaOperacoes
                {
                    ConsultarEnviosNFe = () => _apiClient.GetNFeXMLAsync(key).GetAwaiter().GetResult(),
                    ConsultarEnviosNFCom = () => _apiClient.GetNFComXMLAsync(key).GetAwaiter().GetResult(),
                    ConsultarEnviosNfseNacional = () => ConsultarFilaNfseNacional(key, NfseOperation.Send),
                    ConsultarCancelamentosNfseNacional = () => ConsultarFilaNfseNacional(key, NfseOperation.Cancel),
                    ConsultarCancelamentosNFe = () => _apiClient.GetCancelamentoNFeAsync(key).GetAwaiter().GetResult(),
                    ConsultarCancelamentosNFCom = () => _apiClient.GetCancelamentoNFComAsync(key).GetAwaiter().GetResult(),
                    ConsultarInutilizacoesNFe = () => _apiClient.GetInutilizarNFeAsync(key).GetAwaiter().GetResult(),
                    ConsultarCartasCorrecaoNFe = () => _apiClient.GetCartaCorrecaoNFeAsync(key).GetAwaiter().GetResult()
                };

                fila = FilaFiscalConsultaCoordinator.Consultar(operacoes, mensagem => mensagensTecnicasFalha.Add(mensagem));
                if (fila.PossuiFalhaConsulta)
                {
                    TratarFalhasConsultaFilaFiscal(fila.FalhasConsulta, mensagensTecnicasFalha);
                }
                else
                {
                    LimparIncidenteConexao();
                }

                return true;
            }
            catch (Exception exception)
            {
                // On an authentication failure the stored session is resumed at most once: the
                // recursive call passes false, so a second authentication failure goes straight to
                // InformarSessaoExpirada. A null resume result also ends there.
                if (FilaFiscalConsultaCoordinator.EhFalhaAutenticacao(exception))
                {
                    if (permitirRetomadaSessao)
                    {
                        try
                        {
                            var sessaoRetomada = _apiClient.TryResumeStoredSessionAsync().GetAwaiter().GetResult();
                            if (sessaoRetomada != null)
                            {
                                RegistrarDiagnosticoSessao(
                                    "Sessão do Emissor retomada automaticamente após interrupção.",
                                    exception);
                                return TentarCarregarFilaFiscalDoCiclo(key, out fila, false);
                            }
                        }
                        catch (Exception resumeException)
                        {
                            // A failed resume counts as a connection failure, not as an expired
                            // session, so a later cycle can still try again.
                            TratarFalhasConsultaFilaFiscal(
                                new[] { CriarFalhaConsulta("retomada de sessão", "api/Auth/resume", resumeException) },
                                new[] { FilaFiscalConsultaCoordinator.CriarMensagemFalha(
                                    "retomada de sessão",
                                    "api/Auth/resume",
                                    TimeSpan.Zero,
                                    resumeException) });
                            return false;
                        }
                    }

                    InformarSessaoExpirada(exception);
                    return false;
                }

                // Any other exception becomes a single failure whose endpoint is "indeterminado",
                // classified the same way as per-queue failures.
                TratarFalhasConsultaFilaFiscal(
                    new[] { CriarFalhaConsulta("consulta das filas fiscais", "indeterminado", exception) },
                    new[] { FilaFiscalConsultaCoordinator.CriarMensagemFalha(
                        "consulta das filas fiscais",
                        "indeterminado",
                        TimeSpan.Zero,
                        exception) });
                return false;
            }
        }

        /// <summary>
        /// Builds a failure record whose technical message uses a zero duration, since no elapsed
        /// time is measured here.
        /// </summary>
        static FilaFiscalFalhaConsulta CriarFalhaConsulta(
            string nomeFila,
            string endpoint,
            Exception exception)
        {
            return new FilaFiscalFalhaConsulta
            {
                NomeFila = nomeFila,
                Endpoint = endpoint,
                Exception = exception,
                MensagemTecnica = FilaFiscalConsultaCoordinator.CriarMensagemFalha(
                    nomeFila,
                    endpoint,
                    TimeSpan.Zero,
                    exception)
            };
        }

        /// <summary>
        /// A failure is counted as server-side when any exception is a server error, or when the
        /// API health check answers. A reachable API means the local link works. If the health
        /// check itself throws, the failure is counted as local.
        /// </summary>
        void TratarFalhasConsultaFilaFiscal(
            IReadOnlyCollection<FilaFiscalFalhaConsulta> falhas,
            IReadOnlyCollection<string> mensagensTecnicas)
        {
            var falhaDeSolicitacaoServidor = falhas.Any(
                falha => FilaFiscalConsultaCoordinator.EhFalhaDoServidor(falha.Exception));
            if (!falhaDeSolicitacaoServidor)
            {
                try
                {
                    falhaDeSolicitacaoServidor = _apiClient.IsApiReachableAsync(CancellationToken.None).GetAwaiter().GetResult();
                }
                catch
                {
                    falhaDeSolicitacaoServidor = false;
                }
            }

            var classificacaoFalha = falhaDeSolicitacaoServidor ? "servidor" : "local";

            // The diagnostic is logged only when the incident control allows it. RegistrarFalha
            // then decides whether to show the local-connection message, the service-unavailable
            // message or no message.
            if (_controleIncidenteConexao.DeveRegistrarDiagnostico())
            {
                RegistrarFalhasTecnicasConsultaFilaFiscal(
                    mensagensTecnicas,
                    classificacaoFalha,
                    falhaDeSolicitacaoServidor);
            }

            var aviso = _controleIncidenteConexao.RegistrarFalha(falhaDeSolicitacaoServidor);
            if (aviso == AvisoConexaoFiscal.ConexaoLocal)
            {
                setLog(
                    "A conexão com o serviço de notas fiscais foi interrompida. Uma nova tentativa será realizada automaticamente.",
                    false);
                return;
            }

            if (aviso == AvisoConexaoFiscal.ServicoServidor)
            {
                setLog(
                    "O serviço de notas fiscais está temporariamente indisponível. As tentativas continuarão automaticamente.",
                    false);
            }
        }

        void LimparIncidenteConexao()
        {
            _controleIncidenteConexao.RegistrarSucesso();
        }

        /// <summary>
        /// Writes every collected message plus the classification as one InvalidOperationException
        /// entry in the error log. A null or empty list writes nothing, and errors from the writer
        /// are swallowed.
        /// </summary>
        static void RegistrarFalhasTecnicasConsultaFilaFiscal(
            IReadOnlyCollection<string> falhas,
            string classificacao,
            bool apiAlcancavel)
        {
            if (falhas == null || falhas.Count == 0)
            {
                return;
            }

            try
            {
                var detalhes = string.Join(Environment.NewLine, falhas) +
                    Environment.NewLine +
                    $"Classificação da falha: {classificacao}. API alcançável pelo health check: {apiAlcancavel}.";
                EmissorErrorLogWriter.Write(
                    Utils.LogsPath(),
                    $"Falha ao consultar as filas fiscais. Quantidade de falhas: {falhas.Count}.",
                    new InvalidOperationException(detalhes));
            }
            catch
            {
            }
        }

        static void RegistrarDiagnosticoSessao(string mensagem, Exception exception)
        {
            try
            {
                EmissorErrorLogWriter.Write(Utils.LogsPath(), mensagem, exception);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Falls back to standard error when the log file cannot be written. If that also fails,
        /// the error is dropped, so logging never throws into the caller.
        /// </summary>
        static void RegistrarErroTecnicoSeguro(string contexto, Exception exception)
        {
            try
            {
                EmissorErrorLogWriter.Write(Utils.LogsPath(), contexto, exception);
            }
            catch (Exception loggingException)
            {
                try
                {
                    Console.Error.WriteLine(
                        $"{DateTime.Now:O} - Falha ao registrar diagnóstico do Emissor: {loggingException.GetBaseException().Message}. Erro original: {exception.GetBaseException().Message}");
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// The context reads, for example, "Tentativa 2 de 3" for the second of three attempts,
        /// followed by the note ID.
        /// </summary>
        void RegistrarFalhaTransitoriaDeEnvio(
            string documento,
            long notaFiscalID,
            int tentativa,
            int maximoTentativas,
            Exception exception)
        {
            RegistrarErroTecnicoSeguro(
                $"Falha transitória de conexão ao enviar {documento} para a SEFAZ. " +
                $"Tentativa {tentativa} de {maximoTentativas}. NotaFiscalID: {notaFiscalID}.",
                exception);
        }

        static void RegistrarEsgotamentoFalhasTransitoriasDeEnvio(
            string documento,
            long notaFiscalID,
            int maximoTentativas,
            Exception exception)
        {
            RegistrarErroTecnicoSeguro(
                $"Falhas transitórias de conexão ao enviar {documento} para a SEFAZ foram esgotadas " +
                $"após {maximoTentativas} tentativas. NotaFiscalID: {notaFiscalID}.",
                exception);
        }

        /// <summary>
        /// The diagnostic is written on every call, but the user message appears only on the first,
        /// because the flag is set just before it.
        /// </summary>
        void InformarSessaoExpirada(Exception exception)
        {
            RegistrarDiagnosticoSessao(
                "Não foi possível retomar a sessão do Emissor; será necessário novo login.",
                exception);
            if (_sessaoExpirada)
            {
                return;
            }

            _sessaoExpirada = true;
            setLog("Sua sessão expirou. Feche e abra o Emissor para fazer login novamente.", false);
        }

        void IniciaEmissaoNFe()
        {
            // The completion flag goes false on entry and true on every exit path. The early
            // return sets it itself, and the outer catch lets the rest fall through to the final
            // assignment.
            _threadIniciaEmissaoNFeFinalizado = false;

            try
            {
                if (_sessaoExpirada)
                {
                    _threadIniciaEmissaoNFeFinalizado = true;
                    return;
                }

                lbStatus.Invoke((MethodInvoker)(() => lbStatus.Text = "Envio iniciado..."));
                Application.DoEvents();

                // A fixed two-second pause after the status text is shown and before any API call.
                Thread.Sleep(2000);

                // A new encrypted key from the company ID and the current local time is made each
                // cycle and passed to every API query and operation.
                var key = Utils.Encriptar(_EmpresaID.ToString() + "|" + DateTime.Now.ToString());
                // The same set goes to the pending-authorization reprocessing and to Enviar, so
                // both see the notes recorded in this run.
                var notasConsumidasNestaExecucao = new HashSet<string>(StringComparer.Ordinal);
                ReprocessarAutorizacoesPendentes(notasConsumidasNestaExecucao);

                // With no local certificate the cycle only shows the throttled notice and uploads
                // XML; no queue is loaded.
                if (!TentarObterCertificadoLocalConfigurado(out var certificadoConfigurado))
                {
                    InformarCertificadoLocalAusenteSeNecessario();
                    uploadXML(key);
                }
                else
                {
                    _avisoCertificadoLocalAusente.Limpar();

                    // When loading fails the cycle does nothing more; the failure has already been
                    // reported or the session marked expired.
                    if (TentarCarregarFilaFiscalDoCiclo(key, out var filaDoCiclo))
                    {
                        if (!filaDoCiclo.TemOperacoesComCertificado)
                        {
                            // The portal A1 check runs only when every queue query succeeded, so
                            // failed queries cannot be mistaken for an empty queue.
                            if (!filaDoCiclo.PossuiFalhaConsulta)
                            {
                                VerificarCertificadoA1Configurado(key);
                            }

                            if (filaDoCiclo.PodeExecutarUploadXml)
                            {
                                uploadXML(key);
                            }
                        }
                        else if (filaDoCiclo.TemOperacoesComCertificado)
                        {
                            _avisoCertificadoA1Configurado.Limpar();

                            if (!TentarPrepararCertificadoDoCiclo(certificadoConfigurado, out var certificado, out var mensagemCertificadoInvalido))
                            {
                                setLog(mensagemCertificadoInvalido, false);
                            }
                            else
                            {
                                // The steps share one try, so an exception in Enviar skips
                                // cancellations, voids, correction letters and upload. NFS-e
                                // processing still runs afterwards, outside this try.
                                try
                                {
                                    Enviar(
                                        certificado,
                                        key,
                                        filaDoCiclo.NotasNFe,
                                        filaDoCiclo.NotasNFCom,
                                        notasConsumidasNestaExecucao);
                                    Cancelar(
                                        certificado,
                                        key,
                                        filaDoCiclo.CancelamentosNFe,
                                        filaDoCiclo.CancelamentosNFCom);
                                    Inutilizar(certificado, key, filaDoCiclo.InutilizacoesNFe);
                                    CartaCorrecao(certificado, key, filaDoCiclo.CartasCorrecaoNFe);
                                    if (filaDoCiclo.PodeExecutarUploadXml)
                                    {
                                        uploadXML(key);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    setLog(ex.Message + " - " + ex.InnerException + " - " + ex.Source + " - " + ex.StackTrace, true);
                                    RegistrarErroTecnicoSeguro(
                                        "Falha inesperada durante o ciclo fiscal do Emissor.",
                                        ex);
                                }
                                ProcessarNfseNacional(certificado, key, filaDoCiclo);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                setLog(ex.Message + " - " + ex.InnerException + " - " + ex.Source + " - " + ex.StackTrace, true);
                RegistrarErroTecnicoSeguro("Falha inesperada ao processar a fila fiscal do Emissor.", ex);
            }

            // Reports that the next run is one minute away, stamped with the current local time,
            // before the forced garbage collection and the completion flag.
            lbStatus.Invoke((MethodInvoker)(() => lbStatus.Text = string.Format("Próximo envio fiscal ocorrerá em {0} minuto. {1}", 1, DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"))));
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            _threadIniciaEmissaoNFeFinalizado = true;
        }
    }
}
