using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using PelsaVo;

namespace Brivinia.Tests
{
    /// <summary>
    /// Runs the program in the test's process as a user runs it: starts Form1, clicks its
    /// buttons and menus, and answers its dialogs once they open.
    /// </summary>
    public static class ProgramHarness
    {
        public static string Base
        {
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }

        /// <summary>
        /// Starts the program with no identities and no configuration, or with those it has.
        /// </summary>
        public static Form1 Start(bool keep = false)
        {
            if (!keep && Directory.Exists(Base + "Data")) Directory.Delete(Base + "Data", true);
            Directory.CreateDirectory(Base + "Data");
            if (!keep) File.Delete(Base + "pelsavo.ncf");
            // Mono's file dialogs open on the desktop folder and complain where there is none.
            Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
            Form1 form = new Form1();
            foreach (string timer in new[] { "timer1", "sourcetimer", "servertimer", "pointertimer", "pingtimer", "conntimer" })
            {
                ((Timer)Field(form, timer)).Enabled = false;
            }
            return form;
        }

        private static System.Collections.Generic.List<Timer> answers = new System.Collections.Generic.List<Timer>();

        /// <summary>
        /// Ends the program, and drops the answers to dialogs that did not open.
        /// </summary>
        public static void Stop(Form1 form)
        {
            foreach (Timer timer in answers) timer.Dispose();
            answers.Clear();
            if (!form.IsDisposed) form.MyDispose(true);
            foreach (Form open in Application.OpenForms.Cast<Form>().ToArray()) open.Dispose();
            for (int i = 0; i < 5; i++) Application.DoEvents();
        }

        /// <summary>
        /// Creates a user of one identity with a typed password and logs in, through the start.
        /// </summary>
        public static Form1 StartWithUser(string name, string password)
        {
            Form1 form = Start();
            Answer<CreateIdChooser>(d => { d.basic.Checked = true; d.button1.PerformClick(); });
            Answer<CreateIDBasic>(d => { d.idname.Text = name; d.passwordtext.Text = password; d.confirmtext.Text = password; d.button1.PerformClick(); });
            Answer<firstruntutorials>(d => d.button1.PerformClick());
            Answer<Password>(d => { d.passwordtext.Text = password; d.button1.PerformClick(); });
            form.Show();
            Pump(() => form.LoggedIn);
            ((Timer)Field(form, "timer1")).Enabled = false;
            return form;
        }

        public static object Field(object target, string name)
        {
            return target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(target);
        }

        /// <summary>
        /// Clicks a button, tool-strip button or menu item of the form.
        /// </summary>
        public static void Click(object form, string name)
        {
            object control = Field(form, name);
            if (control is ToolStripItem) ((ToolStripItem)control).PerformClick();
            else ((Button)control).PerformClick();
        }

        /// <summary>
        /// Selects the tree node of the identity, or its child node with that text.
        /// </summary>
        public static void Select(Form1 form, string identity, string child)
        {
            TreeView tree = (TreeView)Field(form, "idview");
            foreach (TreeNode node in tree.Nodes)
            {
                if (node.Text == identity) tree.SelectedNode = child == null ? node : Find(node.Nodes, child);
            }
        }

