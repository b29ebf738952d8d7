/*
 * Offers two drop-down lists: choosing an identity refills the second with the names of its login
 * data, taken from _idmanagement. The caller must set _idmanagement before the user can pick. Both
 * lists use the DropDownList style, so after OK the caller reads the chosen names as their text.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using PelsaVoStructures;

namespace PelsaVo
{
    /// <summary>
    /// The login data of an identity that a domain without login data is added to.
    /// </summary>
    public class ChooseLoginForDomain : BriviniaDialog
    {
        public PelsaVo.identity.IdentityManagement _idmanagement;
        public ComboBox identitieslist;
        public ComboBox loginlist;

        public ChooseLoginForDomain()
        {
            this.Text = "Add the domain to login data";
            this.TopMost = true;
            identitieslist = AddRow("Identity:", new ComboBox());
            identitieslist.DropDownStyle = ComboBoxStyle.DropDownList;
            // SelectionChangeCommitted fires only when the user commits a choice, not when code
            // sets the selection, so an identity preselected from code loads no login names here.
            identitieslist.SelectionChangeCommitted += new System.EventHandler(this.identitieslist_SelectionChangeCommitted);
            loginlist = AddRow("Login data:", new ComboBox());
            loginlist.DropDownStyle = ComboBoxStyle.DropDownList;
            AddButtons("OK", "Cancel");
        }

        private void identitieslist_SelectionChangeCommitted(object sender, System.EventArgs e)
        {
            loginlist.Items.Clear();
            PelsaVo.identity.Identity id = _idmanagement.GetIDByName(identitieslist.Text);
            List<PelsaVoLoginDataNamePair> names = id == null ? null : id.GetLoginDataNames();
            // A null result, from an unknown identity or none returned, leaves loginlist cleared.
            if (names == null) return;
            foreach (PelsaVoLoginDataNamePair pair in names) loginlist.Items.Add(pair.Name);
            loginlist.SelectedIndex = 0;
        }
    }
}
