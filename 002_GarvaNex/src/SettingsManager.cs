/*
 * Supplies the temporary working directory, creating it when missing.
 */
using System.Xml.XPath;
using System.Windows;
using System.IO;

namespace GarvaNex
{
	public static class SettingsManager 
	{
		
		public static string TempDir
		{
			get
			{
                // App.programDir is joined by plain concatenation, so it must already end with a
                // path separator.
                if (!Directory.Exists(App.programDir + "Composer")) Directory.CreateDirectory(App.programDir + "Composer");
                if (!Directory.Exists(App.programDir + "Composer\\Temp")) Directory.CreateDirectory(App.programDir + "Composer\\Temp");
                return App.programDir + "Composer\\Temp";
			}
		}
        
	}

	
}
