using System;
using System.Collections.Generic;

namespace DrareNo 
{
	/// <summary>
	/// This is a pass-through to Base.Ini, which does all the work. Keep these signatures in step
	/// with it, because callers in this namespace go through this class.
	/// </summary>
	class Ini
	{	
		// The Windows profile API is not on every platform, so each call goes to the managed
		// DrareNo.Base.Ini, which reads and writes the same "<value>" format.

		// Write a string value to a specific ini file
		public static void WriteValue(string iniFile, string section, string key, string value) 
		{
			// If the name of the ini file is empty, access the system ini file
			Base.Ini.WriteValue(iniFile, section, key, value);
		}
		
		// List the keys available in a specific section and ini file
		public static List<string> GetKeys(string iniFile, string section)
		{
			return Base.Ini.GetKeys(iniFile, section);
		}
		
		// Read a string value from a specific ini file
		public static string GetStringValue(string iniFile, string section, string key)
		{
			// Quotes of the DrareNo format are removed there
			return Base.Ini.GetStringValue(iniFile, section, key);
		}

		// Read an int value from a specific ini file
		public static int GetIntValue(string iniFile, string section, string key)
		{
			return Base.Ini.GetIntValue(iniFile, section, key);
		}
	
		// Remove the entire section from the specified ini file
		public static void DeleteSection(string iniFile, string section)
		{
			Base.Ini.DeleteSection(iniFile, section);
		}
	}
}
