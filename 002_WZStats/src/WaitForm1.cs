/*
 * Builds a fixed-size wait dialog that holds one centred label and has no close box or taskbar
 * entry. Its constructor takes no arguments because SplashScreenManager.ShowForm creates the form
 * by type through Activator.CreateInstance.
 */
using System.Drawing;
using System.Windows.Forms;

namespace WZStats
{
    /// <summary>
    /// The small wait form that StatComparer.ShowLoadingPanel shows while work is in progress.
    /// </summary>
    public class WaitForm1 : Form
    {
        public WaitForm1()
        {
            Label label = new Label();
            label.Text = "Please wait: work is in progress...";
            label.TextAlign = ContentAlignment.MiddleCenter;
            label.Dock = DockStyle.Fill;
            Controls.Add(label);
            Text = "Loading";
            ClientSize = new Size(260, 60);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ControlBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
        }
    }
}
