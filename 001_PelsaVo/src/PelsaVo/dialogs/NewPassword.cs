using System.Collections.Generic;
using System.Windows.Forms;

namespace PelsaVo
{
    /// <summary>
    /// Asks for the user's new password: typed, or a Brivinia made from a new picture or from one
    /// of the user's Brivinia files.
    /// </summary>
    public class NewPassword : NewPasswordDialog
    {
        public ComboBox brivinialist;

        public NewPassword()
        {
            this.Text = "Change password";
            AddPasswordRows();
            brivinialist = AddRow("Or a Brivinia file:", new ComboBox());
            brivinialist.DropDownStyle = ComboBoxStyle.DropDownList;
            brivinialist.SelectedIndexChanged += new System.EventHandler(this.brivinialist_SelectedIndexChanged);
            AddButtons("OK", "Cancel");
        }

        public void LoadBriviniaList(List<string> locations)
        {
            brivinialist.Items.Clear();
            brivinialist.Items.AddRange(PelsaVo.Password.FindBrivinias(locations).ToArray());
        }

        private void brivinialist_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            brivinia = new PelsaVo.Brivinia.Brivinia();
            brivinia.LoadStructure((string)brivinialist.SelectedItem);
            briviniaDisplay1.Preview = brivinia.Preview;
            usebrivinia.Checked = true;
        }

        /// <summary>
        /// The Brivinia of the new password, or null when it is typed.
        /// </summary>
        public PelsaVo.Brivinia.Brivinia briviniapass
        {
            get { return usebrivinia.Checked ? brivinia : null; }
        }
    }
}
