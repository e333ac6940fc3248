/*
 * Keeps the main form's clock label current and gives the form rounded corners. TimerClock writes
 * the time through the label's Invoke and then forces a full garbage collection.
 * ArredondaCantosdoForm builds a shape and makes it the form's Region.
 */
using Emissor.Core.Interfaces;
using System.Collections.Concurrent;

namespace SyncNFe;

public partial class frmPrincipal : Form
{
    #region Relógio

    private void TimerClock()
    {
        // The flag stays false while the update and collection run and turns true only after they
        // finish; an exception from Invoke leaves it false.
        _threadTimerClockFinalizado = false;

        lbHora.Invoke((Action)delegate
        {
            lbHora.Text = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");
        });

        // Collecting again after the finalizers have run also frees the objects those finalizers
        // released.
        System.GC.Collect();
        System.GC.WaitForPendingFinalizers();
        System.GC.Collect();

        _threadTimerClockFinalizado = true;
    }
    #endregion

    #region Estilo Form
    public void ArredondaCantosdoForm()
    {
        System.Drawing.Drawing2D.GraphicsPath grafico_path = new System.Drawing.Drawing2D.GraphicsPath();
        grafico_path.AddRectangle(new Rectangle(1, 1, this.Size.Width, this.Size.Height));
        grafico_path.AddRectangle(new Rectangle(1, 1, 10, 10));
        // Each pie is a quarter circle; the start angles 180, 270, 90 and 0 put the pies at the
        // top-left, top-right, bottom-left and bottom-right corners.
        grafico_path.AddPie(1, 1, 20, 20, 180, 90);
        grafico_path.AddRectangle(new Rectangle(this.Width - 12, 1, 12, 13));
        grafico_path.AddPie(this.Width - 24, 1, 24, 26, 270, 90);
        grafico_path.AddRectangle(new Rectangle(1, this.Height - 10, 10, 10));
        grafico_path.AddPie(1, this.Height - 20, 20, 20, 90, 90);
        grafico_path.AddRectangle(new Rectangle(this.Width - 12, this.Height - 13, 13, 13));
        grafico_path.AddPie(this.Width - 24, this.Height - 26, 24, 26, 0, 90);
        grafico_path.SetMarkers();
        this.Region = new System.Drawing.Region(grafico_path);
    }
    #endregion
}
