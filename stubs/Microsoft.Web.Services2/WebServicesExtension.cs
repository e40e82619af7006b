// Stand-in for WSE 2.0 (Microsoft.Web.Services2), which no package registry serves: the
// members that WelvaLix.SoapExtensionUtil calls and the DIME response work behind them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Web;
using System.Web.Services.Protocols;
using Microsoft.Web.Services2.Dime;

namespace Microsoft.Web.Services2
{
	/// <summary>
	/// Registered in soapExtensionTypes (group High, closest to the wire), it gives each request
	/// a response context, and writes the response as a DIME message when that context holds
	/// attachments.
	/// </summary>
	public class WebServicesExtension : SoapExtension
	{
		private const string EnvelopeType = "http://schemas.xmlsoap.org/soap/envelope/";

		private Stream _wireStream = null;
		private MemoryStream _bufferStream = null;

		public override object GetInitializer(LogicalMethodInfo methodInfo, SoapExtensionAttribute attribute)
		{
			return null;
		}

		public override object GetInitializer(Type serviceType)
		{
			return null;
		}

		public override void Initialize(object initializer)
		{
		}

		public override Stream ChainStream(Stream stream)
		{
			_wireStream = stream;
			_bufferStream = new MemoryStream();
			return _bufferStream;
		}

		public override void ProcessMessage(SoapMessage message)
		{
			if (message.Stage == SoapMessageStage.BeforeDeserialize)
			{
				if (message is SoapServerMessage)
					HttpContext.Current.Items[typeof(ResponseSoapContext)] = new ResponseSoapContext();
				_wireStream.CopyTo(_bufferStream);
				_bufferStream.Position = 0;
			}
			else if (message.Stage == SoapMessageStage.AfterSerialize)
			{
				ResponseSoapContext context = message is SoapServerMessage ? ResponseSoapContext.Current : null;
				_bufferStream.Position = 0;
				if (context == null || context.Attachments.Count == 0)
				{
					_bufferStream.CopyTo(_wireStream);
					return;
				}

				HttpContext.Current.Response.ContentType = "application/dime";
				DimeWriter writer = new DimeWriter(_wireStream);
				writer.WriteRecord(EnvelopeType, TypeFormat.Uri, _bufferStream, false);
				for (int i = 0; i < context.Attachments.Count; i++)
				{
					DimeAttachment attachment = context.Attachments[i];
					writer.WriteRecord(attachment.ContentType, attachment.TypeFormat, attachment.Stream,
						i == context.Attachments.Count - 1);
				}
			}
		}
	}

	public class ResponseSoapContext
	{
		private List<DimeAttachment> _attachments = new List<DimeAttachment>();

		/// <summary>
		/// The context of the response to the current request, or null outside a request
		/// that WebServicesExtension handles
		/// </summary>
		public static ResponseSoapContext Current
		{
			get
			{
				HttpContext http = HttpContext.Current;
				return http == null ? null : http.Items[typeof(ResponseSoapContext)] as ResponseSoapContext;
			}
		}

		public List<DimeAttachment> Attachments
		{
			get { return _attachments; }
		}
	}

	/// <summary>
	/// SOAP client that reads a DIME response: the first record is the envelope, the others
	/// become ResponseSoapContext.Attachments.
	/// </summary>
	public class WebServicesClientProtocol : SoapHttpClientProtocol
	{
		private ResponseSoapContext _responseSoapContext = null;

		public ResponseSoapContext ResponseSoapContext
		{
			get { return _responseSoapContext; }
		}

		protected override WebResponse GetWebResponse(WebRequest request)
		{
			_responseSoapContext = new ResponseSoapContext();
			WebResponse response = base.GetWebResponse(request);
			if (response.ContentType != "application/dime")
				return response;

			DimeReader reader = new DimeReader(response.GetResponseStream());
			Stream envelope = reader.ReadRecord().BodyStream;
			while (reader.CanRead)
				_responseSoapContext.Attachments.Add(reader.ReadRecord());
			response.Close();
			return new EnvelopeResponse(envelope);
		}

		private class EnvelopeResponse : WebResponse
		{
			private Stream _envelope;
			private WebHeaderCollection _headers = new WebHeaderCollection();

			public EnvelopeResponse(Stream envelope)
			{
				_envelope = envelope;
			}

			public override string ContentType
			{
				get { return "text/xml; charset=utf-8"; }
			}

			public override WebHeaderCollection Headers
			{
				get { return _headers; }
			}

			public override Stream GetResponseStream()
			{
				return _envelope;
			}

			public override void Close()
			{
				_envelope.Close();
			}
		}
	}
}
