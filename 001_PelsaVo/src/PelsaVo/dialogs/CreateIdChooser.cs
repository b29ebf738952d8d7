/*
 * Offers three ways to start when no identity exists, one radio button a row, placed by
 * BriviniaDialog.AddRow. The caller reads which button is checked after OK. CheckInput is not
 * overridden, so OK always closes the dialog.
 */
using System.Windows.Forms;

namespace PelsaVo
{
    /// <summary>
    /// How to create the new user: open an existing identity, the basic way, or the wizard.
    /// </summary>
    public class CreateIdChooser : BriviniaDialog
    {
        public RadioButton zopen;
        public RadioButton basic;
        public RadioButton wizard;

        public CreateIdChooser()
        {
            this.Text = "Create a new user";
            AddLabel("No identity was found. How do you want to start?");
            zopen = AddChoice("Open an existing identity");
            basic = AddChoice("Create a user (basic)");
            wizard = AddChoice("Create a user with the wizard");
            // Basic is preset, so one choice is already checked before the user picks any.
            basic.Checked = true;
            AddButtons("OK", "Cancel");
        }

        private RadioButton AddChoice(string text)
        {
            RadioButton choice = AddRow(null, new RadioButton());
            choice.Text = text;
            choice.AutoSize = true;
            return choice;
        }
    }
}
