/*
 * Reads machine identifiers through WMI: a logical disk's volume serial, the MAC of the first
 * IP-enabled adapter configuration, and the first processor's ProcessorId. The MAC and CPU methods
 * return an empty string when no instance qualifies.
 */
using System.Management;
using System;

namespace PelsaVo.operations
{
	public class GetInfo
	{  	
		public string GetVolumeSerial(string strDriveLetter)
		{
			// The letter is given without a colon; "D" queries device id "D:".
			if(strDriveLetter == "" || strDriveLetter == null)
				strDriveLetter = "C";
			
			ManagementObject disk = new ManagementObject("win32_logicaldisk.deviceid=\"" + strDriveLetter + ":\"");            
			disk.Get();

			return disk["VolumeSerialNumber"].ToString();

		}
	
		public string GetMACAddress()
		{
			//Create our Management class, and get the instances
			ManagementClass mc = new ManagementClass("Win32_NetworkAdapterConfiguration");
			ManagementObjectCollection moc = mc.GetInstances();
			string MACAddress = String.Empty;
			foreach(ManagementObject mo in moc)
			{
				// After the first MAC is taken, later adapters are skipped but each object is
				// still disposed.
				if(MACAddress == String.Empty)// only return MAC Address from first card
				{
					if((bool)mo["IPEnabled"] == true) MACAddress += mo["MacAddress"].ToString();
				}
				mo.Dispose();
			}				
			return MACAddress;
		}

		public string GetCPUId()
		{
			string cpuInfo = string.Empty;							

			ManagementClass mc = new ManagementClass("Win32_Processor");
			ManagementObjectCollection moc = mc.GetInstances();

			foreach(ManagementObject mo in moc)
			{
				// Convert.ToString turns a null ProcessorId into an empty string, so the next CPU
				// is then tried.
				if (cpuInfo == String.Empty)
				{
					// only return cpuInfo from first CPU
					cpuInfo = Convert.ToString(mo.Properties["ProcessorId"].Value);
				}
			}
			return cpuInfo;
		}	
	}
	
	
}
