namespace SyncNFe
{
    partial class frmPrincipal
    {
        // The controls' fields are declared in frmPrincipal.cs; the company's name is the one shown here only.
        private Label lbEmpresa;

        /// <summary>
        /// Builds the borderless main window (moved by dragging, rounded by ArredondaCantosdoForm):
        /// company and user at the top, the certificate in use, the log, the status, version and clock
        /// lines; the emission timer (1 minute) and the clock timer (1 second).
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.lbEmpresa = new System.Windows.Forms.Label();
            this.lbUsuario = new System.Windows.Forms.Label();
            this.txtUsuario = new System.Windows.Forms.TextBox();
            this.lbCertificado = new System.Windows.Forms.Label();
            this.txtCertificado = new System.Windows.Forms.TextBox();
            this.btnAlterarCertificado = new System.Windows.Forms.Button();
            this.btnSair = new System.Windows.Forms.Button();
            this.lvLog = new System.Windows.Forms.ListView();
            this.Data = new System.Windows.Forms.ColumnHeader();
            this.Mensagem = new System.Windows.Forms.ColumnHeader();
            this.lbStatus = new System.Windows.Forms.Label();
            this.lbVersao = new System.Windows.Forms.Label();
            this.lbHora = new System.Windows.Forms.Label();
            this.tmIniciaEmissaoNFe = new System.Windows.Forms.Timer(this.components);
            this.tmTimerClock = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // lbEmpresa
            // 
            this.lbEmpresa.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold);
            this.lbEmpresa.ForeColor = System.Drawing.Color.FromArgb(59, 130, 255);
            this.lbEmpresa.Location = new System.Drawing.Point(16, 14);
            this.lbEmpresa.Name = "lbEmpresa";
            this.lbEmpresa.Size = new System.Drawing.Size(680, 24);
            this.lbEmpresa.Text = string.IsNullOrWhiteSpace(_NomeFantasia) ? _RazaoSocial : _NomeFantasia + " - " + _RazaoSocial;
            this.lbEmpresa.MouseDown += new System.Windows.Forms.MouseEventHandler(this.frmPrincipal_MouseDown);
            this.lbEmpresa.MouseMove += new System.Windows.Forms.MouseEventHandler(this.frmPrincipal_MouseMove);
            this.lbEmpresa.MouseUp += new System.Windows.Forms.MouseEventHandler(this.frmPrincipal_MouseUp);
            // 
            // lbUsuario
            // 
            this.lbUsuario.Location = new System.Drawing.Point(16, 48);
            this.lbUsuario.Name = "lbUsuario";
            this.lbUsuario.Size = new System.Drawing.Size(80, 20);
            this.lbUsuario.Text = "Usuário:";
            this.lbUsuario.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.lbUsuario.DoubleClick += new System.EventHandler(this.lbUsuario_DoubleClick);
            // 
            // txtUsuario
            // 
            this.txtUsuario.Location = new System.Drawing.Point(100, 48);
            this.txtUsuario.Name = "txtUsuario";
            this.txtUsuario.ReadOnly = true;
            this.txtUsuario.Size = new System.Drawing.Size(300, 20);
            this.txtUsuario.TabStop = false;
            // 
            // lbCertificado
            // 
            this.lbCertificado.Location = new System.Drawing.Point(16, 78);
            this.lbCertificado.Name = "lbCertificado";
            this.lbCertificado.Size = new System.Drawing.Size(80, 20);
            this.lbCertificado.Text = "Certificado:";
            this.lbCertificado.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.lbCertificado.DoubleClick += new System.EventHandler(this.lbCertificado_DoubleClick);
            // 
            // txtCertificado
            // 
            this.txtCertificado.Location = new System.Drawing.Point(100, 78);
            this.txtCertificado.Multiline = true;
            this.txtCertificado.Name = "txtCertificado";
            this.txtCertificado.ReadOnly = true;
            this.txtCertificado.Size = new System.Drawing.Size(520, 34);
            this.txtCertificado.TabStop = false;
            // 
            // btnAlterarCertificado
            // 
            this.btnAlterarCertificado.Location = new System.Drawing.Point(626, 78);
            this.btnAlterarCertificado.Name = "btnAlterarCertificado";
            this.btnAlterarCertificado.Size = new System.Drawing.Size(118, 34);
            this.btnAlterarCertificado.Text = "Alterar Certificado";
            this.btnAlterarCertificado.UseVisualStyleBackColor = true;
            this.btnAlterarCertificado.Click += new System.EventHandler(this.btnAlterarCertificado_Click);
            // 
            // btnSair
            // 
            this.btnSair.Location = new System.Drawing.Point(714, 10);
            this.btnSair.Name = "btnSair";
            this.btnSair.Size = new System.Drawing.Size(30, 26);
            this.btnSair.Text = "X";
            this.btnSair.UseVisualStyleBackColor = true;
            this.btnSair.Click += new System.EventHandler(this.btnSair_Click);
            // 
            // lvLog
            // 
            this.lvLog.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] { this.Data, this.Mensagem });
            this.lvLog.FullRowSelect = true;
            this.lvLog.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.lvLog.Location = new System.Drawing.Point(16, 122);
            this.lvLog.MultiSelect = false;
            this.lvLog.Name = "lvLog";
            this.lvLog.Size = new System.Drawing.Size(728, 300);
            this.lvLog.DrawColumnHeader += new System.Windows.Forms.DrawListViewColumnHeaderEventHandler(this.lvLog_DrawColumnHeader);
            this.lvLog.DrawItem += new System.Windows.Forms.DrawListViewItemEventHandler(this.lvLog_DrawItem);
            this.lvLog.ColumnWidthChanging += new System.Windows.Forms.ColumnWidthChangingEventHandler(this.lvLog_ColumnWidthChanging);
            this.lvLog.DoubleClick += new System.EventHandler(this.lvLog_DoubleClick);
            // 
            // Data
            // 
            this.Data.Text = "Data";
            this.Data.Width = 130;
            // 
            // Mensagem
            // 
            this.Mensagem.Text = "Mensagem";
            this.Mensagem.Width = 594;
            // 
            // lbStatus
            // 
            this.lbStatus.Location = new System.Drawing.Point(16, 430);
            this.lbStatus.Name = "lbStatus";
            this.lbStatus.Size = new System.Drawing.Size(728, 20);
            this.lbStatus.Text = "Aguardando o primeiro envio...";
            // 
            // lbVersao
            // 
            this.lbVersao.Location = new System.Drawing.Point(16, 454);
            this.lbVersao.Name = "lbVersao";
            this.lbVersao.Size = new System.Drawing.Size(300, 18);
            this.lbVersao.Text = "Versão:";
            // 
            // lbHora
            // 
            this.lbHora.Location = new System.Drawing.Point(544, 454);
            this.lbHora.Name = "lbHora";
            this.lbHora.Size = new System.Drawing.Size(200, 18);
            this.lbHora.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // tmIniciaEmissaoNFe
            // 
            this.tmIniciaEmissaoNFe.Enabled = true;
            this.tmIniciaEmissaoNFe.Interval = 60000;
            this.tmIniciaEmissaoNFe.Tick += new System.EventHandler(this.tmIniciaEmissaoNFe_Tick);
            // 
            // tmTimerClock
            // 
            this.tmTimerClock.Enabled = true;
            this.tmTimerClock.Interval = 1000;
            this.tmTimerClock.Tick += new System.EventHandler(this.tmTimerClock_Tick);
            // 
            // frmPrincipal
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.BackColor = System.Drawing.Color.WhiteSmoke;
            this.ClientSize = new System.Drawing.Size(760, 480);
            this.Controls.Add(this.lbEmpresa);
            this.Controls.Add(this.lbUsuario);
            this.Controls.Add(this.txtUsuario);
            this.Controls.Add(this.lbCertificado);
            this.Controls.Add(this.txtCertificado);
            this.Controls.Add(this.btnAlterarCertificado);
            this.Controls.Add(this.btnSair);
            this.Controls.Add(this.lvLog);
            this.Controls.Add(this.lbStatus);
            this.Controls.Add(this.lbVersao);
            this.Controls.Add(this.lbHora);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Icon = Properties.Resources.favicon;
            this.Name = "frmPrincipal";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "SYNC NF-e";
            this.Load += new System.EventHandler(this.frmPrincipal_Load);
            this.Shown += new System.EventHandler(this.frmPrincipal_Shown);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.frmPrincipal_FormClosing);
            this.DoubleClick += new System.EventHandler(this.DoubleClick_Click);
            this.MouseDown += new System.Windows.Forms.MouseEventHandler(this.frmPrincipal_MouseDown);
            this.MouseMove += new System.Windows.Forms.MouseEventHandler(this.frmPrincipal_MouseMove);
            this.MouseUp += new System.Windows.Forms.MouseEventHandler(this.frmPrincipal_MouseUp);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
