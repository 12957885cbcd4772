/*
 * Reads a purchase URL from a per-user registry value, saves it as an Internet shortcut beside the
 * executable, and copies it into the same key path under the local machine hive when that key does
 * not yet exist.
 */
using System;
using System.Windows.Forms;
using Microsoft.Win32;

namespace urlaffsetup
{
	class BuyUrlRegistrySetup
	{
		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main(string[] args)
		{
            string strCo="TALVATEC Technologies LLC";
            string strProd="RuleLab.Net Server";
            string strPostUpg="0";

            // One path serves both hives, so the user and machine lookups always address the same
            // key.
            string strKeyName="SOFTWARE\\Digital River\\SoftwarePassport\\"+strCo+"\\"+strProd+"\\"+strPostUpg;
            string url=null;
            RegistryKey key=Registry.CurrentUser.OpenSubKey(strKeyName);
            if (key!=null)
            {
                object oVal=key.GetValue("BuyURL");
                if (oVal!=null)
                {
                    url=oVal.ToString();
                    if (url.Length>1)
                        WriteURL(url);
                }
            }
            // Only a missing value skips this, so a one-character or empty URL is still copied
            // even though no shortcut was written; an existing machine key is left as is.
            if (url!=null)
            {
                key=Registry.LocalMachine.OpenSubKey(strKeyName);
                if (key==null)
                {
                    key=Registry.LocalMachine.CreateSubKey(strKeyName);
                    key.SetValue("BuyURL",url);
                }
            }
		}

        static void WriteURL(string url)
        {
            string path=System.IO.Path.Combine(Application.StartupPath,"Buy.url");
            // Any existing Buy.url is overwritten with this minimal shortcut format.
            System.IO.File.WriteAllText(path,"[InternetShortcut]\r\nURL="+url+"\r\n");
        }
	}
}
