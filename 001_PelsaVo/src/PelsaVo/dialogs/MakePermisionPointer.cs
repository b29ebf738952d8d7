using System.Windows.Forms;

namespace PelsaVo
{
    /// <summary>
    /// The PelsaVo numbers (comma separated) that get permission pointers, and until when.
    /// </summary>
    public class MakePermisionPointer : BriviniaDialog
    {
        public TextBox netidnumbers;
        public DateTimePicker expirationdate;

        public MakePermisionPointer()
        {
            this.Text = "Make permission pointers";
            netidnumbers = AddRow("PelsaVo numbers (separated by commas):", new TextBox());
            expirationdate = AddRow("Valid until:", new DateTimePicker());
            expirationdate.Value = System.DateTime.Now.AddDays(30);
            AddButtons("OK", "Cancel");
        }
    }
}
