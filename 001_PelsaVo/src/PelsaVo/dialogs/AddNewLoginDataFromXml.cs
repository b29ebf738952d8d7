using System.Windows.Forms;

namespace PelsaVo
{
    /// <summary>
    /// Login data given as a PelsaVoCommand in XML; a login or password typed here replaces the
    /// one in the XML.
    /// </summary>
    public class AddNewLoginDataFromXml : BriviniaDialog
    {
        public TextBox xmltext;
        public TextBox login;
        public TextBox password;

        public AddNewLoginDataFromXml()
        {
            this.Text = "Add login data from XML";
            xmltext = new TextBox();
            xmltext.Multiline = true;
            AddRow("XML:", xmltext, 120);
            login = AddRow("Login (optional):", new TextBox());
            password = AddRow("Password (optional):", new TextBox());
            password.UseSystemPasswordChar = true;
            AddButtons("OK", "Cancel");
        }
    }
}
