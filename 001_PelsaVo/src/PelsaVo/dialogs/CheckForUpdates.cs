using System.Windows.Forms;

namespace PelsaVo
{
    /// <summary>
    /// Checks for a newer version on demand; a newer one is downloaded and offered for install.
    /// </summary>
    public class CheckForUpdates : BriviniaDialog
    {
        public Form1 host;
        public Label result;

        public CheckForUpdates()
        {
            this.Text = "Check for updates";
            result = AddLabel("Look for a newer version of Brivinia?");
            refusal = null;
            AddButtons("Check", "Close");
        }

        protected override bool CheckInput()
        {
            PelsaVo.operations.netidupdate update = new PelsaVo.operations.netidupdate();
            update.host = host;
            if (update.GetUpdateOnDemand())
            {
                update.GetUpdate();
                return true;
            }
            result.Text = "Brivinia is up to date.";
            return false;
        }
    }
}