        private static TreeNode Find(TreeNodeCollection nodes, string text)
        {
            foreach (TreeNode node in nodes)
            {
                if (node.Text == text) return node;
                TreeNode found = Find(node.Nodes, text);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// Answers the next dialog of type T, from the message loop that shows it.
        /// </summary>
        public static void Answer<T>(Action<T> answer, Func<T, bool> match = null) where T : Form
        {
            Timer timer = new Timer();
            answers.Add(timer);
            timer.Interval = 50;
            timer.Tick += delegate
            {
                T found = null;
                foreach (Form open in Application.OpenForms)
                {
                    if (open is T && open.Visible && (match == null || match((T)open))) found = (T)open;
                }
                if (found == null) return;
                timer.Stop();
                answers.Remove(timer);
                timer.Dispose();
                if (found.InvokeRequired) found.BeginInvoke(answer, found);
                else answer(found);
            };
            timer.Start();
        }

        /// <summary>
        /// Answers the next message box with the result, and hands on its text.
        /// </summary>
        public static void AnswerMessage(DialogResult result, Action<string> text = null)
        {
            Answer<Form>(box =>
            {
                if (text != null) text((string)Field(box, "msgbox_text"));
                box.DialogResult = result;
            }, box => box.GetType().Name == "MessageBoxForm");
        }

        /// <summary>
        /// Answers the next file or folder dialog with OK; the caller sets its file or folder.
        /// </summary>
        public static void AnswerCommonDialog()
        {
            Answer<Form>(box =>
            {
                Button ok = FindButton(box, "Open") ?? FindButton(box, "Save");
                if (ok != null) ok.PerformClick();
                else box.DialogResult = DialogResult.OK;
            }, box => box.GetType().Name == "DialogForm");
        }

        private static Button FindButton(Control parent, string text)
        {
            foreach (Control control in parent.Controls)
            {
                if (control is Button && control.Text.Replace("&", "") == text) return (Button)control;
                Button found = FindButton(control, text);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// An identity file made as the program makes it, in folder\name\name.idt.
        /// </summary>
        public static PelsaVo.identity.Identity MakeIdentity(string folder, string name, string password)
        {
            PelsaVo.identity.Identity id = new PelsaVo.identity.Identity();
            id.IdentityName = name;
            id.IdentityPath = Path.Combine(Path.Combine(folder, name), name + ".idt");
            PelsaVoStructures.PelsaVoHashPassword hash = new PelsaVoStructures.PelsaVoHashPassword();
            hash.HashType = PelsaVoStructures.HashTypes.SHA512;
            hash.Hash = new System.Security.Cryptography.SHA512Managed().ComputeHash(System.Text.Encoding.UTF8.GetBytes(password));
            id.PassHash = hash;
            id.SaveIdentity();
            return id;
        }

        public static PelsaVo.identity.Identity Load(string idtfile, string password)
        {
            PelsaVo.identity.Identity id = new PelsaVo.identity.Identity();
            id.IdentityPath = idtfile;
            return id.LoadIdentity(System.Text.Encoding.UTF8.GetBytes(password), "", null) ? id : null;
        }

        /// <summary>
        /// Login data for a site, with the login URL and its fields where url is given, saved.
        /// </summary>
        public static PelsaVoStructures.PelsaVoLoginData AddLogin(PelsaVo.identity.Identity id, string service, string login, string password, string url)
        {
            PelsaVoStructures.PelsaVoLoginData ldata = new PelsaVoStructures.PelsaVoLoginData();
            ldata.ServiceName = service;
            ldata.ServiceType = "www";
            ldata.Domains = new[] { service };
            ldata.Login = System.Text.Encoding.UTF8.GetBytes(login);
            ldata.Password = System.Text.Encoding.UTF8.GetBytes(password);
            if (url != null)
            {
                PelsaVoStructures.PelsaVoLoginURL lurl = new PelsaVoStructures.PelsaVoLoginURL();
                lurl.URL = url;
                lurl.AdditionalData = new PelsaVoStructures.PelsaVoAdditionalData[2];
                lurl.AdditionalData[0].Name = "username";
                lurl.AdditionalData[0].Data = System.Text.Encoding.UTF8.GetBytes("user");
                lurl.AdditionalData[1].Name = "password";
                lurl.AdditionalData[1].Data = System.Text.Encoding.UTF8.GetBytes("pass");
                ldata.LoginUrls = new[] { lurl };
            }
            id.AddLoginData(ldata);
            id.SaveIdentity();
            return ldata;
        }

        /// <summary>
        /// The processes whose command line names the program.
        /// </summary>
        public static int[] Processes(string name)
        {
            return Directory.GetDirectories("/proc").Select(d => Path.GetFileName(d)).Where(n => n.All(char.IsDigit))
                .Where(n => { try { return File.ReadAllText("/proc/" + n + "/cmdline").Contains(name); } catch { return false; } })
                .Select(int.Parse).ToArray();
        }

        public static string TempFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "brivinia-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Whether the program's listener answers on 127.0.0.1:909.
        /// </summary>
        public static bool Listening()
        {
            try
            {
                new System.Net.Sockets.TcpClient("127.0.0.1", 909).Close();
                return true;
            }
            catch (System.Net.Sockets.SocketException)
            {
                return false;
            }
        }

        public static void Pump(Func<bool> until)
        {
            DateTime end = DateTime.Now.AddSeconds(60);
            while (!until() && DateTime.Now < end)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Clicks the point on the Brivinia display, as the mouse does.
        /// </summary>
        public static void ClickPoint(BriviniaDisplay display, int x, int y)
        {
            typeof(Control).GetMethod("OnMouseClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(display, new object[] { new MouseEventArgs(MouseButtons.Left, 1, x, y, 0) });
        }

        public static string Picture()
        {
            string file = Path.Combine(Path.GetTempPath(), "brivinia-test.png");
            using (Bitmap bmp = new Bitmap(300, 240))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.SteelBlue);
                    g.FillEllipse(Brushes.Orange, 40, 30, 150, 120);
                }
                bmp.Save(file);
            }
            return file;
        }
    }
}
