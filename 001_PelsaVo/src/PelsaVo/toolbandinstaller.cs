/*
 * Runs a background thread that unpacks help.zip from the application's add folder into
 * C:\PelsaVoSystem\Help, but only when that folder does not exist yet. StartChecking sets the
 * thread's culture and UI culture from BriviniaUiCulture.GetCutlure(), starts the thread and
 * returns at once. The folder's existence is the only sign that extraction has finished.
 */
using System;
using System.Windows.Forms;
using System.Threading;

using PelsaVoStructures;
using PelsaVo;
using PelsaVo.Configuration;
using PelsaVo.connectorsservice1;


namespace PelsaVo                                                        
{
    public class toolbandinstaller
    {
        #region Identity Membervariables
        Thread workthread;
        public PelsaVo.Form1 host;
        #endregion //Identity Membervariables

        #region Constructors
        public toolbandinstaller()
        {
        }
        #endregion //Constructors

        #region Methods
        public void StartChecking()
        {
            // Each call starts a new thread and overwrites workthread, and nothing here waits for
            // or stops an earlier thread.
            workthread = new Thread(new ThreadStart(CheckForToolband));
            // The true argument keeps the user's overrides of the culture's settings.
            workthread.CurrentCulture = new System.Globalization.CultureInfo(BriviniaUiCulture.GetCutlure(), true);
            workthread.CurrentUICulture = new System.Globalization.CultureInfo(BriviniaUiCulture.GetCutlure(), true);
            workthread.Start();
        }

        private void CheckForToolband()
        {
            string filelocationpath = @"C:\PelsaVoSystem\Help";
            // If the folder already exists, the method does nothing, so the archive is unpacked
            // only on a run that finds the folder missing.
            if (!System.IO.Directory.Exists(filelocationpath))
            {
                // Any failure, including a missing help.zip, is swallowed, and the created folder
                // is removed again, so a later run retries the extraction.
                try
                {
                    System.IO.Directory.CreateDirectory(filelocationpath);

                    PelsaVo.operations.ModulesOperation op = new PelsaVo.operations.ModulesOperation();
                    op.extractAllFromZipFile(AppDomain.CurrentDomain.BaseDirectory+@"add\help.zip", filelocationpath, true, true);
                    op = null;
                }
                catch
                {
                    try
                    {
                        System.IO.Directory.Delete(filelocationpath, true);
                    }
                    catch
                    {
                    }
                }
            }
        }
        #endregion //Methods

    }
}
