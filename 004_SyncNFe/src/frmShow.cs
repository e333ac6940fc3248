/*
 * Implements the borderless startup splash that runs an automatic update check before the emitter
 * starts. When the form is shown, it clips the window to rounded corners and writes the product
 * version to version.txt. It then hands the gate and restart arguments to EmissorUpdateService,
 * showing progress reports in the status label. On success it sets StartupReady and closes. When a
 * restart has begun it does nothing more, and on failure it shows the error with retry and close
 * buttons.
 */
using Emissor.Infrastructure.Services;
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SyncNFe
{
    public partial class frmShow : Form
    {
        /// <summary>
        /// Passed to the update service on every check; a null array is stored as empty.
        /// </summary>
        private readonly string[] _restartArgs;
        private readonly StartupLoginGate _startupGate;
        /// <summary>
        /// Set before the first await and cleared once the service returns, so a retry click during
        /// a running check is ignored.
        /// </summary>
        private bool _checkingUpdate;

        /// <summary>
        /// Becomes true only just before a successful Close; closing through btnFechar leaves it
        /// false.
        /// </summary>
        public bool StartupReady { get; private set; }

        /// <summary>
        /// Relies on the path's default alternate fill mode, where areas covered an even number of
        /// times fall outside the region. Each corner square overlaps the full rectangle and is cut
        /// out, except where its quarter pie covers it a third time, which leaves a rounded corner.
        /// </summary>
        public void ArredondaCantosdoForm()
        {
            var path = new System.Drawing.Drawing2D.GraphicsPath();

            //Top left angle
            path.AddRectangle(new Rectangle(1, 1, Size.Width, Size.Height));
            path.AddRectangle(new Rectangle(1, 1, 10, 10));
            path.AddPie(1, 1, 20, 20, 180, 90);

            //Top right angle
            path.AddRectangle(new Rectangle(Width - 12, 1, 12, 13));
            path.AddPie(Width - 24, 1, 24, 26, 270, 90);

            //Bottom left angle
            path.AddRectangle(new Rectangle(1, Height - 10, 10, 10));
            path.AddPie(1, Height - 20, 20, 20, 90, 90);

            //Bottom right angle
            path.AddRectangle(new Rectangle(Width - 12, Height - 13, 13, 13));
            path.AddPie(Width - 24, Height - 26, 24, 26, 0, 90);


            path.SetMarkers();

            // Runs from the Shown handler, when Width and Height are final.
            Region = new Region(path);
        }

        internal frmShow(string[] restartArgs, StartupLoginGate startupGate)
        {
            _restartArgs = restartArgs ?? Array.Empty<string>();
            _startupGate = startupGate ?? throw new ArgumentNullException("startupGate");
            InitializeComponent();
        }

        private async void frmShow_Shown(System.Object sender, System.EventArgs e)
        {
            ArredondaCantosdoForm();
            Activate();
            Focus();
            BringToFront();

            try
            {
                // Failure to write the version file is swallowed so startup continues.
                System.IO.File.WriteAllText(
                    System.IO.Path.Combine(ConfigManagerService.ApplicationPath(), "version.txt"),
                    Application.ProductVersion);
            }
            catch (Exception)
            {
                // Ignore errors while writing the version file
            }

            lbVersao.Text = "Versão: " + Utils.GetVersao();
            await VerificarAtualizacaoAsync();
        }

        private async Task VerificarAtualizacaoAsync()
        {
            if (_checkingUpdate || IsDisposed)
                return;

            _checkingUpdate = true;
            btnTentarNovamente.Visible = false;
            btnFechar.Visible = false;
            lbStatus.Text = "Verificando atualização...";
            // Returns to the message loop once, so the cleared buttons and status text repaint
            // before the service call.
            await Task.Yield();

            // Progress is created on the UI thread, so AtualizarStatus runs there and can update
            // the label directly.
            var progresso = new Progress<EmissorUpdateProgress>(AtualizarStatus);
            EmissorUpdateResult resultado = await EmissorUpdateService.VerificarEAplicarAtualizacaoAutomaticaAsync(
                _startupGate,
                _restartArgs,
                progresso);

            _checkingUpdate = false;

            if (resultado.PodeContinuar)
            {
                StartupReady = true;
                Close();
                return;
            }

            // The form stays open with the last progress text and no buttons while the restart
            // proceeds.
            if (resultado.ReinicioIniciado)
                return;

            // A blank error falls back to a generic message; otherwise the trimmed error follows
            // the first line.
            string mensagem = string.IsNullOrWhiteSpace(resultado.Erro)
                ? "Não foi possível verificar a atualização."
                : resultado.Erro.Trim();

            lbStatus.Text = "Não foi possível atualizar. Verifique a internet e tente novamente.\r\n" + mensagem;
            btnTentarNovamente.Visible = true;
            btnFechar.Visible = true;
        }

        private void AtualizarStatus(EmissorUpdateProgress progresso)
        {
            // A missing percentage is shown as 0%, and any state other than the three listed shows
            // "Preparando emissor...".
            lbStatus.Text = progresso.State == EmissorUpdateState.Verificando
                ? "Verificando atualização..."
                : progresso.State == EmissorUpdateState.Baixando
                    ? $"Baixando atualização {progresso.Version}: {progresso.Percentual ?? 0}%..."
                    : progresso.State == EmissorUpdateState.Aplicando
                        ? $"Aplicando atualização {progresso.Version}. O emissor será reiniciado..."
                        : "Preparando emissor...";
        }

        private async void btnTentarNovamente_Click(System.Object sender, System.EventArgs e)
        {
            await VerificarAtualizacaoAsync();
        }

        /// <summary>
        /// Closes without setting StartupReady.
        /// </summary>
        private void btnFechar_Click(System.Object sender, System.EventArgs e)
        {
            Close();
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                // Applied when the window handle is created.
                cp.ClassStyle |= 0x20000; /* CS_DROPSHADOW */
                return cp;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
