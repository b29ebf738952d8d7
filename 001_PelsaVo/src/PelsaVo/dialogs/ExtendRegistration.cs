namespace PelsaVo
{
    /// <summary>
    /// Extends the registration of the identities' PelsaVo numbers with a registration code.
    /// </summary>
    public class ExtendRegistration : BriviniaDialog
    {
        public PelsaVo.identity.IdentityManagement _IdManagement;
        public System.Windows.Forms.TextBox registercode;

        public ExtendRegistration()
        {
            this.Text = "Extend the registration";
            registercode = AddRow("Registration code:", new System.Windows.Forms.TextBox());
            AddButtons("OK", "Cancel");
        }
    }
}
