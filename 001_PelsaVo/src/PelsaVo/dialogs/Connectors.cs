/*
 * Lists the plug-in names returned by the connectors web service when the dialog loads. When
 * Download is pressed, it saves the chosen plug-in's bytes to a path the user picks. Each web call
 * creates and disposes its own service proxy. Any exception is shown as one generic failure
 * message instead of reaching the caller.
 */
using System.IO;
using System.Windows.Forms;
using PelsaVo.connectorsservice1;

namespace PelsaVo
{
    /// <summary>
    /// The external plug-ins that the connectors service offers; the chosen one's file is
    /// downloaded.
    /// </summary>
    public class Connectors : BriviniaDialog
    {
        public ListBox connectorslist;

        public Connectors()
        {
            this.Text = "External plug-ins";
            connectorslist = AddRow("Plug-ins:", new ListBox(), 140);
            refusal = null;
            AddButtons("Download", "Close");
            this.Load += new System.EventHandler(this.Connectors_Load);
        }

        private void Connectors_Load(object sender, System.EventArgs e)
        {
            try
            {
                ConnectorsService service = new ConnectorsService();
                connectorslist.Items.AddRange(service.GetConnectorsList());
                service.Dispose();
            }
            catch
            {
                MessageBox.Show(this, PelsaVo.Globalization.PelsaVoResourceManager.GetString("_Text_OperationFailed"), this.Text);
            }
        }

        /// <summary>
        /// Downloads the chosen plug-in's file to where the user saves it.
        /// </summary>
        protected override bool CheckInput()
        {
            // With nothing chosen, the dialog stays open.
            if (connectorslist.SelectedItem == null) return false;
            SaveFileDialog save = new SaveFileDialog();
            save.FileName = (string)connectorslist.SelectedItem;
            // A cancelled save dialog still returns true, so the dialog closes without
            // downloading.
            if (save.ShowDialog(this) != DialogResult.OK) return true;
            try
            {
                ConnectorsService service = new ConnectorsService();
                // GetFile runs before WriteAllBytes opens the target, so a failed download leaves
                // the chosen path as it was.
                File.WriteAllBytes(save.FileName, service.GetFile((string)connectorslist.SelectedItem));
                service.Dispose();
            }
            catch
            {
                MessageBox.Show(this, PelsaVo.Globalization.PelsaVoResourceManager.GetString("_Text_OperationFailed"), this.Text);
            }
            // A failed download also closes the dialog once the message is dismissed.
            return true;
        }
    }
}
