using System.IO;

namespace PelsaVo
{
    /// <summary>
    /// Adds the folder of an existing identity to the starting list.
    /// </summary>
    public class NewIdentityOpenExisting : BriviniaDialog
    {
        public System.Windows.Forms.TextBox idlocation;

        public NewIdentityOpenExisting()
        {
            this.Text = "Open an existing identity";
            idlocation = AddPathRow("Folder of the identity:", null);
            AddButtons("OK", "Cancel");
        }

        protected override bool CheckInput()
        {
            return Directory.Exists(idlocation.Text) && Directory.GetFiles(idlocation.Text, "*.idt").Length > 0;
        }
    }
}
