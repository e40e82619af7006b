<%@ WebService Language="C#" Class="Lines" %>
using System.Web.Services;

[WebService(Namespace = "http://example.org/dimebridge/")]
public class Lines : WebService
{
	/// <summary>
	/// count lines of text: its size follows count
	/// </summary>
	[WebMethod]
	public string[] GetLines(int count)
	{
		string[] lines = new string[count];
		for (int i = 0; i < count; i++)
			lines[i] = "Line " + (i + 1);
		return lines;
	}
}
