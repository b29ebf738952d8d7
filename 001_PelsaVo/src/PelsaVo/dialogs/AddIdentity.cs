/*
 * Collects a name and a folder for a new identity through rows built by the BriviniaDialog
 * helpers, and the default-folder box starts checked. Nothing here enables or disables the folder
 * row from the check box; the caller reads the public fields after OK and decides which to use.
 */
using System.Windows.Forms;

namespace PelsaVo
{
    /// <summary>
    /// Name and folder of a new identity of the logged-in user.
    /// </summary>
    public class AddIdentity : BriviniaDialog
    {
        public TextBox idname;
        public CheckBox defaultfolder;
        public TextBox identityfolder;

        public AddIdentity()
        {
            this.Text = "Add an identity";
            idname = AddRow("Identity name:", new TextBox());
            defaultfolder = AddRow(null, new CheckBox());
            defaultfolder.Text = "Keep the identity in the default folder";
            defaultfolder.AutoSize = true;
            defaultfolder.Checked = true;
            identityfolder = AddPathRow("Folder of the identity:", null);
            AddButtons("OK", "Cancel");
        }
    }
}
