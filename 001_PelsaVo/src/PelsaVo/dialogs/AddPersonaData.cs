/*
 * A single-field dialog whose OK is refused while the value is empty. The text is not checked as
 * an address or a number, and no title is set here.
 */
namespace PelsaVo
{
    /// <summary>
    /// One e-mail address, phone or mobile number.
    /// </summary>
    public class AddPersonaData : BriviniaDialog
    {
        public System.Windows.Forms.TextBox enteredvalue;

        public AddPersonaData()
        {
            enteredvalue = AddRow("Value:", new System.Windows.Forms.TextBox());
            AddButtons("OK", "Cancel");
        }

        protected override bool CheckInput()
        {
            return enteredvalue.Text != "";
        }
    }
}
