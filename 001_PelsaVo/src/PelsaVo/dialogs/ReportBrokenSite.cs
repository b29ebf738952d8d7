/*
 * Sends a site address and a free-text description to the updater web service. Send is refused
 * while the address is empty, and the outcome is shown in a message either way.
 */
using System.Windows.Forms;
using PelsaVo.netidwebupdater1;

namespace PelsaVo
{
    /// <summary>
    /// Reports a site whose login Brivinia does not fill.
    /// </summary>
    public class ReportBrokenSite : BriviniaDialog
    {
        public TextBox url;
        public TextBox description;

        public ReportBrokenSite()
        {
            this.Text = "Report a broken site";
            url = AddRow("Address of the site:", new TextBox());
            description = new TextBox();
            description.Multiline = true;
            // Multiline is set first, because a single-line text box would keep its one-line
            // height in the 80-pixel row.
            AddRow("What goes wrong:", description, 80);
            refusal = null;
            AddButtons("Send", "Cancel");
        }

        /// <summary>
        /// Sends the report; the dialog stays open when it could not be sent.
        /// </summary>
        protected override bool CheckInput()
        {
            if (url.Text == "") return false;
            try
            {
                // An exception from creating the proxy or from the call lands in the catch, keeps
                // the dialog open and leaves both texts for another try.
                PelsaVoUpdater updater = new PelsaVoUpdater();
                updater.ReportBrokenSite(url.Text, description.Text);
                updater.Dispose();
                MessageBox.Show(this, PelsaVo.Globalization.PelsaVoResourceManager.GetString("_Text_SendDataOk"), this.Text);
                return true;
            }
            catch
            {
                MessageBox.Show(this, PelsaVo.Globalization.PelsaVoResourceManager.GetString("_Text_SendDataFailed"), this.Text);
                return false;
            }
        }
    }
}
