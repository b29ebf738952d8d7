/*
 * Collects a new user's identity name, where to keep the identity, and a new password. The
 * password is typed twice or made from a Brivinia, through NewPasswordDialog. OK closes only when
 * CheckInput accepts all of these.
 */
using System.Windows.Forms;

namespace PelsaVo
{
    /// <summary>
    /// Creates a user with one identity, in the default folder or in a folder the user chooses.
    /// </summary>
    public class NewIdentitywizard : NewPasswordDialog
    {
        public TextBox idname;
        public CheckBox defaultfolder;
        public TextBox identityfolder;

        public NewIdentitywizard()
        {
            this.Text = "New user wizard";
            idname = AddRow("Identity name:", new TextBox());
            defaultfolder = AddRow(null, new CheckBox());
            defaultfolder.Text = "Keep the identity in the default folder";
            defaultfolder.AutoSize = true;
            defaultfolder.Checked = true;
            // The folder row stays enabled while defaultfolder is checked, and CheckInput then
            // ignores it.
            identityfolder = AddPathRow("Folder of the identity:", null);
            AddPasswordRows();
            AddButtons("OK", "Cancel");
        }

        protected override bool CheckInput()
        {
            // A folder is needed only when the default folder is unchecked. With the box unchecked
            // and an empty folder, the dialog refuses even a valid name and password. Only then do
            // the password rules apply.
            return idname.Text != "" && (defaultfolder.Checked || identityfolder.Text != "") && base.CheckInput();
        }
    }
}
