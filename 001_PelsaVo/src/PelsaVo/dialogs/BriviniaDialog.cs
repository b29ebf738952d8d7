using System.Drawing;
using System.Windows.Forms;

namespace PelsaVo
{
    /// <summary>
    /// The layout the program's dialogs share: one field a row, each under its label, and OK
    /// (button1) and Cancel (button2) at the bottom giving the DialogResult. OK closes the dialog
    /// only when CheckInput accepts what was entered.
    /// </summary>
    public class BriviniaDialog : Form
    {
        public Button button1;
        public Button button2;
        protected int top = 12;
        /// <summary>
        /// The resource string shown when CheckInput refuses; none when null.
        /// </summary>
        protected string refusal = "_Text_EveryDataMustBeFilledOut";

        public BriviniaDialog()
        {
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.ClientSize = new Size(380, 100);
            this.FormClosing += new FormClosingEventHandler(this.BriviniaDialog_FormClosing);
        }

        protected Label AddLabel(string text)
        {
            Label label = new Label();
            label.Text = text;
            label.Width = this.ClientSize.Width - 24;
            // A space measures one line for a text that is set later.
            label.Height = TextRenderer.MeasureText(text + " ", label.Font, new Size(label.Width, 0), TextFormatFlags.WordBreak).Height;
            label.Location = new Point(12, top);
            this.Controls.Add(label);
            top += label.Height + 4;
            return label;
        }

        /// <summary>
        /// Puts the control on a row of its own under its label (none when label is null), height
        /// high where that is given.
        /// </summary>
        protected T AddRow<T>(string label, T control, int height = 0) where T : Control
        {
            if (label != null) AddLabel(label);
            if (height > 0) control.Height = height;
            control.Location = new Point(12, top);
            if (!(control is ButtonBase)) control.Width = this.ClientSize.Width - 24;
            this.Controls.Add(control);
            top += control.Height + 8;
            return control;
        }

        /// <summary>
        /// A text box with a button beside it that fills it with a chosen folder, or file when
        /// filter is given.
        /// </summary>
        protected TextBox AddPathRow(string label, string filter)
        {
            TextBox path = AddRow(label, new TextBox());
            path.Width -= 88;
            Button browse = new Button();
            browse.Text = "Browse...";
            browse.Location = new Point(path.Right + 8, path.Top - 1);
            browse.Click += delegate
            {
                if (filter == null)
                {
                    FolderBrowserDialog folder = new FolderBrowserDialog();
                    if (folder.ShowDialog(this) == DialogResult.OK) path.Text = folder.SelectedPath;
                }
                else
                {
                    OpenFileDialog file = new OpenFileDialog();
                    file.Filter = filter;
                    if (file.ShowDialog(this) == DialogResult.OK) path.Text = file.FileName;
                }
            };
            this.Controls.Add(browse);
            return path;
        }

        protected void AddButtons(string ok, string cancel)
        {
            top += 4;
            button1 = new Button();
            button1.Text = ok;
            button1.DialogResult = DialogResult.OK;
            button1.Width = ButtonWidth(ok);
            button1.Location = new Point(this.ClientSize.Width - 12 - button1.Width - (cancel == null ? 0 : ButtonWidth(cancel) + 12), top);
            this.Controls.Add(button1);
            this.AcceptButton = button1;
            if (cancel != null)
            {
                button2 = new Button();
                button2.Text = cancel;
                button2.DialogResult = DialogResult.Cancel;
                button2.Width = ButtonWidth(cancel);
                button2.Location = new Point(this.ClientSize.Width - 12 - button2.Width, top);
                this.Controls.Add(button2);
                this.CancelButton = button2;
            }
            this.ClientSize = new Size(this.ClientSize.Width, top + button1.Height + 12);
        }

        /// <summary>
        /// A button's width: 75 pixels, or wider where its caption needs it.
        /// </summary>
        private int ButtonWidth(string text)
        {
            return System.Math.Max(75, TextRenderer.MeasureText(text, this.Font).Width + 16);
        }

        protected virtual bool CheckInput()
        {
            return true;
        }

        private void BriviniaDialog_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (this.DialogResult == DialogResult.OK && !CheckInput())
            {
                e.Cancel = true;
                if (refusal != null) MessageBox.Show(this, PelsaVo.Globalization.PelsaVoResourceManager.GetString(refusal), this.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
