using System.Windows.Forms;

namespace PelsaVo
{
    /// <summary>
    /// The server holds another copy of the identity: update it on the server ("onserver") or
    /// from the server ("fromserver").
    /// </summary>
    public class UpdateIdOnServer : BriviniaDialog
    {
        public Label idname;
        public string action = "";

        public UpdateIdOnServer()
        {
            this.Text = "Update the identity";
            idname = AddLabel("");
            AddLabel("The copy on the server differs from this one.");
            AddButtons("On server", "From server");
            button1.Click += delegate { action = "onserver"; };
            button2.DialogResult = DialogResult.OK;
            button2.Click += delegate { action = "fromserver"; };
            this.CancelButton = null;
        }
    }
}
