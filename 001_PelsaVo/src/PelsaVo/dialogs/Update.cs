namespace PelsaVo
{
    /// <summary>
    /// A new version was downloaded: install it now?
    /// </summary>
    public class Update : BriviniaDialog
    {
        public Update()
        {
            this.Text = "Brivinia update";
            AddLabel("A new version of Brivinia is ready. Install it now? Brivinia closes while it is installed.");
            AddButtons("Install", "Later");
        }
    }
}
