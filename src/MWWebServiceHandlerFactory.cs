/*
 * Compiles web service files to their types and, once per AppDomain, locates the WSDL help page
 * named by wsdlHelpGenerator's href in the app's web.config, else machine.config, compiles it and
 * records it through MapUrlToType. The flag is set only after a page is recorded, so a failed
 * lookup is retried on the next request.
 */
using System;
using System.Web;
using System.Web.UI;
using System.IO;
using System.Xml;
using Microsoft.Win32;


internal class MWWebServiceHandlerFactory : MWHandlerFactory
{
	/// <summary>
	/// Static and unlocked, so it is shared by every instance and thread.
	/// </summary>
	static bool wsdlHelpPageResolved = false;

	public override Type GetType(HttpContext context, string url, string path)
	{
		ResolveWsdlHelpPage(context); 
		return WebServiceParser.GetCompiledType(url, context);
	}
		
	private void ResolveWsdlHelpPage (HttpContext context)
	{
		if (!wsdlHelpPageResolved) {
			string webConfig = Path.Combine (HttpRuntime.AppDomainAppPath, "web.config");
			if (File.Exists (webConfig))
			{
				ResolveWsdlHelpFromWebConfig (context, webConfig);
			}
			if (!wsdlHelpPageResolved)
			{
				ResolveWsdlHelpFromMachineConfig (context);
			}
		}
		
	}
		
	private string ResolveWsdlHelpPagePath (string file)
	{
		XmlDocument doc = new XmlDocument ();
		// A null resolver keeps Load from fetching external DTDs or entities.
		doc.XmlResolver = null;
		doc.Load(file);
		
		// Null for a missing element or href means no help page is configured there.
		XmlNode helpGenerator = doc.SelectSingleNode ("configuration/system.web/webServices/wsdlHelpGenerator");
		if (helpGenerator == null)
		{
			return null;
		}
		
		XmlNode href = helpGenerator.Attributes.GetNamedItem ("href");
		if (href == null)
		{
			return null;
		}
		return href.Value;
	}

	private void ResolveWsdlHelpFromMachineConfig(HttpContext context)
	{
		string wsdlpath = null;
		string fname = ResolveWsdlHelpPagePath (
		   Path.Combine(HttpRuntime.MachineConfigurationDirectory, 
		   "machine.config"));
		if (fname == null)
		{
			return;
		}
		
		// Machine.config's href is tried under the registry base directory first, then under the
		// configuration directory without checking it exists.
		string basedir = GetBaseDir ();
		string tryPath = Path.Combine (basedir, fname);
		if (File.Exists (tryPath))
		{
			wsdlpath = tryPath;
		}
		else
		{
			wsdlpath = Path.Combine (HttpRuntime.MachineConfigurationDirectory, fname);
		}
		// The page maps to a root path of just its file name, e.g. "/help.aspx"; makeRelative is
		// false so nothing is stripped.
		string vpath = "/" + Path.GetFileName (wsdlpath);
		Type helpPageType = PageParser.GetCompiledPageInstance (vpath, wsdlpath, context).GetType();
		MapUrlToType (helpPageType, context, vpath, false);
		wsdlHelpPageResolved = true;
	}


	private void ResolveWsdlHelpFromWebConfig (HttpContext context, string file)
	{
		string wsdlpath = null;
		string fname = ResolveWsdlHelpPagePath (file);
			
		if (fname == null)
		{
			return;
		}
		
		// Forward slashes become backslashes before joining with the app root; a missing file
		// falls through to machine.config.
		string tryPath = Path.Combine(HttpRuntime.AppDomainAppPath, 
			fname.Replace ('/','\\'));
		if (File.Exists (tryPath)) 
		{
			wsdlpath = tryPath;
		}
		else
		{
			return;
		}
		
		string vpath = "/" + Path.GetFileName (wsdlpath);
		Type helpPageType = PageParser.GetCompiledPageInstance (vpath, wsdlpath, context).GetType();
		MapUrlToType (helpPageType, context, vpath, false);
		wsdlHelpPageResolved = true;
	}
	//
	// We used the registry and not Environment.GetFolderPath (SpecialFolder.ProgramFiles)
	// since we are running on linux and Environment.GetFolderPath cannot be used.
	// Also, we shouldnt be checking install dirs of the compiler to know where the default
	// GH dir is since the user may have changed it after install.
	//
	private static string GetBaseDir()
	{
		// An empty or absent value throws; otherwise a trailing backslash is ensured, so C:\Tools
		// becomes C:\Tools\.
		string baseDir = (string)GetGHRegKey().GetValue("basedir");
		if(baseDir == null || baseDir == "")
		{
			throw new Exception("basedir registry key not found");
		}
		if (!baseDir.EndsWith(@"\"))
		{
			baseDir = baseDir + @"\";
		}
		return baseDir;
	}
        static RegistryKey GetGHRegKey()
        {
            RegistryKey base_key = Registry.LocalMachine.OpenSubKey("Software").OpenSubKey("Daltedor").OpenSubKey("Visual MainWin");
            string[] subkeys = base_key.GetSubKeyNames();
            // Sorting and scanning backwards picks the last subkey starting with a digit by
            // string order, not numeric order.
            Array.Sort(subkeys);
            for (int i = subkeys.Length - 1; i >= 0; --i)
            {
                if (subkeys[i][0] >= '0' && subkeys[i][0] <= '9')
                {
                    base_key = base_key.OpenSubKey(subkeys[i]);
                    break;
                }
            }
            // With no digit-led subkey, the parent key itself is returned.
            return base_key;
        }

}
