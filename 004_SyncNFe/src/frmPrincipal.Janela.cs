/*
 * Runs the main tray-resident window: it rounds its own corners, lets itself be dragged, hides to
 * the notification area instead of closing, and offers a tray menu for certificate changes, XML
 * folders, manual send and exit. Loading the form starts two background worker threads at once,
 * and the form's timers later restart them, each only when its finished flag is set and no
 * previous instance is alive. Certificate selection saves the chosen subject and validity and
 * looks the certificate up again from that saved text, reporting problems in the log list. A
 * separate loop builds random CNPJ numbers, checks each against the application's API, fetches the
 * unknown ones from a public lookup service and posts them back. Failed NFe/NFCom transmissions
 * are closed out by persisting the error locally first and only then marking the send attempt on
 * the API, all through blocking calls on async client methods.
 */
using Emissor.Core.Interfaces;
using Emissor.Core.Models;
using Emissor.Infrastructure;
using Emissor.Infrastructure.Services;
using NFModelo5565_lib;
using NFModelo62_lib;
using NFModeloServicoNacional_lib;
using Microsoft.Win32;
using Velopack;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SyncNFe
{
    public partial class frmPrincipal : Form
    {
        /// <summary>
        /// Builds the outline for a region; pCanto is the width and height of each corner arc's
        /// bounding box, so the visible radius is half of it. The figure runs clockwise from
        /// top-left (180°→270°, 270°→360°, 0°→90°, 90°→180°), and GraphicsPath joins consecutive
        /// arcs and lines with straight edges. A side whose flag is false gets a straight edge
        /// instead of its two arcs.
        /// </summary>
        static GraphicsPath BorderRadius(Rectangle pRect, int pCanto, bool pTopo, bool pBase)
        {
            GraphicsPath oPath = new GraphicsPath();

            if (pTopo)
            {
                // The -1 offsets push the left and top edges one pixel outward so the border pixel
                // on those sides is not clipped by the region.
                oPath.AddArc(pRect.X - 1, pRect.Y - 1, pCanto, pCanto, 180, 90);
                oPath.AddArc(pRect.X + pRect.Width - pCanto, pRect.Y - 1, pCanto, pCanto, 270, 90);
            }
            else
                oPath.AddLine(pRect.X - 1, pRect.Y - 1, pRect.X + pRect.Width, pRect.Y - 1);

            if (pBase)
            {
                oPath.AddArc(pRect.X + pRect.Width - pCanto, pRect.Y + pRect.Height - pCanto, pCanto, pCanto, 0, 90);
                oPath.AddArc(pRect.X - 1, pRect.Y + pRect.Height - pCanto, pCanto, pCanto, 90, 90);
            }
            else
                oPath.AddLine(pRect.X + pRect.Width, pRect.Y + pRect.Height, pRect.X - 1, pRect.Y + pRect.Height);

            // The figure is left open; Region treats it as closed when it fills the area.
            return oPath;
        }
        /// <summary>
        /// Clips the button to the rounded outline so clicks and painting outside the corners are
        /// dropped.
        /// </summary>
        public static void Arredonda(Button pButton, int pCanto, bool pTopo, bool pBase)
        {
            Rectangle oRect = new Rectangle();
            oRect = pButton.ClientRectangle;
            pButton.Region = new Region(BorderRadius(oRect, pCanto, pTopo, pBase));
        }
        /// <summary>
        /// The tick handlers are called directly with nulls so the emission and clock threads start
        /// at once instead of after the first timer interval.
        /// </summary>
        private void frmPrincipal_Load(object sender, EventArgs e)
        {
            ArredondaCantosdoForm();
            Activate();
            Focus();
            BringToFront();
            lbVersao.Text = "Versão: " + Utils.GetVersao();
            // Cleared before the threads start, because the worker loops run only while _stop is
            // false.
            _stop = false;
            tmIniciaEmissaoNFe_Tick(null, null);
            tmTimerClock_Tick(null, null);
        }
        /// <summary>
        /// Starts a new emission thread only when the finished flag is set and any previous thread
        /// has ended, so at most one emission pass runs at a time.
        /// </summary>
        private void tmIniciaEmissaoNFe_Tick(object sender, EventArgs e)
        {
            if (_threadIniciaEmissaoNFeFinalizado)
            {
                if (_threadIniciaEmissaoNFe?.IsAlive == true)
                    return;
                _threadIniciaEmissaoNFe = new Thread(IniciaEmissaoNFe);
                _threadIniciaEmissaoNFe.Priority = ThreadPriority.Highest;
                // Background thread, so it does not keep the process alive after the form exits.
                _threadIniciaEmissaoNFe.IsBackground = true;
                _threadIniciaEmissaoNFe.Start();
            }
        }
        /// <summary>
        /// Same single-instance guard as the emission tick, applied to the clock thread.
        /// </summary>
        private void tmTimerClock_Tick(object sender, EventArgs e)
        {
            if (_threadTimerClockFinalizado)
            {
                if (_threadTimerClock?.IsAlive == true)
                    return;
                _threadTimerClock = new Thread(TimerClock);
                _threadTimerClock.Priority = ThreadPriority.Highest;
                _threadTimerClock.IsBackground = true;
                _threadTimerClock.Start();
            }
        }
        private void btnSair_Click(object sender, EventArgs e)
        {
            Close();
        }
        /// <summary>
        /// Creates the tray icon and its context menu once, on first access, and returns the same
        /// instance afterwards; the form's other handlers reach the icon only through this getter.
        /// </summary>
        public NotifyIcon GetIcon
        {
            get
            {
                if (_icon is null)
                {
                    _menu = new ContextMenuStrip();
                    _menu.Items.Add("Abrir", null, Maximizar_Click);
                    _menu.Items.Add("Alterar Certificado", null, Certificado_Usuario_Click);
                    _menu.Items.Add("Trocar de Usuário", null, Trocar_Usuario_Click);
                    _menu.Items.Add("XMLs NF-e 55", null, Abrir_XML_Click);
                    _menu.Items.Add("XML's NFCom 62", null, Abrir_XML_NFCom_Click);
                    _menu.Items.Add("XMLs NFS-e Nacional", null, Abrir_XML_NFSeNacional_Click);
                    _menu.Items.Add(new ToolStripSeparator());
                    _menu.Items.Add("Iniciar Envio", null, Iniciar_Envio_Click);
                    _menu.Items.Add(new ToolStripSeparator());
                    _menu.Items.Add("ValbeVo", null, Abrir_Site_Click);
                    _menu.Items.Add(new ToolStripSeparator());
                    _menu.Items.Add("Sair", null, Fechar_Click);

                    _icon = new NotifyIcon();
                    _icon.ContextMenuStrip = _menu;
                    _icon.Text = "ValbeVo";
                    _icon.Icon = Properties.Resources.favicon;
                    // Double-clicking the tray icon restores the window the same way the "Abrir"
                    // menu item does.
                    _icon.DoubleClick += Maximizar_Click;
                }
                return _icon;
            }
        }
        /// <summary>
        /// Setting _close first makes frmPrincipal_FormClosing skip the hide-to-tray path and run
        /// the real shutdown.
        /// </summary>
        private void Fechar_Click(object sender, EventArgs e)
        {
            _close = true;
            Application.Exit();
        }
        private void Maximizar_Click(object sender, EventArgs e)
        {
            Show();
            WindowState = FormWindowState.Normal;
            BringToFront();
            _minimized = false;
            Activate();
        }
        /// <summary>
        /// Toggles the window: when it is hidden it is restored without activation; otherwise the
        /// tray icon is made visible, a balloon is shown, and the form is minimized and hidden.
        /// </summary>
        private void DoubleClick_Click(object sender, EventArgs e)
        {
            if (_minimized == true)
            {
                Show();
                WindowState = FormWindowState.Normal;
                BringToFront();
                _minimized = false;
                return;
            }

            if (GetIcon.Visible == false)
                GetIcon.Visible = true;
            GetIcon.ShowBalloonTip(1000, "ValbeVo", "O programa ValbeVo foi minimizado mas continuará em funcionamento, clique no ícone para abri-lo ou sair.", ToolTipIcon.Info);
            WindowState = FormWindowState.Minimized;
            this.Hide();
            _minimized = true;
        }
        /// <summary>
        /// On success the window goes to the tray; on failure it stays visible, the error is logged
        /// and a message box is shown.
        /// </summary>
        private void Abrir_Site_Click(object sender, EventArgs e)
        {
            var url = Utils.URL_SiteSync;
            if (!ShellPathLauncher.TryOpenUrl(url, out var error))
            {
                var mensagem = "Não foi possível abrir o site ValbeVo.";
                // A null URL is shown as "(não configurada)" so the log line still reads sensibly.
                setLog($"{mensagem} URL: {url ?? "(não configurada)"}. Erro: {error.Message}", true);
                MessageBox.Show(
                    mensagem + Environment.NewLine + Environment.NewLine +
                    "Verifique o navegador padrão e tente novamente.",
                    "ValbeVo",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return;
            }

            WindowState = FormWindowState.Minimized;
            Hide();
            _minimized = true;
        }
        /// <summary>
        /// Disabling and re-enabling the timer around the direct tick call restarts its interval,
        /// so the next automatic tick comes a full interval after the manual start.
        /// </summary>
        private void Iniciar_Envio_Click(object sender, EventArgs e)
        {
            tmIniciaEmissaoNFe.Enabled = false;
            tmIniciaEmissaoNFe_Tick(null, null);
            tmIniciaEmissaoNFe.Enabled = true;
        }
        private void Abrir_XML_Click(object sender, EventArgs e)
        {
            AbrirDiretorioXml(_nfeCompanyPaths, "NFe");
        }
        private void Abrir_XML_NFCom_Click(object sender, EventArgs e)
        {
            AbrirDiretorioXml(_nfcomCompanyPaths, "NFCom");
        }

        /// <summary>
        /// Resolves the NFS-e Nacional folder for the current CNPJ, creating it if needed, and
        /// opens it; any failure while resolving goes to the shared failure report.
        /// </summary>
        private void Abrir_XML_NFSeNacional_Click(object sender, EventArgs e)
        {
            // Starts as null so that, if ModelRoot throws, the failure message shows "(não
            // configurado)" instead of a partial path.
            string basePath = null;
            string path;
            try
            {
                basePath = FiscalDataPaths.ModelRoot(Utils.DataPath(), FiscalDataPaths.NfseNacionalDirectoryName);
                path = NfseArtifactStorage.EnsureCompanyXmlDirectory(basePath, _Cnpj);
            }
            catch (Exception error)
            {
                InformarFalhaAberturaXml(basePath, "NFS-e Nacional", error);
                return;
            }

            AbrirPastaXmlNoExplorer(path, "NFS-e Nacional");
        }

        /// <summary>
        /// Makes sure the model's XML folder exists before opening it; paths may be null, hence
        /// paths?.Xmls in the failure report.
        /// </summary>
        private void AbrirDiretorioXml(FiscalCompanyPaths paths, string modelo)
        {
            try
            {
                FiscalDataPaths.EnsureXmlDirectory(paths);
            }
            catch (Exception error)
            {
                InformarFalhaAberturaXml(paths?.Xmls, modelo, error);
                return;
            }

            AbrirPastaXmlNoExplorer(paths.Xmls, modelo);
        }

        /// <summary>
        /// Only a successful open hides the window to the tray; on failure the form stays where it
        /// is.
        /// </summary>
        private void AbrirPastaXmlNoExplorer(string path, string modelo)
        {
            if (!ShellPathLauncher.TryOpenDirectory(path, out var error))
            {
                InformarFalhaAberturaXml(path, modelo, error);
                return;
            }

            WindowState = FormWindowState.Minimized;
            Hide();
            _minimized = true;
        }

        /// <summary>
        /// Writes the failure to the log marked as an error and shows a message box naming the
        /// document model.
        /// </summary>
        private void InformarFalhaAberturaXml(string path, string modelo, Exception error)
        {
            var mensagem = $"Não foi possível abrir a pasta de XML da {modelo}.";
            setLog($"{mensagem} Caminho: {path ?? "(não configurado)"}. Erro: {error.Message}", true);
            MessageBox.Show(
                mensagem + Environment.NewLine + Environment.NewLine +
                "Verifique o acesso à pasta e tente novamente.",
                "ValbeVo",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
        /// <summary>
        /// Opens the certificate dialog modally and, when the user confirms with a certificate,
        /// shows and saves its subject and expiry, then looks the certificate up again from that
        /// saved text into _cert.
        /// </summary>
        private void Certificado_Usuario_Click(object sender, EventArgs e)
        {
            frmCertificado frmCertificado = new frmCertificado();
            frmCertificado.ShowDialog();
            if (frmCertificado.OK)
            {
                if (frmCertificado.X509Certificate is not null)
                {
                    // The expiry string is parsed with DateTime.Parse, so its reading depends on
                    // the current culture.
                    DateTime validadeCertificado = DateTime.Parse(frmCertificado.X509Certificate.GetExpirationDateString());
                    txtCertificado.Text = frmCertificado.X509Certificate.Subject + "\r\nValidade: " + validadeCertificado.ToString("dd/MM/yyyy");
                    // Kept separately so the lookup below works from exactly the text that was
                    // saved to the company configuration.
                    string certificadoConfigurado = txtCertificado.Text;
                    Emissor.Infrastructure.Services.ConfigManagerService.SaveCompanyConfig(_EmpresaID, txtCertificado.Text, null);
                    string erroCert = "";
                    _cert = FindCertificadoPorSubject(ExtrairSubjectCertificado(certificadoConfigurado));
                    // A missing certificate is reported before expiry is checked; an expired one
                    // is reported only when the lookup succeeded.
                    if (_cert is null)
                        erroCert = string.Format("S001 - Rejeição: Certificado não encontrado. Verifique o certificado configurado: {0}.", ExtrairSubjectCertificado(certificadoConfigurado));
                    else if (validadeCertificado < DateTime.Now)
                        erroCert = string.Format("S001 - Rejeição: Certificado expirado. O certificado '{0}' expirou em {1:dd/MM/yyyy}, providencie a aquisição de outro o mais breve.", _cert.Subject, validadeCertificado);

                    if (erroCert != "")
                    {
                        // Log rows are inserted at index 0 so the newest entry is always at the
                        // top of the list.
                        ListViewItem itens = new ListViewItem(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"));
                        itens.SubItems.Add(erroCert);
                        lvLog.Invoke(new Action(() =>
                        {
                            lvLog.Items.Insert(0, itens);
                        }));
                        // Pumps pending messages so the new row paints, then pauses one second on
                        // the calling thread.
                        Application.DoEvents();
                        Thread.Sleep(1000);
                    }
                }

            }
        }
        private void Trocar_Usuario_Click(object sender, EventArgs e)
        {
            InformarTrocaUsuarioSegura();
        }
        /// <summary>
        /// Makes the tray icon visible once the form is first shown.
        /// </summary>
        private void frmPrincipal_Shown(object sender, EventArgs e)
        {
            if (GetIcon.Visible == false)
                GetIcon.Visible = true;
        }
        /// <summary>
        /// Unless Windows is shutting down or an explicit exit set _close, closing is cancelled and
        /// the window goes to the tray. The real shutdown sets _stop so the worker loops end,
        /// clears the stored session and disposes the tray icon so it does not linger in the
        /// notification area.
        /// </summary>
        private void frmPrincipal_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (e.CloseReason != CloseReason.WindowsShutDown && _close == false)
            {
                if (GetIcon.Visible == false)
                    GetIcon.Visible = true;
                GetIcon.ShowBalloonTip(1000, "ValbeVo", "O programa ValbeVo foi minimizado mas continuará em funcionamento, clique no ícone para abri-lo ou sair.", ToolTipIcon.Info);
                WindowState = FormWindowState.Minimized;
                this.Hide();
                e.Cancel = true;
                _minimized = true;
                return;
            }
            _stop = true;
            _close = true;
            LimparSessaoArmazenada();
            GetIcon.Visible = false;
            GetIcon.Dispose();
        }

        /// <summary>
        /// The flag makes this idempotent: the API client clears the stored session at most once
        /// per form, however many close paths reach it.
        /// </summary>
        private void LimparSessaoArmazenada()
        {
            if (_sessaoArmazenadaRemovida)
                return;

            _sessaoArmazenadaRemovida = true;
            _apiClient.ClearStoredSession();
        }
        private void frmPrincipal_MouseUp(object sender, MouseEventArgs e)
        {
            Dragging = false;
        }
        /// <summary>
        /// Records both the cursor and the form position at press time; MouseMove offsets the form
        /// by how far the cursor has travelled since then.
        /// </summary>
        private void frmPrincipal_MouseDown(object sender, MouseEventArgs e)
        {
            Dragging = true;
            DragCursor = Cursor.Position;
            DragForm = this.Location;
        }
        private void frmPrincipal_MouseMove(object sender, MouseEventArgs e)
        {
            if (Dragging)
            {
                // Example: pressed at cursor (500,300) with the form at (100,100); moving to
                // (520,310) gives dif (20,10) and places the form at (120,110).
                Point dif = Point.Subtract(Cursor.Position, new Size(DragCursor));
                this.Location = Point.Add(DragForm, new Size(dif));
            }
        }
        /// <summary>
        /// ORs one extra window class style onto the base parameters, so the styles Windows Forms
        /// already sets stay in place.
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams p = base.CreateParams;
                p.ClassStyle |= 0x00020000;
                return p;
            }
        }
        /// <summary>
        /// Owner-draws each header as a solid blue fill with centred bold white text; rows are left
        /// to default drawing by lvLog_DrawItem.
        /// </summary>
        private void lvLog_DrawColumnHeader(object sender, DrawListViewColumnHeaderEventArgs e)
        {
            using (StringFormat sf = new StringFormat())
            {
                sf.Alignment = StringAlignment.Center;
                using (Font fonte = new Font("Microsoft Sans Serif", 9, FontStyle.Bold))
                {
                    SolidBrush cor = new SolidBrush(Color.FromArgb(59, 130, 255));
                    e.Graphics.FillRectangle(cor, e.Bounds);
                    e.Graphics.DrawString(e.Header.Text, fonte, Brushes.White, e.Bounds, sf);
                }
            }
        }
        private void lvLog_DrawItem(object sender, DrawListViewItemEventArgs e)
        {
            e.DrawDefault = true;
        }

        /// <summary>
        /// Cancelling and restoring the current width keeps every log column at its designed size,
        /// so the user cannot resize them.
        /// </summary>
        private void lvLog_ColumnWidthChanging(object sender, ColumnWidthChangingEventArgs e)
        {
            e.Cancel = true;
            e.NewWidth = lvLog.Columns[e.ColumnIndex].Width;
        }


        private void lbCertificado_DoubleClick(object sender, EventArgs e)
        {
            Certificado_Usuario_Click(sender, e);
        }
        private void lbUsuario_DoubleClick(object sender, EventArgs e)
        {
            InformarTrocaUsuarioSegura();
        }

        /// <summary>
        /// Switching user in place is not offered; the message tells the user to exit from the tray
        /// and log in again.
        /// </summary>
        private static void InformarTrocaUsuarioSegura()
        {
            MessageBox.Show(
                "Para trocar de empresa ou usuário com segurança, selecione Sair no ícone da bandeja e abra o Emissor novamente. Será necessário fazer login.",
                "SYNC NF-e - Trocar usuário",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }

        /// <summary>
        /// Shows the first selected row's timestamp and its message sub-item in a dialog.
        /// </summary>
        private void lvLog_DoubleClick(object sender, EventArgs e)
        {
            MessageBox.Show(string.Format("Data / Hora: {0}\nMensagem: {1}", lvLog.SelectedItems[0].Text, lvLog.SelectedItems[0].SubItems[1].Text),
                                         "SYNC NF-e - Mensagem",
                                         MessageBoxButtons.OK,
                                         MessageBoxIcon.Information);
        }
        /// <summary>
        /// Worker loop that runs until _stop is set: each round builds 100 random CNPJs, skips
        /// those the API already knows, and for the rest queries the public lookup service and
        /// posts any non-empty result to the API.
        /// </summary>
        private void PesquisaCNPJ(object info)
        {
            while (!_stop)
            {
                if (!_stop)
                {
                    try
                    {
                        // A failure anywhere in the batch is swallowed by the outer catch and the
                        // while loop simply starts a new batch of 100.
                        var cnpjs = GerarCNPJ(100);
                        int i = 0;
                        // i advances when the number already exists, on any non-success status, on
                        // an empty body, or on an exception such as the 1-second timeout. After a
                        // successful post it stays on the same CNPJ, and the next ExisteCNPJ check
                        // is what moves past it.
                        while (i < cnpjs.Count)
                        {
                            var cnpj = cnpjs[i];
                            if (!ExisteCNPJ(cnpj))
                            {
                                // A new client per request with a 1 second timeout; a timed-out
                                // request surfaces as an exception when .Result is read and is
                                // handled by the catch that advances i.
                                HttpClient client = new HttpClient();
                                client.Timeout = TimeSpan.FromMilliseconds(1000);
                                client.DefaultRequestHeaders.TryAddWithoutValidation("Accept", "text/html,application/xhtml+xml,application/xml,application/json");
                                client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "Mozilla/5.0 (Windows NT 6.3; WOW64; Trident/7.0; EN; rv:11.0) like Gecko");
                                client.DefaultRequestHeaders.TryAddWithoutValidation("Accept-Charset", "ISO-8859-1");
                                Task<HttpResponseMessage> response = client.GetAsync("https://www.receitaws.com.br/v1/cnpj/" + cnpj);
                                try
                                {
                                    // A null result abandons the rest of this batch rather than
                                    // retrying the same CNPJ.
                                    if (response.Result is null)
                                        break;
                                    var retorno = response.Result;

                                    if (retorno.IsSuccessStatusCode)
                                    {
                                        try
                                        {
                                            var responseData = retorno.Content.ReadAsStringAsync().Result;
                                            // A body of only "{}" (which becomes empty after the
                                            // Replace) or the literal "null" counts as no data and
                                            // the CNPJ is skipped.
                                            if (!string.IsNullOrEmpty(responseData.Replace("{}", "")) && responseData.ToLower() != "null")
                                            {
                                                var cnpjData = JsonSerializer.Deserialize<BuscaCNPJ>(responseData);
                                                EnviarCNPJ(cnpjData);
                                            }
                                            else
                                                i += 1;
                                        }
                                        catch
                                        {
                                            // A body that fails to deserialize, or a post that
                                            // throws, ends the whole batch, not just this CNPJ.
                                            break;
                                        }
                                    }
                                    else
                                    {
                                        i += 1;
                                    }
                                }
                                catch
                                {
                                    i += 1;
                                }

                            }
                            else
                                i += 1;
                            // Checked after every CNPJ so a close request stops the loop within
                            // one lookup.
                            if (_stop)
                                break;
                        }

                    }
                    catch
                    {
                    }
                }
            }
        }
        private void btnAlterarCertificado_Click(object sender, EventArgs e)
        {
            Certificado_Usuario_Click(sender, e);
        }
        /// <summary>
        /// Generates quant CNPJ strings of 14 digits: eight random base digits, then 0, 0, 0 and
        /// one random digit, then two check digits from the weighted modulo 11 sums. rand.Next() %
        /// 9 yields 0–8, so the digit 9 never appears among the random positions. The loop counter,
        /// digit array and sums are shared fields, not locals, so concurrent calls would overwrite
        /// one another.
        /// </summary>
        private List<string> GerarCNPJ(long quant)
        {
            List<string> cnpjsGerados = new List<string>();
            for (cnpj = 1; cnpj <= quant; cnpj++)
            {
                string variavelcnpj = "";

                //Geração dos numeros...
                for (i = 1; i <= 8; i++)
                {
                    numero[i] = rand.Next() % 9;
                }
                numero[9] = 0;
                numero[10] = 0;
                numero[11] = 0;
                numero[12] = rand.Next() % 9;

                //Calculo do primeiro Digito Verificador...
                soma1 = (numero[1] * 5) + (numero[2] * 4) + (numero[3] * 3) + (numero[4] * 2);
                soma1 = soma1 + (numero[5] * 9) + (numero[6] * 8) + (numero[7] * 7) + (numero[8] * 6);
                soma1 = soma1 + (numero[9] * 5) + (numero[10] * 4) + (numero[11] * 3) + (numero[12] * 2);
                // parte1–parte3 compute soma1 mod 11 by hand; a remainder of 0 or 1 gives 11 or
                // 10, which the check below turns into 0.
                parte1 = soma1 / 11;
                parte2 = parte1 * 11;
                parte3 = soma1 - parte2;
                dig1 = 11 - parte3;
                if (dig1 > 9)
                {
                    dig1 = 0;
                }

                //Calculo do segundo Digito verificador...
                soma2 = (numero[1] * 6) + (numero[2] * 5) + (numero[3] * 4) + (numero[4] * 3) + (numero[5] * 2);
                soma2 = soma2 + (numero[6] * 9) + (numero[7] * 8) + (numero[8] * 7) + (numero[9] * 6);
                soma2 = soma2 + (numero[10] * 5) + (numero[11] * 4) + (numero[12] * 3) + (dig1 * 2);
                parte5 = soma2 / 11;
                parte6 = parte5 * 11;
                parte7 = soma2 - parte6;
                dig2 = 11 - parte7;
                if (dig2 > 9)
                {
                    dig2 = 0;
                }

                //Configura o CNPJ...
                for (i = 1; i <= 12; i++)
                {
                    variavelcnpj = variavelcnpj + Convert.ToString(numero[i]);
                }
                variavelcnpj = variavelcnpj + dig1.ToString() + dig2.ToString();
                cnpjsGerados.Add(variavelcnpj);
            }
            return cnpjsGerados;
        }

        /// <summary>
        /// Asks the application's API whether the CNPJ is already stored. result starts true, so a
        /// null response, a non-success status or any exception all report the number as existing,
        /// and the caller skips it instead of querying the public service.
        /// </summary>
        private bool ExisteCNPJ(string CNPJ)
        {
            bool result = true;
            try
            {
                HttpClient client = new HttpClient();
                client.DefaultRequestHeaders.TryAddWithoutValidation("Accept", "text/html,application/xhtml+xml,application/xml,application/json");
                client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "Mozilla/5.0 (Windows NT 6.3; WOW64; Trident/7.0; EN; rv:11.0) like Gecko");
                client.DefaultRequestHeaders.TryAddWithoutValidation("Accept-Charset", "ISO-8859-1");
                Task<HttpResponseMessage> response =
                    client.GetAsync(Utils.CombineUrl(Utils.URL_Api, "api/BuscaCNPJ/" + CNPJ));
                if (response.Result is null)
                    return true;
                var retorno = response.Result;

                if (retorno.IsSuccessStatusCode)
                {
                    var responseData = retorno.Content.ReadAsStringAsync().Result;
                    result = JsonSerializer.Deserialize<bool>(responseData);
                }
            }
            catch (Exception)
            {
            }
            return result;
        }
        /// <summary>
        /// Posts the looked-up company data as UTF-8 JSON and returns the long the API answers
        /// with, or 0 on a null response, a non-success status or any exception; PesquisaCNPJ
        /// ignores the value.
        /// </summary>
        private long EnviarCNPJ(BuscaCNPJ CNPJ)
        {
            long result = 0L;
            try
            {
                HttpClient client = new HttpClient();
                client.DefaultRequestHeaders.TryAddWithoutValidation("Accept", "text/html,application/xhtml+xml,application/xml,application/json");
                client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "Mozilla/5.0 (Windows NT 6.3; WOW64; Trident/7.0; EN; rv:11.0) like Gecko");
                client.DefaultRequestHeaders.TryAddWithoutValidation("Accept-Charset", "ISO-8859-1");
                StringContent sstrDados =
                    new StringContent(JsonSerializer.Serialize(CNPJ), Encoding.UTF8, "application/json");
                Task<HttpResponseMessage> response =
                    client.PostAsync(Utils.CombineUrl(Utils.URL_Api, "api/BuscaCNPJ"), sstrDados);
                if (response.Result is null)
                    return 0L;
                var retorno = response.Result;

                if (retorno.IsSuccessStatusCode)
                {
                    var responseData = retorno.Content.ReadAsStringAsync().Result;
                    result = JsonSerializer.Deserialize<long>(responseData);
                }
            }
            catch (Exception)
            {
            }
            return result;
        }
        /// <summary>
        /// Encrypts "EmpresaID|current date-time" via Utils.Encriptar; the time part uses the
        /// current culture's default format, so two calls at different moments produce different
        /// keys.
        /// </summary>
        private string CriarKeyEmpresa()
        {
            return Utils.Encriptar(_EmpresaID.ToString() + "|" + DateTime.Now.ToString());
        }

        /// <summary>
        /// Requires a send attempt with a positive ID in the context and throws otherwise; the
        /// request is sent and awaited synchronously, so this blocks the calling thread until the
        /// API answers.
        /// </summary>
        private void RegistrarFalhaTransmissaoNFe(long notaFiscalID, ContextoEnvioFiscal contexto, string motivo)
        {
            if (contexto?.Tentativa == null || contexto.Tentativa.ID <= 0)
                throw new InvalidOperationException("Tentativa canônica da NFe não encontrada para registrar a falha de transmissão.");

            _apiClient.RegistrarFalhaTransmissaoNFeAsync(new FalhaTransmissaoFiscalRequest
            {
                Key = CriarKeyEmpresa(),
                NotaFiscalID = notaFiscalID,
                TentativaEnvioID = contexto.Tentativa.ID,
                Motivo = motivo
            }).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Same contract as the NFe version: throws without a positive attempt ID and blocks on the
        /// API call.
        /// </summary>
        private void RegistrarFalhaTransmissaoNFCom(long notaFiscalID, ContextoEnvioFiscal contexto, string motivo)
        {
            if (contexto?.Tentativa == null || contexto.Tentativa.ID <= 0)
                throw new InvalidOperationException("Tentativa canônica da NFCom não encontrada para registrar a falha de transmissão.");

            _apiClient.RegistrarFalhaTransmissaoNFComAsync(new FalhaTransmissaoFiscalRequest
            {
                Key = CriarKeyEmpresa(),
                NotaFiscalID = notaFiscalID,
                TentativaEnvioID = contexto.Tentativa.ID,
                Motivo = motivo
            }).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Order matters: the error is first persisted locally, and the attempt is marked and the
        /// user log written only if that persistence succeeded. Returns false when local
        /// persistence failed, leaving the attempt untouched; each persistence failure message is
        /// still recorded as a diagnostic.
        /// </summary>
        private bool EncerrarAutoaceiteNFeComErro(NFModelo5565_lib.NFe nota, string motivo, int? statusProtocolo = null, long tentativaId = 0)
        {
            var modelo = DocumentoFiscalMensagem.ObterNome(nota.InfoNfe.Identificacao.Modelo);
            RegistrarDiagnosticoTecnicoRecuperacao(modelo, nota.NotaFiscalID, new InvalidOperationException(motivo));
            var persistencia = RegistrarErroFiscalLocalNFe(nota.NotaFiscalID, motivo);
            foreach (var item in persistencia.Failures)
                RegistrarDiagnosticoTecnicoRecuperacao(modelo, nota.NotaFiscalID, new InvalidOperationException(item));
            if (!persistencia.Succeeded)
                return false;

            MarcarTentativaNFeErroManual(nota, motivo, statusProtocolo, tentativaId);
            setLog($"{modelo} Número: {nota.InfoNfe.Identificacao.Numero} " +
                $"Série: {nota.InfoNfe.Identificacao.Serie} com erro. " +
                "Não foi possível concluir o autoaceite; verifique a nota.", false);
            return true;
        }

        /// <summary>
        /// NFCom counterpart of EncerrarAutoaceiteNFeComErro, with the model name fixed as "NFCom
        /// 62": local persistence first, then the attempt mark and log only on success.
        /// </summary>
        private bool EncerrarAutoaceiteNFComComErro(NFModelo62_lib.NFCom nota, string motivo, int? statusProtocolo = null, long tentativaId = 0)
        {
            RegistrarDiagnosticoTecnicoRecuperacao("NFCom 62", nota.NotaFiscalID, new InvalidOperationException(motivo));
            var persistencia = RegistrarErroFiscalLocalNFCom(nota.NotaFiscalID, motivo);
            foreach (var item in persistencia.Failures)
                RegistrarDiagnosticoTecnicoRecuperacao("NFCom 62", nota.NotaFiscalID, new InvalidOperationException(item));
            if (!persistencia.Succeeded)
                return false;

            MarcarTentativaNFComErroManual(nota, motivo, statusProtocolo, tentativaId);
            setLog($"NFCom Número: {nota.InfoNfcom.Identificacao.Numero} " +
                $"Série: {nota.InfoNfcom.Identificacao.Serie} com erro. " +
                "Não foi possível concluir o autoaceite; verifique a nota.", false);
            return true;
        }

        /// <summary>
        /// When tentativaId is 0 the active attempt for the note's environment and model is fetched
        /// first; if none is found the ID stays 0 and nothing is marked. Any exception is logged as
        /// an error instead of being thrown to the caller.
        /// </summary>
        private void MarcarTentativaNFeErroManual(NFModelo5565_lib.NFe nota, string motivo, int? statusProtocolo = null, long tentativaId = 0)
        {
            try
            {
                // A model of 0 or below is sent as 55.
                var modelo = nota.InfoNfe.Identificacao.Modelo > 0 ? nota.InfoNfe.Identificacao.Modelo : 55;
                if (tentativaId == 0)
                {
                    tentativaId = _apiClient.GetTentativaNFeAtivaAsync(new TentativaEnvioNFeRequest
                    {
                        Key = CriarKeyEmpresa(),
                        NotaFiscalID = nota.NotaFiscalID,
                        TipoAmbiente = (int)nota.InfoNfe.Identificacao.Ambiente,
                        Modelo = modelo
                    }).GetAwaiter().GetResult()?.ID ?? 0;
                }

                if (tentativaId > 0)
                {
                    _apiClient.MarcarTentativaNFeErroManualAsync(new TentativaEnvioNFeRequest
                    {
                        Key = CriarKeyEmpresa(),
                        TentativaEnvioID = tentativaId,
                        Motivo = motivo,
                        StatusProtocolo = statusProtocolo ?? 0
                    }).GetAwaiter().GetResult();
                }
            }
            catch (Exception ex)
            {
                setLog($"Falha ao marcar tentativa {DocumentoFiscalMensagem.ObterNome(nota.InfoNfe.Identificacao.Modelo)} como erro manual. NotaFiscalID: {nota.NotaFiscalID}. Erro: {ex.Message}", true);
            }
        }

        /// <summary>
        /// Same flow as the NFe version, except that the active-attempt lookup sends no model, only
        /// the note ID and environment.
        /// </summary>
        private void MarcarTentativaNFComErroManual(NFModelo62_lib.NFCom nota, string motivo, int? statusProtocolo = null, long tentativaId = 0)
        {
            try
            {
                if (tentativaId == 0)
                {
                    tentativaId = _apiClient.GetTentativaNFComAtivaAsync(new TentativaEnvioNFComRequest
                    {
                        Key = CriarKeyEmpresa(),
                        NotaFiscalID = nota.NotaFiscalID,
                        TipoAmbiente = (int)nota.InfoNfcom.Identificacao.Ambiente
                    }).GetAwaiter().GetResult()?.ID ?? 0;
                }

                if (tentativaId > 0)
                {
                    _apiClient.MarcarTentativaNFComErroManualAsync(new TentativaEnvioNFComRequest
                    {
                        Key = CriarKeyEmpresa(),
                        TentativaEnvioID = tentativaId,
                        Motivo = motivo,
                        StatusProtocolo = statusProtocolo ?? 0
                    }).GetAwaiter().GetResult();
                }
            }
            catch (Exception ex)
            {
                setLog($"Falha ao marcar tentativa NFCom 62 como erro manual. NotaFiscalID: {nota.NotaFiscalID}. Erro: {ex.Message}", true);
            }
        }

        /// <summary>
        /// Closes the attempt only when the note has its info section and the helper decides this
        /// status and error end the attempt. A status of 0 or below is passed as no status, which
        /// ends up sent as 0; no attempt ID is passed, so the active attempt is looked up.
        /// </summary>
        private void MarcarTentativaNFeRejeitadaSemProtocolo(NFModelo5565_lib.NFe nota, int status, string erro)
        {
            if (nota == null || nota.InfoNfe == null || !RetornoTentativaNFeHelper.DeveEncerrarTentativa(status, erro))
                return;
            MarcarTentativaNFeErroManual(nota, erro, status > 0 ? status : (int?)null);
        }

        /// <summary>
        /// NFCom counterpart: the same guard and status handling, and the active attempt is looked
        /// up by note ID and environment.
        /// </summary>
        private void MarcarTentativaNFComRejeitadaSemProtocolo(NFModelo62_lib.NFCom nota, int status, string erro)
        {
            if (nota == null || nota.InfoNfcom == null || !RetornoTentativaNFComHelper.DeveEncerrarTentativa(status, erro))
                return;
            MarcarTentativaNFComErroManual(nota, erro, status > 0 ? status : (int?)null);
        }
    }
}
