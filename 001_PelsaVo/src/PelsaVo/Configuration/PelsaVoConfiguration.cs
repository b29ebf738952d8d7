/*
 * Keeps a list of folder paths in memory and stores it as XML in pelsavo.ncf next to the
 * application. AddLocation, RemoveLocation and ChangeLocation edit the list and turn forward
 * slashes into backslashes in the paths they add or remove and in the new path of a change.
 * SaveConf writes the list to disk, and LoadConf replaces the whole list from disk. CheckLocations
 * reports whether an .idt file exists, looking first under subfolders of the application's Data
 * folder and then in the listed folders. Every disk method swallows exceptions, so a failure shows
 * up only as an unchanged file, an unchanged list or a false result.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.IO;

namespace PelsaVo.Configuration
{
    public class PelsaVoConfiguration
    {
        #region Membervariables
        /// <summary>
        /// LoadConf replaces this object outright, so a reference kept to the old Locations list no
        /// longer sees later changes.
        /// </summary>
        public PelsaVoConfStructure confstructure;
        #endregion //Membervariables

        #region Constructors
        public PelsaVoConfiguration()
        {
            confstructure = new PelsaVoConfStructure();
        }
        #endregion //Constructors

        #region Methods
        /// <summary>
        /// Paths are compared by exact, case-sensitive equality after the slashes are turned. For
        /// example, "C:/ids" is stored as "C:\ids", a second call with "C:\ids" adds nothing, and
        /// "c:\ids" becomes a separate entry.
        /// </summary>
        public void AddLocation(string path)
        {
            path = path.Replace('/', '\\');
            bool found = false;
            foreach (string str in confstructure.Locations)
            {
                if (str == path)
                {
                    found = true;
                }
            }
            if (found == false)
            {
                confstructure.Locations.Add(path);
            }
        }
        public void RemoveLocation(string path)
        {
            path = path.Replace('/', '\\');
            // Walks backwards so that RemoveAt cannot shift an entry not yet checked into the
            // current index, and every equal entry is removed, not just the first.
            for (int i = confstructure.Locations.Count - 1; i > -1; i--)
            {
                if (confstructure.Locations[i] == path)
                {
                    confstructure.Locations.RemoveAt(i);
                }
            }
        }
        public void ChangeLocation(string oldpath, string newpath)
        {
            newpath = newpath.Replace('/', '\\');
            // Every entry equal to oldpath is replaced, and the list keeps its order and length.
            for (int i = 0; i < confstructure.Locations.Count; i++)
            {
                if (confstructure.Locations[i] == oldpath)
                {
                    confstructure.Locations[i] = newpath;
                }
            }
        }

        public bool CheckLocations()
        {
            try
            {
                // Only one level of subfolders is searched. Data\A\x.idt returns true before the
                // configured locations are read, while Data\x.idt and Data\A\B\x.idt are not
                // found.
                DirectoryInfo current = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory + @"Data\");
                DirectoryInfo[] deepers = current.Exists ? current.GetDirectories() : new DirectoryInfo[0];
                foreach (DirectoryInfo dir in deepers)
                {
                    FileInfo[] data = dir.GetFiles("*.idt");
                    if (data != null)
                    {
                        if (data.Length > 0)
                        {
                            return true;
                        }
                    }
                }
                foreach (string S in confstructure.Locations)
                {
                    if (Directory.Exists(S))
                    {
                        DirectoryInfo ndir = new DirectoryInfo(S);
                        FileInfo[] data = ndir.GetFiles("*.idt");
                        if (data != null)
                        {
                            if (data.Length > 0)
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            // Reached when nothing matched, or when any folder access threw, because an exception
            // ends the scan early.
            return false;
        }

        public void SaveConf()
        {
            XmlSerializer x = new XmlSerializer(typeof(PelsaVoConfStructure));
            FileStream fStream = null;
            try
            {
                // The list is serialized before FileMode.Create truncates an existing pelsavo.ncf, so
                // a failed serialize leaves the file as it was.
                MemoryStream serialized = new MemoryStream();
                x.Serialize(new StreamWriter(serialized) { AutoFlush = true }, this.confstructure);
                fStream = new FileStream(AppDomain.CurrentDomain.BaseDirectory + @"pelsavo.ncf", FileMode.Create, FileAccess.ReadWrite);
                fStream.Write(serialized.ToArray(), 0, (int)serialized.Length);
                fStream.Close();
            }
            catch
            {
                if (fStream != null)
                {
                    fStream.Close();
                }
            }

        }

        public void LoadConf()
        {
            XmlSerializer x = new XmlSerializer(typeof(PelsaVoConfStructure));
            FileStream fStream = null;
            try
            {
                fStream = new FileStream(AppDomain.CurrentDomain.BaseDirectory + @"pelsavo.ncf", FileMode.Open, FileAccess.Read);
                TextReader tr = new StreamReader(fStream);
                // The field is assigned only after Deserialize succeeds, so a missing or malformed
                // pelsavo.ncf leaves the current list in place.
                this.confstructure = (PelsaVoConfStructure)x.Deserialize(fStream);
                tr.Close();
                fStream.Close();
            }
            catch
            {
                if (fStream != null)
                {
                    fStream.Close();
                }
            }
        }
        #endregion //Methods
    }

    /// <summary>
    /// Root object serialized to pelsavo.ncf by PelsaVoConfiguration.
    /// </summary>
    public class PelsaVoConfStructure
    {
        [NonSerialized()]
        public List<string> Locations;

        public PelsaVoConfStructure()
        {
            Locations = new List<string>();
        }
    }
}
