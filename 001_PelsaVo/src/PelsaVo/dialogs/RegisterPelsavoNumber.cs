namespace PelsaVo
{
    /// <summary>
    /// Registers a PelsaVo number for an identity on an identity server.
    /// </summary>
    public class RegisterPelsavoNumber : BriviniaDialog
    {
        public PelsaVo.identity.IdentityManagement _IdManagement;

        public RegisterPelsavoNumber()
        {
            this.Text = "Register a PelsaVo number";
            AddButtons("OK", "Cancel");
        }
    }
}
