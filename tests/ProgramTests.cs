/*
 * End-to-end checks of start-up and of the stat comparison. The first test runs the real entry
 * point on a UI thread, then finds its window and closes it. The others put a StatComparer on a
 * form, fill its editors by control name, click its button and assert on the text it writes to its
 * memo.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using Xunit;

namespace WZStats.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void Start_OpensTheComparerWindowAndRegistersMcSkin()
        {
            // The returned action is called once the window is closed, to wait until Main's
            // Application.Run loop has ended.
            Action waitForExit = TestData.QueueOnUiThread(delegate () { typeof(StatComparer).Assembly.EntryPoint.Invoke(null, null); });

            Form window = null;
            // Polls up to 200 times at 100 ms, about 20 s, until the window exists and has a
            // handle, since Invoke below needs one.
            for (int i = 0; i < 200 && window == null; i++)
            {
                Thread.Sleep(100);
                window = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "WZStats" && f.IsHandleCreated);
            }
            Assert.NotNull(window);
            // Controls must be read on the thread that created them, so the check runs through
            // Invoke; its result is asserted only after the UI thread has ended.
            bool shown = (bool)window.Invoke(new Func<bool>(() => window.Visible && window.Controls.OfType<StatComparer>().Any()));
            window.Invoke(new Action(window.Close));

            waitForExit();
            Assert.True(shown);
            // Main's Register call must have put a skin named McSkin into SkinManager.Default; the
            // stub's RegisterSkin loads each embedded resource that starts with the prefix plus
            // the skin name, so this key must be among them.
            Assert.Contains("SkinData.McSkin.skin.xml", DevExpress.Skins.SkinManager.Default.Skins["McSkin"].Data.Keys);
        }

        /// <summary>
        /// Drives the comparer through its own controls: both paths, the percent, the button, the log.
        /// </summary>
        static string MakeChangeLog(string oldPath, string newPath, int percent)
        {
            string log = null;
            TestData.OnUiThread(delegate ()
            {
                // Relative paths the comparer opens then resolve against TestData.ProgramDir.
                Environment.CurrentDirectory = TestData.ProgramDir;
                using (Form form = new Form())
                {
                    StatComparer comparer = new StatComparer();
                    form.Controls.Add(comparer);
                    form.Show();
                    ((ButtonEdit)comparer.Controls["buttonEdit1"]).Text = oldPath;
                    ((ButtonEdit)comparer.Controls["buttonEdit2"]).Text = newPath;
                    ((SpinEdit)comparer.Controls["edPercent"]).Value = percent;
                    ((SimpleButton)comparer.Controls["simpleButton1"]).PerformClick();
                    // The log is read right after PerformClick, so by then the wait form must
                    // already be closed again.
                    Assert.Empty(Application.OpenForms.OfType<WaitForm1>());
                    log = comparer.Controls["memoEdit1"].Text;
                }
            });
            return log;
        }

        [Fact]
        public void Compare_ListsNewChangedAndDeletedItemsAndMissingFiles()
        {
            string dir = TestData.NewDir();
            string oldWz = TestData.StandardArchive(Path.Combine(dir, "old.wz"));
            string newWz = TestData.Zip(Path.Combine(dir, "new.wz"),
                "stats/research.txt", "R-A,150,0\r\nR-B,52,1\r\nR-D,10,2\r\nR-E,20,0\r\n",
                "stats/prresearch.txt", "R-B,R-A\r\nR-D,R-B\r\nR-D,R-A\r\n",
                "stats/resultcomponent.txt", "R-D,C-Y\r\n",
                "messages/names.txt", TestData.Names + "R-E _(\"Echo\")\r\n");

            string log = MakeChangeLog(oldWz, newWz, 10);

            // R-A rises from 100 to 150, which is 50 percent, so it passes the 10 percent filter
            // and its field is listed on a tab-indented line under the item.
            Assert.Contains("Changed item: Alpha [R-A]\r\n\t-Field Name: 'Research points'\told value:100\tnew value: 150", log);
            Assert.Contains("New item: Echo [R-E]", log);
            Assert.Contains("DELETED item: Charlie [R-C]", log);
            // Link rows have no name, so the space before the bracket is doubled and the key is
            // both codes; the pair R-D R-A is new and R-D R-C is gone.
            Assert.Contains("New item:  [R-D R-A]", log);
            Assert.Contains("DELETED item:  [R-D R-C]", log);
            Assert.Contains("FILE resultstructure.txt NOT FOUND IN NEW STATS", log);
            Assert.Contains("FILE wzfileinfo.txt NOT FOUND IN OLD STATS", log);
            // 50 to 52 is 4 percent: below the 10 percent asked for.
            Assert.DoesNotContain("new value: 52", log);
        }

        [Fact]
        public void Compare_PercentFilterUsesIntegerPercentOfTheOldValue()
        {
            string dir = TestData.NewDir();
            string oldWz = TestData.Zip(Path.Combine(dir, "old.wz"), "stats/research.txt", "R-A,200,0\r\nR-B,0,0\r\nR-C,100,0\r\n");
            string newWz = TestData.Zip(Path.Combine(dir, "new.wz"), "stats/research.txt", "R-A,219,0\r\nR-B,5,0\r\nR-C,110,0\r\n");

            string log = MakeChangeLog(oldWz, newWz, 10);

            // 19 * 100 / 200 is 9 in integer division: hidden.
            Assert.DoesNotContain("new value: 219", log);
            // An old value of 0 is never filtered.
            Assert.Contains("old value:0\tnew value: 5", log);
            // Exactly 10 percent is not below the filter.
            Assert.Contains("old value:100\tnew value: 110", log);
        }
    }
}
