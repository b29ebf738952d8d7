/*
 * Builds an OK-only dialog with two labels. The second label shows the version of the assembly
 * that contains this class, written with all its parts by Version.ToString.
 */
using System.Reflection;

namespace PelsaVo
{
    /// <summary>
    /// The program's name, version and copyright.
    /// </summary>
    public class AboutPelsaVoBox : BriviniaDialog
    {
        public AboutPelsaVoBox()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            this.Text = "About Brivinia";
            AddLabel("Brivinia - password and identity manager");
            AddLabel("Version " + assembly.GetName().Version.ToString());
            AddButtons("OK", null);
        }
    }
}
