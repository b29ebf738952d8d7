/*
 * Shows five fixed instruction labels and a single OK button. It collects nothing and has no
 * CheckInput, so showing it is all a caller does with it.
 */
namespace PelsaVo
{
    /// <summary>
    /// The first steps, shown once a new user is created.
    /// </summary>
    public class firstruntutorials : BriviniaDialog
    {
        public firstruntutorials()
        {
            this.Text = "Welcome to Brivinia";
            AddLabel("Your user is created. Log in with your password or your Brivinia points.");
            AddLabel("Personal information: fill in the data that sites ask for when you register.");
            AddLabel("Login data: add the logins of your sites and programs, or let your browser's Brivinia plug-in save them as you log in.");
            AddLabel("Other data: keep texts and files safe in your identity.");
            AddLabel("Brivinia waits in the tray. Double-click its icon to open this window.");
            AddButtons("OK", null);
        }
    }
}
