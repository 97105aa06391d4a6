/*
 * A WinForms user control that loads two stat projects, an old one and a new one, and writes a
 * text change log comparing them. Two button editors fill in the file paths through one shared
 * open-file dialog, and the Make change log button does all of the comparison. For each file in
 * the new project, rows are matched to the old project by their key columns and reported as new,
 * changed or deleted. Only the columns listed for that file in the stats metadata are compared. A
 * percent spin editor can hide small integer changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Drawing;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using WZStats;
using WZStats_freecode;

namespace WZStats
{
    public class StatComparer : DevExpress.XtraEditors.XtraUserControl,VirtualForm
    {
        /// <summary>
        /// Optional third stat set. It is used only to find a display name through the Code column
        /// when an old row matched but the name was not filled from the rows being compared.
        /// </summary>
        private WZStats_freecode.Stats OriginalWzStats=null;

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.OpenFileDialog openFileDialog1;
        private DevExpress.XtraEditors.ButtonEdit buttonEdit1;
        private DevExpress.XtraEditors.ButtonEdit buttonEdit2;
        private DevExpress.XtraEditors.LabelControl labelControl1;
        private DevExpress.XtraEditors.LabelControl labelControl2;
        private DevExpress.XtraEditors.MemoEdit memoEdit1;
        private DevExpress.XtraEditors.LabelControl labelControl3;
        private DevExpress.XtraEditors.SimpleButton simpleButton1;
        private DevExpress.XtraEditors.LabelControl labelControl4;
        private DevExpress.XtraEditors.SpinEdit edPercent;

        /// <summary>
        /// Passing no argument leaves OriginalWzStats null, which turns off the fallback name
        /// lookup.
        /// </summary>
        public StatComparer(WZStats_freecode.Stats OriginalWzStats=null)
        {
         InitializeComponent();   
         this.OriginalWzStats = OriginalWzStats;  
        }
        private void labelControl2_Click(object sender, EventArgs e)
        {

        }

        private void buttonEdit1_ButtonClick(object sender, ButtonPressedEventArgs e)
        {
            // Both path editors share this one dialog, and RestoreDirectory is set on it in
            // InitializeComponent.
            if (openFileDialog1.ShowDialog() == DialogResult.OK)
            {
                buttonEdit1.Text = openFileDialog1.FileName;
            }

        }

        //Открыть второй файл
        private void buttonEdit2_ButtonClick(object sender, ButtonPressedEventArgs e)
        {
            if (openFileDialog1.ShowDialog() == DialogResult.OK)
            {
                buttonEdit2.Text = openFileDialog1.FileName;
            }

        }

      

        //Сделать сравнение статистик
        private void simpleButton1_Click(object sender, EventArgs e)
        {
            // The loading panel is shown inside the try block, so the finally block closes it even
            // when loading or comparing throws.
            try
            {
                this.ShowLoadingPanel("");
                WZStats_freecode.StatMetadata meta1 = new WZStats_freecode.StatMetadata();
                meta1.Load("stats_metadata.csv");
                // Both sets are built from the same file-list and metadata CSV names, so their
                // FileList keys and key columns can be matched.
                WZStats_freecode.Stats s1 = new WZStats_freecode.Stats("filelist.csv", "stats_metadata.csv",this);
                s1.Load(buttonEdit1.Text,  WZStats_freecode.Stats.LoadMode.OpenProject);

                WZStats_freecode.Stats s2 = new WZStats_freecode.Stats("filelist.csv", "stats_metadata.csv", this);
                s2.Load(buttonEdit2.Text, WZStats_freecode.Stats.LoadMode.OpenProject);

                // The spin editor is limited to a maximum of 100, and its default is 0, which
                // turns percent filtering off.
                double trans_percent = Convert.ToDouble(edPercent.Value);

                string result = "";
                // Both sets get the same forced calculations before any row is read, so the
                // comparison sees their results.
                s1.CodeFunctions_PerformForcedCalculations();
                s2.CodeFunctions_PerformForcedCalculations();
                // The loop walks only the new set's files, so a file present only in the old set
                // gets no entry.
                foreach (string file_name in s2.FileList.Keys)
                {
                    result = result + "\r\n *** " + file_name + " ***";

                    if (!s1.FileList.ContainsKey(file_name))
                    {
                        result = result + "\r\n FILE " + file_name + " NOT FOUND IN OLD STATS";
                        continue;
                    }
                    
                    // Name files are skipped after their header line was already written, so they
                    // show up as empty sections.
                    if (s2.FileList[file_name].IsNames) continue;
                    if (!s1.FileList[file_name].Loaded)
                    {
                        result = result + "\r\n FILE " + file_name + " NOT FOUND IN OLD STATS";
                        continue;
                    }
                    if (!s2.FileList[file_name].Loaded) {
                        result = result + "\r\n FILE " + file_name + " NOT FOUND IN NEW STATS";
                        continue;
                    }
                    // A name is read straight from a row only when its table has both a
                    // WZStats_Name and a Code column.
                    bool h22 = s2.FileList[file_name].data.Columns.Contains("WZStats_Name");
                    bool h12 = s1.FileList[file_name].data.Columns.Contains("WZStats_Name");

                    bool code2 = s2.FileList[file_name].data.Columns.Contains("Code");
                    bool code1 = s1.FileList[file_name].data.Columns.Contains("Code");


                    // Each metadata row whose filename matches gives one Caption, and that Caption
                    // is a column to compare. Single quotes are doubled so the name stays a valid
                    // DataTable filter literal.
                    DataRow[] meta_rows = meta1.data.Select("filename = '" + file_name.Replace("'", "''") + "'");
                    foreach (DataRow dr2 in s2.FileList[file_name].data.Rows)
                    {
                        string s22 = "";
                        if (h22) {if (code2) {s22=(string)dr2["WZStats_Name"];}}
                        string key = "";
                        string key2 = "";
                        // Builds a filter such as [ID]='A' AND [Lvl]='7' for Select, plus a
                        // readable label such as [A 7]. The trailing comma and space are removed
                        // afterwards.
                        foreach (int i2 in s2.FileList[file_name].KeyColumns)
                        {
                            key = key + "[" + s1.FileList[file_name].data.Columns[i2].ColumnName + "]='" + dr2[i2].ToString().Replace("'", "''") + "',";
                            key2 = key2 + dr2[i2] + " ";
                        }
                        key2 = "[" + key2.Remove(key2.Length - 1, 1) + "]";

                        key = key.Remove(key.Length - 1, 1).Replace(",", " AND ");
                        // Looks up the old row or rows with the same key values.
                        DataRow[] f1 = s1.FileList[file_name].data.Select(key);
                        if (f1.Length == 0)
                        {
                            // A row with no old match lists the current value of every metadata
                            // field.
                            result = result + "\r\n New item: "+s22+" "+key2 ;
                            foreach (DataRow dr in meta_rows)
                            {
                               string c = dr["Caption"].ToString();
                               result = result + "\r\n\t-Field Name: '" + c + "\tnew value: " + dr2[c].ToString();
                            }
                        }
                        else
                        {
                            // When the new row has no name, the name comes from the old row if
                            // that table has name and code columns. Otherwise the Code, taken from
                            // the new row first, is looked up in OriginalWzStats.
                            if ((s22 == "") && (h12 != false) && (code1 != false)) s22 = (string)f1[0]["WZStats_Name"];
                            else if (OriginalWzStats != null)
                            {
                                if (code1 || code2)
                                {
                                    string code0 = "";
                                    if (code2) { code0 = (string)dr2["Code"]; }
                                    else if (code1) { code0 = (string)f1[0]["Code"]; }
                                    if ((code0 != "") && OriginalWzStats.FileList[file_name].Loaded && (OriginalWzStats.FileList[file_name].IsNames == false))
                                    {
                                        DataTable dt0= OriginalWzStats.FileList[file_name].data;
                                        if (dt0.Columns.Contains("Code") && dt0.Columns.Contains("WZStats_Name"))
                                        {
                                            DataRow[] rs0 = dt0.Select("Code = '" + code0.Replace("'", "''") + "'");
                                            if (rs0.Length > 0) s22 = (string)rs0[0]["WZStats_Name"];
                                    }
                                    }
                                }

                            }

                            // Duplicate key matches are flagged, but only the first old row is
                            // compared.
                            if (f1.Length > 1) result = result + "\r\n Error?? count > 1 for item:  " + s22 + " " + key2;
                            bool is_changed = false;
                            int result_int1, result_int2;
                            foreach (DataRow dr in meta_rows)
                            {
                                string c = dr["Caption"].ToString();
                                // Values are compared as trimmed strings, so leading and trailing
                                // spaces never count as a change.
                                if (dr2[c].ToString().Trim() != f1[0][c].ToString().Trim())
                                {
                                    // Changes are hidden when both values parse as integers, the
                                    // old value is not zero, and the integer percent change is
                                    // below the threshold. For example, going from 200 to 210
                                    // gives 10*100/200 = 5, which is hidden at a threshold of 10.
                                    // Going from 3 to 4 gives 100/3 = 33 after truncation.
                                    if ((trans_percent > 0) && int.TryParse(f1[0][c].ToString(), out result_int1) && int.TryParse(dr2[c].ToString(), out result_int2) && (result_int1 != 0) && (((Math.Abs(result_int2 - result_int1) * 100) / Math.Abs(result_int1)) < trans_percent))
                                    {
                                        //точность процентов
                                    }
                                    else
                                    {
                                        // The Changed item header is written once, before the
                                        // first field that is reported.
                                        if (!is_changed)
                                        {
                                            result = result + "\r\n Changed item: " + s22+" "+key2;
                                            is_changed = true;
                                        }
                                        result = result + "\r\n\t-Field Name: '" + c + "'\told value:" + f1[0][c].ToString() + "\tnew value: " + dr2[c].ToString();
                                    }
                                    
                                }

                            }
                        }
                        
                    }
                    // Second pass in the other direction: old rows whose key finds no new row are
                    // reported as deleted. The key uses the new set's key column indexes against
                    // old column names, as the first pass does.
                    if (s1.FileList[file_name].Loaded)
                    {
                        foreach (DataRow dr2 in s1.FileList[file_name].data.Rows)
                        {
                            string s22 = "";
                            if (h12) { if (code1) { s22 = (string)dr2["WZStats_Name"]; } }                         
                            string key = "";
                            string key2 = "";
                            foreach (int i2 in s2.FileList[file_name].KeyColumns)
                            {
                                key = key + "[" + s1.FileList[file_name].data.Columns[i2].ColumnName + "]='" + dr2[i2].ToString().Replace("'", "''") + "',";
                                key2 = key2 + dr2[i2] + " ";
                            }
                            key2 = "[" + key2.Remove(key2.Length - 1, 1) + "]";

                            key = key.Remove(key.Length - 1, 1).Replace(",", " AND ");
                            DataRow[] f2 = s2.FileList[file_name].data.Select(key);
                            if (f2.Length == 0)
                            {
                                result = result + "\r\n DELETED item: " + s22 + " " + key2;
                            }
                        }

                    }

                }
                // The log is shown only after every file has been processed. On an error, the memo
                // gets the exception message instead.
                memoEdit1.Text = result;
            }
            catch (Exception e2)
            {
                MessageBox.Show("Operation was not completed due to error");
                memoEdit1.Text = e2.Message;
            }
            finally
            {
                this.HideLoadingPanel("");
            }


            

        }

        /// <summary>
        /// Guards the splash screen so repeated Show and Hide calls open or close it at most once
        /// each.
        /// </summary>
        public bool loading_panel_opened = false; 
        public void ShowLoadingPanel(string message = "")
        {
            if (!loading_panel_opened)
            {
                // Shows the WaitForm1 splash screen through the splash screen manager. The message
                // argument is not passed on.
                DevExpress.XtraSplashScreen.SplashScreenManager.ShowForm(typeof(WaitForm1));
                loading_panel_opened = true;
            }
        }
        public void HideLoadingPanel(string message = "")
        {
            if (loading_panel_opened)
            {
                DevExpress.XtraSplashScreen.SplashScreenManager.CloseForm();
                loading_panel_opened = false;
            }

        }

        /// <summary>
        /// Releases the designer container's components before the base control disposes itself.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            this.buttonEdit1 = new DevExpress.XtraEditors.ButtonEdit();
            this.buttonEdit2 = new DevExpress.XtraEditors.ButtonEdit();
            this.labelControl1 = new DevExpress.XtraEditors.LabelControl();
            this.labelControl2 = new DevExpress.XtraEditors.LabelControl();
            this.memoEdit1 = new DevExpress.XtraEditors.MemoEdit();
            this.labelControl3 = new DevExpress.XtraEditors.LabelControl();
            this.simpleButton1 = new DevExpress.XtraEditors.SimpleButton();
            this.labelControl4 = new DevExpress.XtraEditors.LabelControl();
            this.edPercent = new DevExpress.XtraEditors.SpinEdit();
            ((System.ComponentModel.ISupportInitialize)(this.buttonEdit1.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.buttonEdit2.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.memoEdit1.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.edPercent.Properties)).BeginInit();
            this.SuspendLayout();
            // 
            // openFileDialog1
            // 
            this.openFileDialog1.FileName = "openFileDialog1";
            this.openFileDialog1.RestoreDirectory = true;
            // 
            // buttonEdit1
            // 
            this.buttonEdit1.Location = new System.Drawing.Point(13, 32);
            this.buttonEdit1.Name = "buttonEdit1";
            this.buttonEdit1.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton()});
            this.buttonEdit1.Size = new System.Drawing.Size(590, 20);
            this.buttonEdit1.TabIndex = 0;
            this.buttonEdit1.ButtonClick += new DevExpress.XtraEditors.Controls.ButtonPressedEventHandler(this.buttonEdit1_ButtonClick);
            // 
            // buttonEdit2
            // 
            this.buttonEdit2.Location = new System.Drawing.Point(13, 77);
            this.buttonEdit2.Name = "buttonEdit2";
            this.buttonEdit2.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton()});
            this.buttonEdit2.Size = new System.Drawing.Size(590, 20);
            this.buttonEdit2.TabIndex = 1;
            this.buttonEdit2.ButtonClick += new DevExpress.XtraEditors.Controls.ButtonPressedEventHandler(this.buttonEdit2_ButtonClick);
            // 
            // labelControl1
            // 
            this.labelControl1.Location = new System.Drawing.Point(13, 12);
            this.labelControl1.Name = "labelControl1";
            this.labelControl1.Size = new System.Drawing.Size(123, 13);
            this.labelControl1.TabIndex = 2;
            this.labelControl1.Text = "Old stats (select WZ-file):";
            // 
            // labelControl2
            // 
            this.labelControl2.Location = new System.Drawing.Point(13, 58);
            this.labelControl2.Name = "labelControl2";
            this.labelControl2.Size = new System.Drawing.Size(128, 13);
            this.labelControl2.TabIndex = 3;
            this.labelControl2.Text = "New stats (select WZ-file):";
            this.labelControl2.Click += new System.EventHandler(this.labelControl2_Click);
            // 
            // memoEdit1
            // 
            this.memoEdit1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.memoEdit1.Location = new System.Drawing.Point(13, 162);
            this.memoEdit1.Name = "memoEdit1";
            this.memoEdit1.Size = new System.Drawing.Size(590, 343);
            this.memoEdit1.TabIndex = 4;
            // 
            // labelControl3
            // 
            this.labelControl3.Location = new System.Drawing.Point(13, 143);
            this.labelControl3.Name = "labelControl3";
            this.labelControl3.Size = new System.Drawing.Size(58, 13);
            this.labelControl3.TabIndex = 5;
            this.labelControl3.Text = "Change log:";
            // 
            // simpleButton1
            // 
            this.simpleButton1.Location = new System.Drawing.Point(58, 114);
            this.simpleButton1.LookAndFeel.SkinName = "VS2010";
            this.simpleButton1.Name = "simpleButton1";
            this.simpleButton1.Size = new System.Drawing.Size(160, 23);
            this.simpleButton1.TabIndex = 6;
            this.simpleButton1.Text = "Make change log";
            this.simpleButton1.Click += new System.EventHandler(this.simpleButton1_Click);
            // 
            // labelControl4
            // 
            this.labelControl4.Location = new System.Drawing.Point(372, 120);
            this.labelControl4.Name = "labelControl4";
            this.labelControl4.Size = new System.Drawing.Size(125, 13);
            this.labelControl4.TabIndex = 8;
            this.labelControl4.Text = "Required change percent:";
            // 
            // edPercent
            // 
            this.edPercent.EditValue = new decimal(new int[] {
            0,
            0,
            0,
            0});
            this.edPercent.Location = new System.Drawing.Point(503, 117);
            this.edPercent.Name = "edPercent";
            this.edPercent.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton()});
            this.edPercent.Properties.EditValueChangedFiringMode = DevExpress.XtraEditors.Controls.EditValueChangedFiringMode.Default;
            this.edPercent.Properties.Increment = new decimal(new int[] {
            10,
            0,
            0,
            0});
            this.edPercent.Properties.Mask.MaskType = DevExpress.XtraEditors.Mask.MaskType.None;
            this.edPercent.Properties.MaxValue = new decimal(new int[] {
            100,
            0,
            0,
            0});
            this.edPercent.Properties.SpinStyle = DevExpress.XtraEditors.Controls.SpinStyles.Vertical;
            this.edPercent.Size = new System.Drawing.Size(100, 20);
            this.edPercent.TabIndex = 7;
            // 
            // StatComparer
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.labelControl4);
            this.Controls.Add(this.simpleButton1);
            this.Controls.Add(this.labelControl3);
            this.Controls.Add(this.memoEdit1);
            this.Controls.Add(this.labelControl2);
            this.Controls.Add(this.labelControl1);
            this.Controls.Add(this.buttonEdit2);
            this.Controls.Add(this.buttonEdit1);
            this.Controls.Add(this.edPercent);
            this.Name = "StatComparer";
            this.Size = new System.Drawing.Size(615, 517);
            ((System.ComponentModel.ISupportInitialize)(this.buttonEdit1.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.buttonEdit2.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.memoEdit1.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.edPercent.Properties)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    
    }
}
