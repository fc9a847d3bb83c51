using System;
using System.Web;

//
// This is our custom user control handler factory, that's really hacked
// heavily, yet unsupported yet.
//
internal class MWControlHandlerFactory : MWHandlerFactory
{
	public override Type GetType(HttpContext context, string url, string path)
	{
		System.Web.UI.Page page = new System.Web.UI.Page();
		Type urlPathType = null, userControlParserType = null;
		System.Reflection.MethodInfo combine = null;
		System.Reflection.MethodInfo getCompiledUserControlType = null;

		try
		{
			// These internal ASP.NET members may not exist or be reachable; any failure leaves the
			// methods null and falls back to LoadControl.
			urlPathType = page.GetType().Assembly.GetType("System.Web.Util.UrlPath");
			combine = urlPathType.GetMethod("Combine", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);

			userControlParserType = page.GetType().Assembly.GetType("System.Web.UI.UserControlParser");
			getCompiledUserControlType = userControlParserType.GetMethod("GetCompiledUserControlType", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
		}
		catch
		{
			getCompiledUserControlType = null;
		}

		try
		{
			// Both members are needed, since the combined path is the input to the parser call.
			if((combine != null) && (getCompiledUserControlType != null))
			{
				// Here's the call we'd be making normally from LoadControl:
				//   path = UrlPath.Combine(TemplateSourceDirectory, filename);
				//   object ucInstance = UserControlParser.GetCompiledUserControlInstance(path, context);
				path = (string)combine.Invoke(null, new object[] { page.TemplateSourceDirectory, url});

				// Instead, ask for the type directly from the parser (we'd rather
				// each use a fresh instance of the Page than have the reuse in
				// this case, as it's complicated to redirect the output at this
				// point from the outer Page).
				return (Type)getCompiledUserControlType.Invoke(null,new object[] { path, null, context});
			}
		}
		catch(System.MethodAccessException)
		{
		}
		catch(System.ArgumentException)
		{
		}

		// LoadControl builds a full control instance just to read its type.
		return page.LoadControl(url).GetType();
	}
}
