/*
 * Offers two ways to produce the login secret: the typed text as UTF-8 bytes, or a byte array that
 * the chosen Brivinia derives from points clicked on its preview. LoadBriviniaList fills the
 * drop-down from FindBrivinias, and each selection loads that .mtk file and shows its preview.
 * CheckInput prefers clicked points over typed text and records the file used in BriviniaPath,
 * which is empty for a typed password. The caller reads password and BriviniaPath after OK.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace PelsaVo
{
    /// <summary>
    /// The log-in: a typed password, or the points clicked on one of the user's Brivinias (the
    /// .mtk files in the identity folders).
    /// </summary>
    public class Password : BriviniaDialog
    {
        public TextBox passwordtext;
        public ComboBox brivinialist;
        public BriviniaDisplay briviniaDisplay1;
        /// <summary>
        /// This is null until CheckInput has run, and never empty once OK was accepted.
        /// </summary>
        public byte[] password;
        public string BriviniaPath = "";
        public Form1 _host;
        private PelsaVo.Brivinia.Brivinia brivinia;

        public Password()
        {
            this.Text = "Log in to Brivinia";
            passwordtext = AddRow("Password:", new TextBox());
            passwordtext.UseSystemPasswordChar = true;
            brivinialist = AddRow("Or click your points on your Brivinia:", new ComboBox());
            brivinialist.DropDownStyle = ComboBoxStyle.DropDownList;
            brivinialist.SelectedIndexChanged += new EventHandler(this.brivinialist_SelectedIndexChanged);
            briviniaDisplay1 = AddRow(null, new BriviniaDisplay());
            briviniaDisplay1.Width = 200;
            AddButtons("OK", "Cancel");
        }

        /// <summary>
        /// The .mtk files in the folders under Data and in the given folders.
        /// </summary>
        public static List<string> FindBrivinias(List<string> locations)
        {
            // The list is copied so the caller's locations are not extended with the Data
            // subfolders.
            List<string> folders = new List<string>(locations);
            string data = AppDomain.CurrentDomain.BaseDirectory + "Data";
            // Only the direct subfolders of Data are searched, not Data itself and not deeper
            // levels.
            if (Directory.Exists(data)) folders.AddRange(Directory.GetDirectories(data));
            List<string> found = new List<string>();
            foreach (string folder in folders)
            {
                // Missing folders are skipped rather than failing the search.
                if (!Directory.Exists(folder)) continue;
                foreach (string file in Directory.GetFiles(folder, "*.mtk"))
                {
                    // Comparing full paths drops a file reached twice, for example through a
                    // relative and an absolute location. The comparison is case-sensitive.
                    if (!found.Contains(Path.GetFullPath(file))) found.Add(Path.GetFullPath(file));
                }
            }
            return found;
        }

        public void LoadBriviniaList(List<string> locations)
        {
            brivinialist.Items.Clear();
            brivinialist.Items.AddRange(FindBrivinias(locations).ToArray());
            // Setting the index fires SelectedIndexChanged, which loads the first file at once.
            // With no files nothing is loaded, and brivinia keeps whatever it held before.
            if (brivinialist.Items.Count > 0) brivinialist.SelectedIndex = 0;
        }

        private void brivinialist_SelectedIndexChanged(object sender, EventArgs e)
        {
            brivinia = new PelsaVo.Brivinia.Brivinia();
            brivinia.LoadStructure((string)brivinialist.SelectedItem);
            briviniaDisplay1.Preview = brivinia.Preview;
        }

        /// <summary>
        /// Takes the password: the Brivinia's when points were clicked, else the typed one.
        /// </summary>
        protected override bool CheckInput()
        {
            // A null result from GetPoints means no points were clicked. In that case the typed
            // password is used even when a Brivinia is loaded.
            if (brivinia != null && briviniaDisplay1.GetPoints() != null)
            {
                password = brivinia.GetPassword(briviniaDisplay1.GetPoints());
                BriviniaPath = (string)brivinialist.SelectedItem;
            }
            else
            {
                password = Encoding.UTF8.GetBytes(passwordtext.Text);
                BriviniaPath = "";
            }
            // Empty bytes, whether from an empty typed password or from the derivation, keep the
            // dialog open.
            return password.Length > 0;
        }
    }
}
