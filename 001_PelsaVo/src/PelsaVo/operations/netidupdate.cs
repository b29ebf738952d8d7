/*
 * Checks for, downloads and installs a program update on a lowest-priority background thread.
 * GetUpdate reuses newver.zip in the application base directory when it is already there,
 * otherwise asks PelsaVoUpdater for the update and saves it under that name; it then shows the
 * Update dialog and, on OK, unpacks the archive into the update folder, deletes it, starts
 * update\setup.exe and asks the host form to close. GetUpdateOnDemand does only the download part
 * and reports whether the archive is now present. All failures are swallowed, so callers see
 * nothing when the server or disk fails.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Diagnostics;
using System.Net.Sockets;
using System.Threading;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography;
using System.Web.Services;

using PelsaVo;
using PelsaVo.identity;
using PelsaVoStructures;
using PelsaVo.operations;
using PelsaVo.listener;
using ICSharpCode.SharpZipLib.Zip;
using PelsaVo.netidwebupdater1;
using System.Globalization;



namespace PelsaVo.operations
{
	/// <summary>
	/// Update class for Update from server.
	/// </summary>
	public class netidupdate
	{
        //external class
		public Form1 host;

        //constructor
        //-------------------------------------------------------------------------
		public netidupdate()
		{
        }

        //method for update
        //-------------------------------------------------------------------------
        //-------------------------------------------------------------------------
        public void StartUpdate()
        {
            Thread updatethread = new Thread(new ThreadStart(GetUpdate));
            updatethread.CurrentCulture = new CultureInfo(BriviniaUiCulture.GetCutlure(), true); updatethread.CurrentUICulture = new CultureInfo(BriviniaUiCulture.GetCutlure(), true);
            updatethread.Priority = ThreadPriority.Lowest;
            updatethread.Start();
        }

        /// <summary>
        /// Runs on the update thread; host must be set before the user accepts the dialog, because
        /// it is used to close the form.
        /// </summary>
        public void GetUpdate()
        {
            string startpath = System.AppDomain.CurrentDomain.BaseDirectory;

            try
            {
                // An archive already on disk, for example one saved by GetUpdateOnDemand, skips
                // the server call.
                if(!File.Exists(startpath + "newver.zip"))
                {

                    PelsaVoUpdater updater = new PelsaVoUpdater();
                    // The same value 202 is passed to the availability check and to the download.
                    if(updater.CheckUpdateAvailable(202))
                    {
                        //load
                        byte[] UpdateData = updater.GetUpdate(202);
                        // A null result means nothing is saved and no dialog is shown.
                        if(UpdateData != null)
                        {
                            //save
                            FileStream ufile = null;
                            try
                            {
                                // FileMode.Create overwrites any existing file; if writing fails,
                                // the partial archive is closed and deleted so the next run
                                // downloads again rather than installing an incomplete file.
                                ufile = new FileStream(startpath + "newver.zip", FileMode.Create, FileAccess.ReadWrite, FileShare.None);
                                ufile.Write(UpdateData, 0, UpdateData.Length);
                                ufile.Close();
                            }
                            catch { if (ufile != null) ufile.Close(); File.Delete(startpath + "newver.zip"); return; }

                            //Control
                            Update frm = new Update();
                            // ShowDialog blocks this worker thread until the user answers; any
                            // other result leaves newver.zip in place for the next check.
                            if(frm.ShowDialog() == DialogResult.OK)
                            {
                                ModulesOperation operation = new ModulesOperation();
                                operation.extractAllFromZipFile(System.AppDomain.CurrentDomain.BaseDirectory + "newver.zip",
                                    System.AppDomain.CurrentDomain.BaseDirectory + "update", true, true);
                                // The archive is deleted only after extraction, so a failed
                                // extraction leaves it on disk for another attempt.
                                File.Delete(System.AppDomain.CurrentDomain.BaseDirectory + "newver.zip");

                                Process.Start(startpath + @"update\setup.exe");

                                // BeginInvoke queues MyClose onto the form's UI thread without
                                // waiting, since this code runs on the update thread.
                                host.BeginInvoke(new MethodInvoker(host.MyClose));
                                
                            }

                        }

                    }
                }
                else
                {
                    Update frm = new Update();
                    if(frm.ShowDialog() == DialogResult.OK)
                    {
                        ModulesOperation operation = new ModulesOperation();
                        operation.extractAllFromZipFile(System.AppDomain.CurrentDomain.BaseDirectory + "newver.zip",
                            System.AppDomain.CurrentDomain.BaseDirectory + "update", true, true);
                        File.Delete(System.AppDomain.CurrentDomain.BaseDirectory + "newver.zip");

                        Process.Start(startpath + @"update\setup.exe");

                        host.BeginInvoke(new MethodInvoker(host.MyClose));
                        
                    }
                }

            }
            catch { }
            
        }

        /// <summary>
        /// Returns true when newver.zip already exists or was just saved, and false when no update
        /// is available, the download returns null, or any step throws; it shows no dialog and runs
        /// on the caller's thread.
        /// </summary>
        public bool GetUpdateOnDemand()
        {
            string startpath = System.AppDomain.CurrentDomain.BaseDirectory;

            try
            {
                if(!File.Exists(startpath + "newver.zip"))
                {

                    PelsaVoUpdater updater = new PelsaVoUpdater();
                    if(updater.CheckUpdateAvailable(202))
                    {
                        //load
                        byte[] Update = updater.GetUpdate(202);
                        if(Update != null)
                        {
                            //save
                            FileStream ufile = null;
                            try
                            {
                                ufile = new FileStream(startpath + "newver.zip", FileMode.Create, FileAccess.ReadWrite, FileShare.None);
                                ufile.Write(Update, 0, Update.Length);
                                ufile.Close();
                            }
                            catch { if (ufile != null) ufile.Close(); File.Delete(startpath + "newver.zip"); return false; }

                            return true;
                           
                        }

                    }
                }
                else
                {
                    return true;
                    
                }

            }
            catch { }

            return false;
            
        }

        
        //-------------------------------------------------------------------------
	}

}
