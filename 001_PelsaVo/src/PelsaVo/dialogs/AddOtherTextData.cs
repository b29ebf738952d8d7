/*
 * Collects a name and a rich text in a 160-pixel-tall box. CheckInput refuses OK while the name is
 * empty but allows an empty text, and the caller reads both fields afterwards.
 */
using System.Windows.Forms;

namespace PelsaVo
{
    /// <summary>
    /// A named rich text kept in the identity.
    /// </summary>
    public class AddOtherTextData : BriviniaDialog
    {
        public TextBox nametxt;
        public RichTextBox richTextBox1;

        public AddOtherTextData()
        {
            this.Text = "Add a text";
            nametxt = AddRow("Name:", new TextBox());
            richTextBox1 = AddRow("Text:", new RichTextBox(), 160);
            AddButtons("OK", "Cancel");
        }

        protected override bool CheckInput()
        {
            return nametxt.Text != "";
        }
    }
}
