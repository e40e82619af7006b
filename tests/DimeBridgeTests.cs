/*
 * Runs the example client against the example site, which a host script starts once for the whole
 * class through IClassFixture, and checks where the GetLines result travels. Large results come
 * back as one DIME attachment, smaller ones stay in the SOAP body, and a client attribute can
 * switch the bridge off. A local HttpListener also answers one call with a hand-built DIME
 * message, to check that an attachment not holding the result type makes the call fail.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Services;
using System.Web.Services.Protocols;
using Microsoft.Web.Services2;
using Microsoft.Web.Services2.Dime;
using WelvaLix.SoapExtensionUtil.Example;
using Xunit;

namespace WelvaLix.SoapExtensionUtil.Tests
{
	/// <summary>
	/// The example site, served by example/host.sh on a free loopback port
	/// </summary>
	public class HostFixture : IDisposable
	{
		private Process _host;
		public string Url;

		public HostFixture()
		{
			int port = FreePort();
			string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../example/host.sh");
			_host = Process.Start(new ProcessStartInfo("bash", "\"" + Path.GetFullPath(script) + "\" " + port) { UseShellExecute = false });
			Url = "http://127.0.0.1:" + port + "/Lines.asmx";
			// Polls the site until a call succeeds. The exception filter stops catching after 200
			// failed retries, or once the script process has exited, so the constructor then
			// throws instead of waiting forever.
			for (int attempt = 0; ; attempt++)
			{
				try
				{
					new LinesClient(Url).GetLines(1);
					return;
				}
				catch (Exception) when (attempt < 200 && !_host.HasExited)
				{
					Thread.Sleep(300);
				}
			}
		}

		public static int FreePort()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			// Port 0 lets the system choose a free port. Stopping the listener releases it so the
			// host script, or the HttpListener in the theory, can bind to it.
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		public void Dispose()
		{
			// SIGTERM, so that the script stops both servers
			Process.Start("kill", _host.Id.ToString()).WaitForExit();
			// Waits for the bash process itself, so the next fixture or test run does not start
			// while the servers are still going.
			_host.WaitForExit();
		}
	}

	[WebServiceBinding(Name = "LinesSoap", Namespace = "http://example.org/dimebridge/")]
	public class DisabledLinesClient : WebServicesClientProtocol
	{
		[SoapDocumentMethod("http://example.org/dimebridge/GetLines")]
		[DimeBridge(Name = "ExampleDimeBridgeRequest", Enable = false)]
		public string[] GetLines(int count)
		{
			return (string[])Invoke("GetLines", new object[] { count })[0];
		}
	}

	public class DimeBridgeTests : IClassFixture<HostFixture>
	{
		private HostFixture _site;

		public DimeBridgeTests(HostFixture site)
		{
			_site = site;
		}

		/// <summary>
		/// Requires count of at least 1, since it reads lines[0] and lines[count - 1].
		/// </summary>
		private static void AssertLines(int count, string[] lines)
		{
			Assert.Equal(count, lines.Length);
			Assert.Equal("Line 1", lines[0]);
			Assert.Equal("Line " + count, lines[count - 1]);
		}

		[Fact]
		public void ResultAboveSizeThresholdComesBackThroughOneDimeAttachment()
		{
			LinesClient client = new LinesClient(_site.Url);
			// 5000 lines serialize above the site's threshold, so exactly one attachment is
			// expected.
			AssertLines(5000, client.GetLines(5000));
			Assert.Single(client.ResponseSoapContext.Attachments);
		}

		[Fact]
		public void ResultUnderConfiguredSizeThresholdStaysInSoapBody()
		{
			LinesClient client = new LinesClient(_site.Url);
			string[] lines = client.GetLines(600);
			AssertLines(600, lines);
			Assert.Empty(client.ResponseSoapContext.Attachments);

			// above the default 5000 bytes, under the site's 20000
			MemoryStream serialized = new MemoryStream();
			new BinaryFormatter().Serialize(serialized, lines);
			Assert.InRange(serialized.Length, 5001, 20000);
		}

		[Fact]
		public void ClientAttributeDisablingDimeBridgeGetsLargeResultInSoapBody()
		{
			// Same call and size as the attachment test, but with Enable = false on the attribute,
			// so the body must carry the whole result.
			DisabledLinesClient client = new DisabledLinesClient { Url = _site.Url };
			AssertLines(5000, client.GetLines(5000));
			Assert.Empty(client.ResponseSoapContext.Attachments);
		}

		/// <summary>
		/// A server answers with an emptied result and an attachment that does not hold a string[]
		/// </summary>
		[Theory]
		[InlineData("image/object", "unexpected type")]
		[InlineData("image/png", "wrong attachment type")]
		public async Task AttachmentNotHoldingTheResultTypeFailsTheCall(string attachmentType, string error)
		{
			string url = "http://127.0.0.1:" + HostFixture.FreePort() + "/";
			HttpListener server = new HttpListener();
			server.Prefixes.Add(url);
			server.Start();
			Task answer = Task.Run(() =>
			{
				// GetContext blocks until the client connects; this task serves that single
				// request only.
				HttpListenerResponse response = server.GetContext().Response;
				response.ContentType = "application/dime";
				// The envelope's GetLinesResponse is empty, so the result can only come from the
				// attachment.
				MemoryStream envelope = new MemoryStream(Encoding.UTF8.GetBytes(
					"<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\">"
					+ "<soap:Body><GetLinesResponse xmlns=\"http://example.org/dimebridge/\" /></soap:Body></soap:Envelope>"));
				MemoryStream result = new MemoryStream();
				// Serializes a List<string> rather than a string[], and labels it with the
				// theory's media type. Each case therefore expects a different error text in the
				// thrown exception.
				new BinaryFormatter().Serialize(result, new List<string> { "Line 1" });
				DimeWriter writer = new DimeWriter(response.OutputStream);
				writer.WriteRecord("http://schemas.xmlsoap.org/soap/envelope/", TypeFormat.Uri, envelope, false);
				writer.WriteRecord(attachmentType, TypeFormat.MediaType, result, true);
				response.Close();
			});
			try
			{
				Exception e = Assert.ThrowsAny<Exception>(() => new LinesClient(url).GetLines(1));
				Assert.Contains(error, e.Message);
				// Awaiting the server task brings out any exception thrown while it was writing
				// the response.
				await answer;
			}
			finally
			{
				server.Close();
			}
		}
	}
}
