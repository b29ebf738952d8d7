/*
 * Extracts each entry of a zip archive, read through SharpZipLib's ZipInputStream, into a target
 * folder. It can recreate the entries' folder paths and overwrite existing files. Entries whose
 * resolved folder lies outside the target are skipped.
 */
using System;
using System.IO;
using System.Net.Mail;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Security.Cryptography;
using PelsaVo.server;
using ICSharpCode.SharpZipLib.Zip;

namespace PelsaVo.operations
{
	public class ModulesOperation	{
		
		public ModulesOperation()
		{
		}
		
		//Declare function to unzip the file
		public void extractAllFromZipFile(string zipFileName, string extractLocation, bool overWrite, bool createFolders)
		{
			//Set default location
			string fileLocation = extractLocation;
			// An empty location means the current directory; the trailing backslash lets the plain
			// concatenations below form paths, and fullLocation is the prefix for the containment
			// check.
			if (fileLocation == "") fileLocation = Directory.GetCurrentDirectory();
			if (!fileLocation.EndsWith(@"\")) fileLocation += @"\";
			string fullLocation = Path.GetFullPath(fileLocation);

			//Create the Zip object
			ZipInputStream s = new ZipInputStream(File.OpenRead(zipFileName));
			ZipEntry theEntry;
			while ((theEntry = s.GetNextEntry()) != null)
			{
				string directoryName = "";
				string pathToZip = "";
				pathToZip = theEntry.Name;
				// Without createFolders, directoryName stays empty and every file lands flat in
				// the target folder.
				if (createFolders && pathToZip != "") directoryName = Path.GetDirectoryName(pathToZip) + @"\";

				string fileName = Path.GetFileName(pathToZip);

				// An entry such as "..\x\a.txt" resolves above the target, fails the prefix test
				// and is skipped.
				if (!Path.GetFullPath(fileLocation + directoryName).StartsWith(fullLocation, StringComparison.OrdinalIgnoreCase)) continue;

				Directory.CreateDirectory(fileLocation + directoryName);
				if (fileName != "")
				{
					// A file is written when it is missing or when overWrite is set; otherwise its
					// data is left unread and GetNextEntry moves on.
					if ((File.Exists(fileLocation + directoryName + fileName)&&(overWrite==true))||(!File.Exists(fileLocation + directoryName + fileName)))
					{
						FileStream streamWriter = File.Create(fileLocation + directoryName + fileName);
						int size = 2048;
						byte[] data = new byte[2048];
						while (true)
						{
							// Read returns bytes of the current entry only and gives 0 at its end.
							size = s.Read(data, 0, data.Length);
							if (size > 0)
							{
								streamWriter.Write(data, 0, size);
							}
							else
							{
								break;
							}
						}
						streamWriter.Close();
					}
				}
			}
			s.Close();
		}
	}
}
