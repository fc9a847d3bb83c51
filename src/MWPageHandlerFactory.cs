/*
 * Gets a page's compiled type by invoking the internal CompileAndGetParserCacheItem found on
 * PageParser's base type, then reading the private type field of the cache item it returns. If
 * either member can't be looked up, or the call fails with an access or argument exception, it
 * falls back to the public GetCompiledPageInstance and takes the type of the created page.
 */
using System;
using System.Web;
using System.Web.UI;

//
// This is our custom page handler factory, that's really hacked
// heavily, yet unsupported yet.
//
internal class MWPageHandlerFactory : MWHandlerFactory
{
	public override Type GetType(HttpContext context, string url, string path)
	{
		PageParser parser = new PageParser();
		Type cacheType = null;
		System.Reflection.MethodInfo compileAndGetParserCacheItem = null;
		System.Reflection.FieldInfo typeField = null;
		object cache = null;

		try
		{
			compileAndGetParserCacheItem = parser.GetType().BaseType.GetMethod("CompileAndGetParserCacheItem", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
			cacheType = parser.GetType().Assembly.GetType("System.Web.UI.ParserCacheItem");
			typeField = cacheType.GetField("type", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
		}
		catch
		{
			typeField = null;
		}

		try
		{
			if((compileAndGetParserCacheItem != null) && (typeField != null))
			{
				cache = compileAndGetParserCacheItem.Invoke(parser, new object[] {url,path,context});
				return (Type)typeField.GetValue(cache);
			}
		}
		catch(System.FieldAccessException)
		{
		}
		catch(System.MemberAccessException)
		{
		}
		catch(System.ArgumentException)
		{
		}

		return PageParser.GetCompiledPageInstance(url,path,context).GetType();
	}
}
