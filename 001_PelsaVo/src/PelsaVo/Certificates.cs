/*
 * Builds a docked, full-row details list with Name, Publisher and Valid to columns. Only the empty
 * columns are created here, so whoever holds the control adds the rows through the public certlist
 * field.
 */
using System.Windows.Forms;

namespace PelsaVo
{
    /// <summary>
    /// The certificates of an identity: name, publisher and validity.
    /// </summary>
    public class Certificates : UserControl
    {
        public ListView certlist;

        public Certificates()
        {
            this.certlist = new ListView();
            this.certlist.Dock = DockStyle.Fill;
            this.certlist.View = View.Details;
            this.certlist.FullRowSelect = true;
            this.certlist.Columns.Add("Name", 200);
            this.certlist.Columns.Add("Publisher", 160);
            this.certlist.Columns.Add("Valid to", 140);
            this.Controls.Add(this.certlist);
        }
    }
}
