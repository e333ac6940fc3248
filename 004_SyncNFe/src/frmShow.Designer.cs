namespace SyncNFe
{
    partial class frmShow
    {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.PictureBox imgLoader;
        private System.Windows.Forms.Label lbVersao;
        private System.Windows.Forms.Label lbStatus;
        private System.Windows.Forms.Button btnTentarNovamente;
        private System.Windows.Forms.Button btnFechar;

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmShow));
            this.imgLoader = new System.Windows.Forms.PictureBox();
            this.lbVersao = new System.Windows.Forms.Label();
            this.lbStatus = new System.Windows.Forms.Label();
            this.btnTentarNovamente = new System.Windows.Forms.Button();
            this.btnFechar = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.imgLoader)).BeginInit();
            this.SuspendLayout();
            // 
            // imgLoader
            // 
            this.imgLoader.BackColor = System.Drawing.Color.Transparent;
            this.imgLoader.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this.imgLoader.Image = ((System.Drawing.Image)(resources.GetObject("imgLoader.Image")));
            this.imgLoader.Location = new System.Drawing.Point(242, 252);
            this.imgLoader.Name = "imgLoader";
            this.imgLoader.Size = new System.Drawing.Size(131, 18);
            this.imgLoader.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.imgLoader.TabIndex = 0;
            this.imgLoader.TabStop = false;
            this.imgLoader.UseWaitCursor = true;
            // 
            // lbVersao
            // 
            this.lbVersao.AutoSize = true;
            this.lbVersao.BackColor = System.Drawing.Color.Transparent;
            this.lbVersao.ForeColor = System.Drawing.SystemColors.Window;
            this.lbVersao.Location = new System.Drawing.Point(28, 361);
            this.lbVersao.Name = "lbVersao";
            this.lbVersao.Size = new System.Drawing.Size(46, 13);
            this.lbVersao.TabIndex = 1;
            this.lbVersao.Text = "Versão: ";
            // 
            // lbStatus
            // 
            this.lbStatus.BackColor = System.Drawing.Color.Transparent;
            this.lbStatus.ForeColor = System.Drawing.SystemColors.Window;
            this.lbStatus.Location = new System.Drawing.Point(40, 282);
            this.lbStatus.Name = "lbStatus";
            this.lbStatus.Size = new System.Drawing.Size(520, 40);
            this.lbStatus.TabIndex = 2;
            this.lbStatus.Text = "Preparando emissor...";
            this.lbStatus.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // btnTentarNovamente
            // 
            this.btnTentarNovamente.Location = new System.Drawing.Point(186, 326);
            this.btnTentarNovamente.Name = "btnTentarNovamente";
            this.btnTentarNovamente.Size = new System.Drawing.Size(110, 25);
            this.btnTentarNovamente.TabIndex = 3;
            this.btnTentarNovamente.Text = "Tentar novamente";
            this.btnTentarNovamente.UseVisualStyleBackColor = true;
            this.btnTentarNovamente.Visible = false;
            this.btnTentarNovamente.Click += new System.EventHandler(this.btnTentarNovamente_Click);
            // 
            // btnFechar
            // 
            this.btnFechar.Location = new System.Drawing.Point(304, 326);
            this.btnFechar.Name = "btnFechar";
            this.btnFechar.Size = new System.Drawing.Size(110, 25);
            this.btnFechar.TabIndex = 4;
            this.btnFechar.Text = "Fechar";
            this.btnFechar.UseVisualStyleBackColor = true;
            this.btnFechar.Visible = false;
            this.btnFechar.Click += new System.EventHandler(this.btnFechar_Click);
            // 
            // frmShow
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("$this.BackgroundImage")));
            this.CausesValidation = false;
            this.ClientSize = new System.Drawing.Size(600, 395);
            this.Controls.Add(this.btnFechar);
            this.Controls.Add(this.btnTentarNovamente);
            this.Controls.Add(this.lbStatus);
            this.Controls.Add(this.lbVersao);
            this.Controls.Add(this.imgLoader);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmShow";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "frmShow";
            this.UseWaitCursor = true;
            this.Shown += new System.EventHandler(this.frmShow_Shown);
            ((System.ComponentModel.ISupportInitialize)(this.imgLoader)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
