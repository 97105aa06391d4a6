/*
 * Starts the program: registers the DevExpress bonus skins, then runs a WZStats window sized to a
 * new StatComparer, which fills it, until the window closes.
 */
using System;
using System.Windows.Forms;

namespace WZStats
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            DevExpress.UserSkins.BonusSkinsSmall.Register();

            StatComparer comparer = new StatComparer();
            Form form = new Form();
            form.Text = "WZStats";
            form.ClientSize = comparer.Size;
            comparer.Dock = DockStyle.Fill;
            form.Controls.Add(comparer);
            Application.Run(form);
        }
    }
}
