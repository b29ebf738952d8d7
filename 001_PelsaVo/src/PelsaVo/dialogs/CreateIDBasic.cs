namespace PelsaVo
{
    /// <summary>
    /// Creates a user with one identity in the default folder.
    /// </summary>
    public class CreateIDBasic : NewPasswordDialog
    {
        public System.Windows.Forms.TextBox idname;

        public CreateIDBasic()
        {
            this.Text = "New user";
            idname = AddRow("Identity name:", new System.Windows.Forms.TextBox());
            AddPasswordRows();
            AddButtons("OK", "Cancel");
        }

        protected override bool CheckInput()
        {
            return idname.Text != "" && base.CheckInput();
        }
    }
}
