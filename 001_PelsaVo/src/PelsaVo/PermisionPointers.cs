/*
 * Shows an identity's permission pointers in a three-column details list, with a 40-pixel
 * description label docked underneath. Selecting a row puts the ServiceDescription of the login
 * data in that row's Tag into the label. Whoever fills pointerslist must put a PelsaVoLoginData in
 * every item's Tag, or the selection handler's cast throws.
 */
using System.Windows.Forms;

namespace PelsaVo
{
    /// <summary>
    /// The permission pointers an identity received: service, expiry and sender.
    /// </summary>
    public class PermisionPointers : UserControl
    {
        public ListView pointerslist;
        public Label decription;

        public PermisionPointers()
        {
            this.pointerslist = new ListView();
            this.decription = new Label();
            this.pointerslist.Dock = DockStyle.Fill;
            this.pointerslist.View = View.Details;
            this.pointerslist.FullRowSelect = true;
            this.pointerslist.Columns.Add("Service", 200);
            this.pointerslist.Columns.Add("Expires", 140);
            this.pointerslist.Columns.Add("Sender", 140);
            this.pointerslist.SelectedIndexChanged += new System.EventHandler(this.pointerslist_SelectedIndexChanged);
            this.decription.Dock = DockStyle.Bottom;
            this.decription.Height = 40;
            // Adding the Fill list before the Bottom label lets the label take its strip and the
            // list fill what is left.
            this.Controls.Add(this.pointerslist);
            this.Controls.Add(this.decription);
        }

        private void pointerslist_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            // When the selection is cleared, the label keeps the last description shown.
            if (pointerslist.SelectedItems.Count > 0)
            {
                decription.Text = ((PelsaVoStructures.PelsaVoLoginData)pointerslist.SelectedItems[0].Tag).ServiceDescription;
            }
        }
    }
}
