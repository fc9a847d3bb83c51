<%@ WebService Language="C#" Class="Echo" %>
using System.Web.Services;

public class Echo : WebService
{
	[WebMethod]
	public string Say(string text)
	{
		return text;
	}
}
