using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace PelsaVo
{
    /// <summary>
    /// The part the dialogs that set a new password share: a password typed twice, or a Brivinia
    /// made from a picture the user picks, whose clicked points are the password.
    /// </summary>
    public class NewPasswordDialog : BriviniaDialog
    {
        public TextBox passwordtext;
        public TextBox confirmtext;
        public RadioButton usebrivinia;
        public PelsaVo.Brivinia.Brivinia brivinia;
        public BriviniaDisplay briviniaDisplay1;

        protected void AddPasswordRows()
        {
            passwordtext = AddRow("Password:", new TextBox());
            passwordtext.UseSystemPasswordChar = true;
            confirmtext = AddRow("Confirm the password:", new TextBox());
            confirmtext.UseSystemPasswordChar = true;
            usebrivinia = AddRow(null, new RadioButton());
            usebrivinia.Text = "Use a Brivinia: pick a picture, then click points on it";
            usebrivinia.AutoSize = true;
            Button picture = AddRow(null, new Button());
            picture.Text = "Picture...";
            picture.Click += new System.EventHandler(this.picture_Click);
            briviniaDisplay1 = AddRow(null, new BriviniaDisplay());
            briviniaDisplay1.Width = 200;
        }

        /// <summary>
        /// Makes a new Brivinia from the picture, as the user chooses it with the Picture button.
        /// </summary>
        public void LoadPicture(string filename)
        {
            brivinia = new PelsaVo.Brivinia.Brivinia();
            brivinia.GenerateBrivinia(new Bitmap(filename));
            briviniaDisplay1.Preview = brivinia.Preview;
            usebrivinia.Checked = true;
        }

        private void picture_Click(object sender, System.EventArgs e)
        {
            OpenFileDialog file = new OpenFileDialog();
            file.Filter = "Pictures|*.bmp;*.jpg;*.jpeg;*.png;*.gif";
            if (file.ShowDialog(this) == DialogResult.OK) LoadPicture(file.FileName);
        }

        /// <summary>
        /// Brivinia.GetPassword of the clicked points, or the typed password's UTF-8 bytes.
        /// </summary>
        public byte[] Password
        {
            get
            {
                if (usebrivinia.Checked) return brivinia == null ? null : brivinia.GetPassword(briviniaDisplay1.GetPoints());
                return Encoding.UTF8.GetBytes(passwordtext.Text);
            }
        }

        protected override bool CheckInput()
        {
            if (usebrivinia.Checked) return brivinia != null && briviniaDisplay1.GetPoints() != null;
            return passwordtext.Text != "" && passwordtext.Text == confirmtext.Text;
        }
    }
}
