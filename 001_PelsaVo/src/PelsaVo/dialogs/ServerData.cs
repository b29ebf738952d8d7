using System.Windows.Forms;

namespace PelsaVo
{
    /// <summary>
    /// Login data and permission pointers received from other PelsaVo numbers: the checked ones
    /// are accepted, the others refused.
    /// </summary>
    public class ServerData : BriviniaDialog
    {
        public ListView cdata;

        public ServerData()
        {
            this.Text = "Received data";
            this.ClientSize = new System.Drawing.Size(560, 100);
            cdata = new ListView();
            cdata.View = View.Details;
            cdata.CheckBoxes = true;
            cdata.FullRowSelect = true;
            cdata.Columns.Add("Service", 160);
            cdata.Columns.Add("Sender", 140);
            cdata.Columns.Add("Type", 120);
            cdata.Columns.Add("Identity", 100);
            AddRow("Accept the checked data:", cdata, 200);
            AddButtons("OK", "Cancel");
        }
    }
}
