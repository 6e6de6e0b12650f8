using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Collections.Generic;

namespace DrareNo 
{
	class Ini
	{	
		// Windows API Wrapper functions
		#region WinAPI
		// Wrapper to the WinAPI function to write string values to a specific ini file
		[DllImport("kernel32", SetLastError=true, CharSet=CharSet.Unicode)]
		[ResourceExposure(ResourceScope.Machine)]
		private static extern long WriteProfileString(string section, string key, string val);

		// Wrapper to the WinAPI function to write string values to a specific ini file
		[DllImport("kernel32", SetLastError=true, CharSet=CharSet.Unicode)]
		[ResourceExposure(ResourceScope.Machine)]
		private static extern long WritePrivateProfileString(string section, string key, string val, string filePath);

		// Wrapper to theWinAPI function to read string values from a specific ini file
		[DllImport("kernel32", SetLastError=true, CharSet=CharSet.Unicode)]
		[ResourceExposure(ResourceScope.Machine)]
		private static extern int GetProfileString(string section, string key, string def, string retVal, int size);

		// Wrapper to the WinAPI function to read string values from a specific ini file
		[DllImport("kernel32", SetLastError=true, CharSet=CharSet.Unicode)]
		[ResourceExposure(ResourceScope.Machine)]
		private static extern int GetPrivateProfileString(string section, string key, string def, string retVal, int size, string filePath);
		#endregion

		// Write a string value to a specific ini file
		public static void WriteValue(string iniFile, string section, string key, string value) 
		{
			// If the name of the ini file is empty, access the system ini file
 			if(string.IsNullOrEmpty(iniFile))
				WriteProfileString(section, key, "<" + value + ">");
			else
				WritePrivateProfileString(section, key, "<" + value + ">", iniFile);
		}
		
		// List the keys available in a specific section and ini file
		public static List<string> GetKeys(string iniFile, string section)
		{
			string value = new string (' ',32768);
			if(string.IsNullOrEmpty(iniFile))
				GetProfileString(section, null, null, value, 32768); 
			else
				GetPrivateProfileString(section, null, null, value, 32768, iniFile); 
			List<string> keys = new List<string>(value.Split('\0'));

			// get rid of the last two items
			keys.RemoveRange(keys.Count-2, 2);
				
			return keys;
		}
		
		// Read a string value from a specific ini file
		public static string GetStringValue(string iniFile, string section, string key)
		{
			string value = new string (' ',1024);			
			if(string.IsNullOrEmpty(iniFile))
				GetProfileString(section, key, null, value, 1024); 
			else
				GetPrivateProfileString(section, key, null, value, 1024, iniFile); 
			value = value.Split('\0')[0];

			// Remove quotes inside DrareNo format
			if((value!=null) && (value.StartsWith("<")) && (value.EndsWith(">")))
				value = value.Substring(1, value.Length-2);

			return value;
		}

		// Read an int value from a specific ini file
		public static int GetIntValue(string iniFile, string section, string key)
		{
			try
			{
				return Convert.ToInt32(GetStringValue(iniFile, section, key));
			}
			catch (FormatException)
			{
				// The number issue is managed by the caller
			}
			return -1;
		}
	
		// Remove the entire section from the specified ini file
		public static void DeleteSection(string iniFile, string section)
		{
			// If the name of the ini file is empty, access the system ini file
 			if(string.IsNullOrEmpty(iniFile))
				WriteProfileString(section, null, null);
			else
				WritePrivateProfileString(section, null, null, iniFile);
		}
	}
}
