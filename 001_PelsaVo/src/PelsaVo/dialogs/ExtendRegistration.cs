using System.Windows.Forms;
using PelsaVo.identity;

namespace PelsaVo
{
    /// <summary>
    /// Extends the registration of the identities' PelsaVo numbers with a registration code; the
    /// user is told when the server refuses it.
    /// </summary>
    public class ExtendRegistration : BriviniaDialog
    {
        public IdentityManagement _IdManagement;
        public TextBox registercode;

        public ExtendRegistration()
        {
            this.Text = "Extend the registration";
            registercode = AddRow("Registration code:", new TextBox());
            AddButtons("OK", "Cancel");
        }

        protected override bool CheckInput()
        {
            if (registercode.Text == "") return false;
            bool extended = true;
            foreach (Identity id in _IdManagement._IdentityList)
            {
                if (id.PelsaVoNumber != null && id.PelsaVoNumber != "") extended &= id.ExtendRegistration(registercode.Text);
            }
            if (!extended) MessageBox.Show(this, PelsaVo.Globalization.PelsaVoResourceManager.GetString("_Text_ExtensionRefused"), this.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return true;
        }
    }
}
