/*
 * Keeps an in-memory list of Advertise entries that is read from and written to the XML file
 * adv\settings.dsc under the application base directory, using AdvNum as the wrapper shape.
 * LoadAdvList replaces the list from the file, and SaveAdvList writes it back in the same shape.
 * GetAdvUrl looks an entry up by FieldId and returns the path of its start.htm only while the
 * current time lies inside the entry's active window. The constructor also reads a MAC address
 * through GetInfo.
 */
using System;
using System.IO;
using System.Threading;
using System.Collections;
using System.Xml;
using System.Xml.Serialization;
using System.Globalization;

namespace PelsaVo.operations
{
	public class AdvOperation
	{	 
			
		public Form1 host1;
		ArrayList advlist;
		string macaddress;
		public AdvOperation()
		{			
			advlist = new ArrayList();
			GetInfo gt = new GetInfo();
			macaddress = gt.GetMACAddress();
		}
		public void LoadAdvList()
		{
			advlist.Clear();
			FileStream fw = null;
			try
			{
				// FileMode.Open throws when the file is absent, so the catch below leaves the list
				// empty.
				fw = new FileStream(AppDomain.CurrentDomain.BaseDirectory+"adv\\settings.dsc", FileMode.Open);
				XmlSerializer xmlSer = new XmlSerializer(typeof(AdvNum));
				XmlReaderSettings readerSettings = new XmlReaderSettings();
				// Document type declarations are skipped, and no external resources are resolved
				// while reading.
				readerSettings.DtdProcessing = DtdProcessing.Ignore;
				readerSettings.XmlResolver = null;
				AdvNum num = (AdvNum)xmlSer.Deserialize(XmlReader.Create(fw, readerSettings));
				int number = num.num;
				if (number>0)
				{
					// Only the first num entries are copied; with num 3 but two events, the third
					// index throws and the catch keeps the two already added.
					for (int i=0; i<number; i++)
					{
						Advertise ad = num.events[i];
						advlist.Add(ad);
					}
				}
				fw.Close();
			}
			catch
			{
				if (fw != null)
				{
					fw.Close();
				}
			}
		}
		public void SaveAdvList()
		{
			XmlSerializer xmlSer = new XmlSerializer(typeof(AdvNum));
			// The file is created or overwritten, and write errors are not caught here.
			TextWriter txtWtr = new StreamWriter(AppDomain.CurrentDomain.BaseDirectory+"adv\\settings.dsc");
			AdvNum num = new AdvNum();
			// The count is stored with the array so that LoadAdvList knows how many events to
			// read.
			num.num = advlist.Count;
			num.events = new Advertise[num.num];
			for (int i=0; i<advlist.Count; i++)
			{
				Advertise ad = (Advertise)advlist[i];
				num.events[i] = ad;
			}
			xmlSer.Serialize(txtWtr, num);
			txtWtr.Close();
		}
		private void CheckAdvActivity(bool force)
		{
			bool closed = true;
			DateTime nowTime = DateTime.Now;
			if (!force)
			{
				for (int i=0; i<advlist.Count; i++)
				{
					Advertise ad = (Advertise)advlist[i];
					TimeSpan ts = new TimeSpan(ad.period,0,0,0,0);
					DateTime newTime = ad.StartingTime.Add(ts);			
					if ((nowTime>=ad.StartingTime)&&(nowTime<=newTime))
					{
						closed = false;
					}
				}
			}
		}
		private Advertise GetAdvertise(int id)
		{
			for (int i=0; i<advlist.Count; i++)
			{
				Advertise ad = (Advertise)advlist[i];
				// With duplicate ids, the first match in list order wins; null means no entry.
				if (ad.FieldId==id)
				{
					return ad;
				}
			}
			return null;
		}
		public string GetAdvUrl(int id)
		{
			DateTime nowTime = DateTime.Now;
			Advertise advert = GetAdvertise(id);
			if (advert!=null)
			{
				// Period counts whole days, so a start at midnight on the 1st with period 7 stays
				// active through midnight on the 8th, both ends included.
				TimeSpan ts = new TimeSpan(advert.period,0,0,0,0);
				DateTime newTime = advert.StartingTime.Add(ts);
				if ((nowTime>=advert.StartingTime)&&(nowTime<=newTime))
				{
					return AppDomain.CurrentDomain.BaseDirectory+"adv\\"+id.ToString()+"\\start.htm";
				}
			}
			// An unknown id or a time outside the window both give an empty string.
			return "";
		}
		private void AdvProcess()
		{
		}
		public void StartAdvProcess()
		{
			Thread newthr = new Thread(new ThreadStart(AdvProcess));
			newthr.CurrentCulture = new CultureInfo(BriviniaUiCulture.GetCutlure(), true);
			newthr.CurrentUICulture = new CultureInfo(BriviniaUiCulture.GetCutlure(), true);
			newthr.Priority = ThreadPriority.Lowest;
			newthr.Start();
		}
	}
	public class Advertise
	{
		public int FieldId;
		public DateTime StartingTime;
		/// <summary>
		/// Length of the active window in days, added to StartingTime.
		/// </summary>
		public int period;
	}
	public class AdvNum
	{
		public int num;
		public Advertise[] events;
	}
}
