// Stand-in for Brivinia's help program (help\Help.exe beside Brivinia.exe), which is not in the
// repository: a window that says it is the help. Brivinia's build puts it in place.
using System.Windows.Forms;

static class Help
{
    static void Main()
    {
        Form form = new Form();
        form.Text = "Brivinia help";
        Label label = new Label();
        label.Dock = DockStyle.Fill;
        label.Text = "Brivinia help";
        form.Controls.Add(label);
        Application.Run(form);
    }
}
