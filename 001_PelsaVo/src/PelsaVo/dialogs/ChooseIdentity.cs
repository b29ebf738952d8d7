using System.Windows.Forms;

namespace PelsaVo
{
    /// <summary>
    /// The identity that receives login data typed on a page.
    /// </summary>
    public class ChooseIdentity : BriviniaDialog
    {
        public ComboBox idlist;

        public ChooseIdentity()
        {
            this.Text = "Choose an identity";
            idlist = AddRow("Save the login data in the identity:", new ComboBox());
            idlist.DropDownStyle = ComboBoxStyle.DropDownList;
            AddButtons("OK", "Cancel");
        }
    }
}
