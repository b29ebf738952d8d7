/*
 * Asks for a file path, a name and a description. OK is accepted only when the name is non-empty
 * and the path names a file that exists at that moment; the caller then reads filename, textBox1
 * and textBox2.
 */
using System.IO;
using System.Windows.Forms;

namespace PelsaVo
{
    /// <summary>
    /// A file to keep in the identity, with its name and description.
    /// </summary>
    public class AddOtherFileData : BriviniaDialog
    {
        public TextBox textBox1;
        public TextBox textBox2;
        public TextBox filebox;

        public AddOtherFileData()
        {
            this.Text = "Add a file";
            filebox = AddPathRow("File:", "All files|*.*");
            textBox1 = AddRow("Name:", new TextBox());
            textBox2 = AddRow("Description:", new TextBox());
            AddButtons("OK", "Cancel");
        }

        public string filename
        {
            get { return filebox.Text; }
        }

        protected override bool CheckInput()
        {
            return textBox1.Text != "" && File.Exists(filename);
        }
    }
}
