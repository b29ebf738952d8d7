namespace PelsaVo
{
    /// <summary>
    /// The PelsaVo number (number#domain) of the remote identity.
    /// </summary>
    public class RemoteAccessNumberEntry : BriviniaDialog
    {
        public System.Windows.Forms.TextBox netidnumber;

        public RemoteAccessNumberEntry()
        {
            this.Text = "Remote identity";
            netidnumber = AddRow("PelsaVo number:", new System.Windows.Forms.TextBox());
            AddButtons("OK", "Cancel");
        }
    }
}
