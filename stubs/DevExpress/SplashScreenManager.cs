// Stand-in for the DevExpress UI library (no package registry serves it), built on Windows Forms.
// Shows one wait form at a time and closes it again.
using System;
using System.Windows.Forms;

namespace DevExpress.XtraSplashScreen
{
    public static class SplashScreenManager
    {
        private static Form shownForm;

        public static void ShowForm(Type formType)
        {
            shownForm = (Form)Activator.CreateInstance(formType);
            shownForm.Show();
            shownForm.Refresh();
        }

        public static void CloseForm()
        {
            if (shownForm == null) return;
            shownForm.Close();
            shownForm.Dispose();
            shownForm = null;
        }
    }
}
