using System.Net.Http;
using Emissor.Infrastructure.Services;
using Velopack;
using static SyriVia.Utils;

namespace SyncNFe
{
    /// <summary>
    /// The emitter's start: Velopack's hooks, the data folders, the settings (SyriVia.settings.json,
    /// section Emissor), the API key's cipher, the splash with its update check, the log-in, then the
    /// main window with the API client, the session store and the certificate service.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            VelopackApp.Build().Run();

            // The NF-e/NFCom libraries keep their data (RetornosErros.txt) in the emitter's data folder too
            // (net48's AppContext.GetData reads the domain's data).
            AppDomain.CurrentDomain.SetData("SyncNFe.Emissor.DataPath", ConfigManagerService.InitializePersistentData());
            var settings = Configuracoes.Emissor;
            Utils.Initialize(new CriptografiaService(settings.Sistema, settings.Password));

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            var apiBaseAddress = new Uri(Utils.URL_Api);
            var sessionStore = new ProtectedEmissorSessionStore();
            using (var splash = new frmShow(args, new StartupLoginGate(sessionStore, apiBaseAddress)))
            {
                Application.Run(splash);
                if (!splash.StartupReady)
                {
                    return;
                }
            }

            var apiClient = new WebServiceNFeClient(new HttpClient { BaseAddress = apiBaseAddress }, settings, sessionStore);
            Emissor.Core.Models.EmissorIdentityDto identidade;
            using (var login = new frmLogin(apiClient, new ProtectedRememberedPasswordStore(), apiBaseAddress))
            {
                if (login.ShowDialog() != DialogResult.OK || login.Identidade == null)
                {
                    apiClient.ClearStoredSession();
                    return;
                }

                identidade = login.Identidade;
            }

            Application.Run(new frmPrincipal(
                identidade.RazaoSocial,
                identidade.NomeFantasia,
                identidade.Cnpj,
                identidade.EmpresaID,
                identidade.Usuario,
                apiClient,
                new CertificadoService()));
        }
    }
}
