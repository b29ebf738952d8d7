using System.Windows.Forms;

namespace PelsaVo
{
    /// <summary>
    /// The login data to use where a service has several.
    /// </summary>
    public class ChooseLoginType : BriviniaDialog
    {
        public ComboBox comboBox1;

        public ChooseLoginType()
        {
            this.Text = "Choose the login";
            this.TopMost = true;
            comboBox1 = AddRow("Log in with:", new ComboBox());
            comboBox1.DropDownStyle = ComboBoxStyle.DropDownList;
            AddButtons("OK", "Cancel");
        }
    }
}
