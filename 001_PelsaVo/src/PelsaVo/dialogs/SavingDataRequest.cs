using System.Windows.Forms;

namespace PelsaVo
{
    /// <summary>
    /// Asks whether to save login data typed on a page; checkBox1 stops further questions.
    /// </summary>
    public class SavingDataRequest : BriviniaDialog
    {
        public PelsaVo.identity.IdentityManagement host;
        public Label servicename;
        public CheckBox checkBox1;

        public SavingDataRequest()
        {
            this.Text = "Brivinia";
            this.TopMost = true;
            AddLabel("Save the login data of this service?");
            servicename = AddLabel("");
            checkBox1 = AddRow(null, new CheckBox());
            checkBox1.Text = "Don't ask again";
            checkBox1.AutoSize = true;
            AddButtons("Save", "Cancel");
        }
    }
}
