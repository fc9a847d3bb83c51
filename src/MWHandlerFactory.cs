/*
 * Defines the shared flow for handler factories that record compiled files instead of serving
 * them: a subclass's GetType compiles the request, MapUrlToType appends its mapping to
 * assemblies.xml, then GetHandler throws rather than returning a handler.
 */
using System;
using System.Web;
using System.IO;

internal abstract class MWHandlerFactory : IHttpHandlerFactory
{
	public abstract Type GetType(HttpContext context, string url, string path);

	public virtual IHttpHandler GetHandler(HttpContext context,
		string requestType,
		string url,
		string path)
	{
		// Our page factory work is done in GetType.
		Type t = GetType(context, url, path);
		MapUrlToType(t, context, url, true);
		throw new ApplicationException("assemblies.xml");
	}

	public virtual void ReleaseHandler(IHttpHandler handler)
	{
	}

	internal void MapUrlToType(Type type, HttpContext context, string url, bool makeRelative)
	{
		// With makeRelative, the lowercased url loses the app's virtual path prefix: for "/app"
		// (length 4), "/App/Sub\X.aspx" becomes "/sub/x.aspx".
		int startPos = 0;
		if(makeRelative)
		{
			startPos = HttpRuntime.AppDomainAppVirtualPath.Length;
		}
		StreamWriter sw = File.AppendText(Path.Combine(HttpRuntime.AppDomainAppPath, "assemblies.xml"));
		sw.Write("<page assembly=\"" + type.Assembly.GetName().Name);
		sw.Write("\" url=\"" + url.ToLower().Substring(startPos).Replace('\\', '/'));
		sw.Write("\" type=\"" + type.AssemblyQualifiedName);
		sw.Write("\" global=\"" + context.ApplicationInstance.GetType().Assembly.GetName().Name);
		sw.Write("\"/>");
		sw.WriteLine();
		sw.Close();
	}
}
