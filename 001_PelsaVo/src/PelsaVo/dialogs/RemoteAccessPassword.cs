/*
 * Gathers a remote identity's password and the code shown in pictureBox2. CheckInput runs when OK
 * is pressed and turns the input into password and passtype, which the caller reads after the
 * dialog closes. Each OK press overwrites both fields, even when the input is refused.
 */
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace PelsaVo
{
    /// <summary>
    /// The remote identity's password: typed (passtype "password"), or the points clicked on
    /// its Brivinia picture from the server (passtype "brivinia", the points as "x,y;x,y"), with
    /// the code drawn in pictureBox2 typed into regcode.
    /// </summary>
    public class RemoteAccessPassword : BriviniaDialog
    {
        public TextBox passwordtext;
        public BriviniaDisplay briviniaDisplay1;
        public PictureBox pictureBox2;
        public TextBox regcode;
        public byte[] password;
        public string passtype;

        public RemoteAccessPassword()
        {
            this.Text = "Log in to the remote identity";
            passwordtext = AddRow("Password:", new TextBox());
            passwordtext.UseSystemPasswordChar = true;
            briviniaDisplay1 = AddRow("Or click your points on your Brivinia:", new BriviniaDisplay());
            briviniaDisplay1.Width = 200;
            pictureBox2 = AddRow("Code:", new PictureBox(), 50);
            pictureBox2.SizeMode = PictureBoxSizeMode.AutoSize;
            regcode = AddRow("Type the code:", new TextBox());
            AddButtons("OK", "Cancel");
        }

        protected override bool CheckInput()
        {
            Point[] points = briviniaDisplay1.GetPoints();
            // Any clicked point makes this a Brivinia login, even when a password is also typed.
            if (points != null)
            {
                StringBuilder text = new StringBuilder();
                foreach (Point p in points) text.Append(p.X).Append(',').Append(p.Y).Append(';');
                // Clicks at (10,20) and (30,40) give "10,20;30,40;", which is trimmed to
                // "10,20;30,40".
                password = Encoding.UTF8.GetBytes(text.ToString().TrimEnd(';'));
                passtype = "brivinia";
            }
            else
            {
                password = Encoding.UTF8.GetBytes(passwordtext.Text);
                passtype = "password";
            }
            // An empty password (no points and nothing typed) or an empty code keeps the dialog
            // open and shows the base class's refusal message.
            return password.Length > 0 && regcode.Text != "";
        }
    }
}
