using System;
using System.Web.Services;
using System.Web.Services.Protocols;
using Microsoft.Web.Services2;

namespace WelvaLix.SoapExtensionUtil.Example
{
	/// <summary>
	/// Proxy of site/Lines.asmx; DimeBridge is switched on by its attribute
	/// </summary>
	[WebServiceBinding(Name = "LinesSoap", Namespace = "http://example.org/dimebridge/")]
	public class LinesClient : WebServicesClientProtocol
	{
		public LinesClient(string url)
		{
			Url = url;
		}

		[SoapDocumentMethod("http://example.org/dimebridge/GetLines")]
		[DimeBridge(Name = "ExampleDimeBridgeRequest")]
		public string[] GetLines(int count)
		{
			return (string[])Invoke("GetLines", new object[] { count })[0];
		}
	}

	public class Program
	{
		/// <summary>
		/// Client.exe URL COUNT: calls GetLines(COUNT) and tells how the result came back
		/// </summary>
		public static void Main(string[] args)
		{
			LinesClient client = new LinesClient(args[0]);
			string[] lines = client.GetLines(int.Parse(args[1]));
			Console.WriteLine("{0} lines, last '{1}'; DIME attachments: {2}", lines.Length,
				lines.Length == 0 ? "" : lines[lines.Length - 1], client.ResponseSoapContext.Attachments.Count);
		}
	}
}
