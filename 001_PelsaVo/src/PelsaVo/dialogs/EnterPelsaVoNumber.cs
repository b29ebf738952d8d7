namespace PelsaVo
{
    /// <summary>
    /// The PelsaVo numbers (comma separated) that the selected login data is copied to.
    /// </summary>
    public class EnterPelsaVoNumber : BriviniaDialog
    {
        public System.Windows.Forms.TextBox textBox1;

        public EnterPelsaVoNumber()
        {
            this.Text = "Copy login data";
            textBox1 = AddRow("PelsaVo numbers (separated by commas):", new System.Windows.Forms.TextBox());
            AddButtons("OK", "Cancel");
        }
    }
}
