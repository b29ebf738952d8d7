using System.IO;
using System.Windows.Forms;

namespace PelsaVo
{
    /// <summary>
    /// The access file of a PelsaVo number, to load onto the identity.
    /// </summary>
    public class LoadAccessFile : BriviniaDialog
    {
        public PelsaVo.identity.Identity id;
        public TextBox netidnumber;
        public TextBox accessfile;

        public LoadAccessFile()
        {
            this.Text = "Load an access file";
            netidnumber = AddRow("PelsaVo number:", new TextBox());
            accessfile = AddPathRow("Access file:", "All files|*.*");
            AddButtons("OK", "Cancel");
        }

        protected override bool CheckInput()
        {
            return netidnumber.Text != "" && File.Exists(accessfile.Text);
        }
    }
}
