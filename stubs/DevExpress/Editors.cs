// Stand-in for the DevExpress UI library (no package registry serves it), built on Windows Forms.
// Only the editors and members that WZStats calls, each doing its work with plain Windows Forms controls.
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Forms;

namespace DevExpress.XtraEditors
{
    public class XtraUserControl : UserControl
    {
    }

    public class LabelControl : Label
    {
    }

    public class SimpleButton : Button
    {
        private readonly DevExpress.LookAndFeel.UserLookAndFeel lookAndFeel = new DevExpress.LookAndFeel.UserLookAndFeel();

        /// <summary>
        /// The skin name is kept; no skin is drawn.
        /// </summary>
        public DevExpress.LookAndFeel.UserLookAndFeel LookAndFeel { get { return lookAndFeel; } }
    }

    /// <summary>
    /// Editor settings, set between BeginInit and EndInit in InitializeComponent.
    /// </summary>
    public class EditorProperties : ISupportInitialize
    {
        /// <summary>
        /// BeginInit and EndInit do nothing in this stub, while in DevExpress they hold back the
        /// editor's updates until EndInit.
        /// </summary>
        public void BeginInit() { }
        public void EndInit() { }
    }

    public class ButtonEditProperties : EditorProperties
    {
        private readonly DevExpress.XtraEditors.Controls.EditorButtonCollection buttons = new DevExpress.XtraEditors.Controls.EditorButtonCollection();
        public DevExpress.XtraEditors.Controls.EditorButtonCollection Buttons { get { return buttons; } }
    }

    /// <summary>
    /// A text field with a button beside it for each editor button; pressing one raises ButtonClick.
    /// </summary>
    public class ButtonEdit : Control
    {
        private readonly TextBox textBox = new TextBox();
        private readonly ButtonEditProperties properties = new ButtonEditProperties();

        public event DevExpress.XtraEditors.Controls.ButtonPressedEventHandler ButtonClick;

        public ButtonEdit()
        {
            textBox.Dock = DockStyle.Fill;
            Controls.Add(textBox);
            properties.Buttons.ButtonAdded += AddButton;
        }

        public ButtonEditProperties Properties { get { return properties; } }

        public override string Text
        {
            get { return textBox.Text; }
            set { textBox.Text = value; }
        }

        private void AddButton(DevExpress.XtraEditors.Controls.EditorButton editorButton)
        {
            Button button = new Button();
            // This EditorButton holds no kind or caption, so each one becomes a plain 24-pixel
            // "..." button here, while DevExpress draws each editor button by its own settings.
            button.Text = "...";
            button.Width = 24;
            button.Dock = DockStyle.Right;
            button.Click += delegate
            {
                if (ButtonClick != null) ButtonClick(this, new DevExpress.XtraEditors.Controls.ButtonPressedEventArgs(editorButton));
            };
            Controls.Add(button);
        }
    }

    public class MemoEdit : TextBox
    {
        private readonly EditorProperties properties = new EditorProperties();

        public MemoEdit()
        {
            Multiline = true;
            ScrollBars = ScrollBars.Both;
        }

        public EditorProperties Properties { get { return properties; } }
    }

    public class SpinEditProperties : ButtonEditProperties
    {
        private readonly NumericUpDown owner;
        private readonly DevExpress.XtraEditors.Mask.MaskProperties mask = new DevExpress.XtraEditors.Mask.MaskProperties();

        public SpinEditProperties(NumericUpDown owner)
        {
            this.owner = owner;
        }

        public decimal MaxValue
        {
            get { return owner.Maximum; }
            set { owner.Maximum = value; }
        }

        public decimal Increment
        {
            get { return owner.Increment; }
            set { owner.Increment = value; }
        }

        /// <summary>
        /// SpinStyle, EditValueChangedFiringMode and Mask are only stored here and change nothing,
        /// unlike DevExpress, where they set the spin buttons' layout, when EditValueChanged fires
        /// and the input mask.
        /// </summary>
        public DevExpress.XtraEditors.Controls.SpinStyles SpinStyle { get; set; }
        public DevExpress.XtraEditors.Controls.EditValueChangedFiringMode EditValueChangedFiringMode { get; set; }
        public DevExpress.XtraEditors.Mask.MaskProperties Mask { get { return mask; } }
    }

    /// <summary>
    /// A numeric up/down field; its spin buttons are the ones NumericUpDown draws.
    /// </summary>
    public class SpinEdit : NumericUpDown
    {
        private readonly SpinEditProperties properties;

        public SpinEdit()
        {
            properties = new SpinEditProperties(this);
        }

        public SpinEditProperties Properties { get { return properties; } }

        public object EditValue
        {
            get { return Value; }
            set { Value = Convert.ToDecimal(value); }
        }
    }
}

namespace DevExpress.XtraEditors.Controls
{
    public class EditorButton
    {
    }

    public class EditorButtonCollection : Collection<EditorButton>
    {
        internal event Action<EditorButton> ButtonAdded;

        public void AddRange(EditorButton[] buttons)
        {
            foreach (EditorButton button in buttons) Add(button);
        }

        protected override void InsertItem(int index, EditorButton item)
        {
            base.InsertItem(index, item);
            if (ButtonAdded != null) ButtonAdded(item);
        }
    }

    public class ButtonPressedEventArgs : EventArgs
    {
        private readonly EditorButton button;

        public ButtonPressedEventArgs(EditorButton button)
        {
            this.button = button;
        }

        public EditorButton Button { get { return button; } }
    }

    public delegate void ButtonPressedEventHandler(object sender, ButtonPressedEventArgs e);

    public enum SpinStyles { Vertical }

    public enum EditValueChangedFiringMode { Default }
}

namespace DevExpress.XtraEditors.Mask
{
    public enum MaskType { None }

    public class MaskProperties
    {
        public MaskType MaskType { get; set; }
    }
}

namespace DevExpress.LookAndFeel
{
    public class UserLookAndFeel
    {
        public string SkinName { get; set; }
    }
}
