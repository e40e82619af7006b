using System;
using System.Collections;
using System.Reflection;
using System.IO;
using System.Text;
using System.Xml;
using System.Runtime.Serialization;
using System.Web.Services;
using System.Web.Services.Protocols; 
using Microsoft.Web.Services2;
using Microsoft.Web.Services2.Dime;

namespace WelvaLix.SoapExtensionUtil
{
	public class DimeBridgeDefaults
	{
		public const string Name = "__DimeBridgeRequest";
		public const bool Enable = true;
		/// <summary>
		/// Measured in bytes of the binary-serialized return value.
		/// </summary>
		public const int SizeThreshold = 5000;
	}

	public class DimeBridgeKeyNames
	{
		public const string Name = "DimeBridge.Name";
		public const string Enable = "DimeBridge.Enable";
        	public const string Threshold = "DimeBridge.SizeThreshold";
	}

	/// <summary>
	///		SoapExtension for WSE2. It detatches the request body/response 
	///		stream sent through SOAP with the DIME format. 
	///		Do restore it in the other side.
	/// </summary>
	public class NopSoapExtension : WebServicesExtension
	{
		#region Private variables

		// Original streams from/to which the SoapExtension needs to write/read 
		private Stream _oldStream = null;
		// New streams used to (de)serialize huge object in this SoapExtension 
		private Stream _newStream = null;

		private object _initializer = null;

		#endregion Private variables

		#region Constructor/Destructor

		/// <summary>
		/// Constructor
		/// </summary>
		public NopSoapExtension()
		{
		}

		/// <summary>
		/// Destructor
		/// </summary>
		~NopSoapExtension()
		{
		}

		#endregion Constructor/Destructor

		#region Public methods

		/// <summary>
		/// Force the parameter to be the attribute itself
		/// </summary>
		/// <param name="methodInfo"></param>
		/// <param name="attribute"></param>
		/// <returns></returns>
		public override object GetInitializer(LogicalMethodInfo methodInfo, SoapExtensionAttribute attribute)
		{
			// Returning the attribute itself lets Initialize receive the DimeBridgeAttribute with
			// its settings.
			return attribute;
		}
		/// <summary>
		/// Configuration by type yields null, so Initialize applies no attribute and the app
		/// settings stay in effect.
		/// </summary>
		public override object GetInitializer(Type serviceType) 
		{
			// default
			return null;
		}

		/// <summary>
		/// Set initializer to supplied info
		/// </summary>
		/// <param name="initializer"></param>
		public override void Initialize(object initializer)
		{
			_initializer = initializer;
		}

		/// <summary>
		/// Replace the original stream with a memory stream, so that the message
		/// can be read and written in a seekable buffer.
		/// </summary>
		/// <param name="stream">the original stream</param>
		/// <returns>stream The replacement (memory) stream</returns>
		public override Stream ChainStream( Stream stream )
		{
			_oldStream = stream; 

			// ASP.NET writes and reads through this seekable buffer. The Copy calls move data
			// between it and the wire stream.
			_newStream = new MemoryStream();
			return _newStream;
		}

		/// <summary>
		///	This method is triggered at each stage of the SOAP message processing.
		/// </summary>
		/// <param name="message"></param>
		public override void ProcessMessage(SoapMessage message)
		{
			try
			{
				switch (message.Stage)
				{
					case SoapMessageStage.BeforeSerialize:
						if (message is SoapServerMessage)
							SoapServerMessageBeforeSerialize(message as SoapServerMessage);
						else if (message is SoapClientMessage)
							SoapClientMessageBeforeSerialize(message as SoapClientMessage);
						break;
					case SoapMessageStage.AfterSerialize:
						// Rewinds the buffer so the serialized message is copied to the wire from
						// its start.
						_newStream.Position = 0;
						if (message is SoapServerMessage)
							SoapServerMessageAfterSerialize(message as SoapServerMessage);
						else if (message is SoapClientMessage)
							SoapClientMessageAfterSerialize(message as SoapClientMessage);
						break;
					case SoapMessageStage.BeforeDeserialize:
						if (message is SoapServerMessage)
							SoapServerMessageBeforeDeserialize(message as SoapServerMessage);
						else if (message is SoapClientMessage)
							SoapClientMessageBeforeDeserialize(message as SoapClientMessage);
						// After the wire content is copied in, the buffer is rewound so the
						// deserializer reads from the start.
						_newStream.Position = 0;
						break;
					case SoapMessageStage.AfterDeserialize:
						_newStream.Position = 0;
						if (message is SoapServerMessage)
							SoapServerMessageAfterDeserialize(message as SoapServerMessage);
						else if (message is SoapClientMessage)
							SoapClientMessageAfterDeserialize(message as SoapClientMessage);
						break;
					default:
						// Only the four stages above are expected. Any other stage ends in the
						// catch below.
						throw new Exception("NopSoapExtension Internal Error - Invalid stage");

				} // switch (message.Stage)
			}
			catch (Exception e)
			{
				System.Diagnostics.Trace.WriteLine(
					string.Format("NopSoapExtension Internal Error at {0}.{1}, error = {2}",
					message.GetType().Name, message.Stage.ToString(), e.Message));
				// On the server the result stays in the SOAP body; the client's caller must not get a null or wrong one
				if (message is SoapClientMessage)
					throw;
			}
		} // ProcessMessage

		public virtual void SoapClientMessageBeforeSerialize(SoapClientMessage message)
		{
		}

		public virtual void SoapClientMessageAfterSerialize(SoapClientMessage message)
		{
			Copy(_newStream, _oldStream);
		}

		public virtual void SoapServerMessageBeforeDeserialize(SoapServerMessage message)
		{
			Copy(_oldStream, _newStream);
		}

		public virtual void SoapServerMessageAfterDeserialize(SoapServerMessage message)
		{
		}

		public virtual void SoapServerMessageBeforeSerialize(SoapServerMessage message)
		{
		}

		public virtual void SoapServerMessageAfterSerialize(SoapServerMessage message)
		{
			Copy(_newStream, _oldStream);
		}

		public virtual void SoapClientMessageBeforeDeserialize(SoapClientMessage message)
		{
			Copy(_oldStream, _newStream);
		}

		public virtual void SoapClientMessageAfterDeserialize(SoapClientMessage message)
		{
		}

		#endregion Public methods

		#region Public properties

		public Stream OldStream
		{
			get { return _oldStream; }
			set { _oldStream = value; }
		}

		public Stream NewStream
		{
			get { return _newStream; }
			set { _newStream = value; }
		}

		public object Initializer
		{
			get { return _initializer; }
			set { _initializer = value; }
		}

		#endregion Public properties

		#region Protected methods

		/////////////////////////////////////////
		//
		//		Utility Methods
		//
		/////////////////////////////////////////

		protected void Copy(Stream from, Stream to)
		{
			TextReader reader = new StreamReader(from);
			TextWriter writer = new StreamWriter(to);
			// WriteLine appends a line break after the copied text. The writer is flushed but not
			// disposed, because disposing it would close the target stream.
			writer.WriteLine(reader.ReadToEnd());
			writer.Flush();
		}
		#endregion Protected methods
	} // NopSoapExtension
	
	public class DimeBridge : NopSoapExtension
	{
		#region Reflection settings
		BindingFlags binding =  BindingFlags.NonPublic | BindingFlags.Instance;
		#endregion Reflection settings

		#region Private variables
		private bool bIsDimeBridgeRequest = false;
		private string strDimeBridgeRequest = DimeBridgeDefaults.Name;
		private bool bDimeBridgeEnable = DimeBridgeDefaults.Enable;
		private int intDimeBridgeSizeThreshold = DimeBridgeDefaults.SizeThreshold;

		private Stream FirstAttachment = null;
		#endregion Private variables

		#region Constructor/Destructor
		public DimeBridge()
		{
			string appDomainConfigInfo = "WebMethod"; 

			// Check if there is any attribute attached 
			if (Initializer is DimeBridgeAttribute)
			{
				DimeBridgeAttribute attr = Initializer as DimeBridgeAttribute;
				strDimeBridgeRequest = attr.Name;
				bDimeBridgeEnable = attr.Enable;
				intDimeBridgeSizeThreshold = attr.SizeThreshold;
			}
			else
			{ 
				object value;
				
				// Each app setting is applied only when present; otherwise the DimeBridgeDefaults
				// value remains. Convert throws on a malformed value.
				value = System.Configuration.ConfigurationSettings.AppSettings[DimeBridgeKeyNames.Name];
				if (value != null)
					strDimeBridgeRequest = System.Convert.ToString(value);

				value = System.Configuration.ConfigurationSettings.AppSettings[DimeBridgeKeyNames.Enable];
				if (value != null)
					bDimeBridgeEnable = System.Convert.ToBoolean(value);

				value = System.Configuration.ConfigurationSettings.AppSettings[DimeBridgeKeyNames.Threshold];
				if (value != null)
					intDimeBridgeSizeThreshold = System.Convert.ToInt32(value);

				appDomainConfigInfo = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;

			} // if-else

			System.Diagnostics.Trace.WriteLine(
				string.Format(
				"DimeBridge ctor at {0}: Enable = {1}, Name = {2}, Threshold = {3}bytes",
					appDomainConfigInfo, bDimeBridgeEnable,
					strDimeBridgeRequest, intDimeBridgeSizeThreshold));
		} // ctor
		#endregion Constructor/Destructor

		#region Overriding methods

		/// <summary>
		/// Apply the settings of an attached DimeBridgeAttribute
		/// </summary>
		/// <param name="initializer"></param>
		public override void Initialize(object initializer)
		{
			// Attribute values replace whatever the constructor read from app settings.
			base.Initialize(initializer);
			if (initializer is DimeBridgeAttribute)
			{
				DimeBridgeAttribute attr = initializer as DimeBridgeAttribute;
				strDimeBridgeRequest = attr.Name;
				bDimeBridgeEnable = attr.Enable;
				intDimeBridgeSizeThreshold = attr.SizeThreshold;
			}
		} // Initialize

		/// <summary>
		/// Add a DimeBridgeRequest SOAP header with a dummy element on client
		/// </summary>
		/// <param name="message"></param>
		public override void SoapClientMessageBeforeSerialize(SoapClientMessage message)
		{
			// If the method return void, we dont need anything
			if (bDimeBridgeEnable && !message.MethodInfo.IsVoid && !message.MethodInfo.ReturnType.IsValueType)
			{
				SoapUnknownHeader dimeBridgeHeader = new SoapUnknownHeader();
				dimeBridgeHeader.Element = new XmlDocument().CreateElement(strDimeBridgeRequest);
				message.Headers.Add(dimeBridgeHeader);

				System.Diagnostics.Trace.WriteLine(
					string.Format(
					"DimeBridge.SoapClientMessageBeforeSerialize  - DimeBridgeRequest for ReturnType={0}",
					message.MethodInfo.ReturnType.ToString()));
			} // if
		} // SoapClientMessageBeforeSerialize

		/// <summary>
		/// Detect the DIME bridge request
		/// </summary>
		/// <param name="message"></param>
		public override void SoapServerMessageAfterDeserialize(SoapServerMessage message)
		{
			// Reset per message so a flag from an earlier request cannot carry over.
			bIsDimeBridgeRequest = false;
			foreach (SoapHeader header in message.Headers)
			{
				// The header is matched by element name alone, so client and server must be
				// configured with the same Name.
				if (header is SoapUnknownHeader && (header as SoapUnknownHeader).Element.Name == strDimeBridgeRequest)
				{
					bIsDimeBridgeRequest = true;
					break;
				} // if
			} // foreach
		} // SoapServerMessageAfterDeserialize

		/// <summary>
		/// Attach the object to the response
		/// </summary>
		/// <param name="message"></param>
		public override void SoapServerMessageBeforeSerialize(SoapServerMessage message)
		{

			// Nothing is attached unless the client asked for it through the header. It is also
			// skipped when the method has already put its own attachments on the response, since
			// the client accepts exactly one.
			if (!bDimeBridgeEnable || !bIsDimeBridgeRequest || message.MethodInfo.IsVoid
				|| ResponseSoapContext.Current == null || ResponseSoapContext.Current.Attachments.Count != 0)
				return;

			// Reads the private field parameterValues declared on the base type of the message.
			// Slot 0 holds the web method's return value, and this slot is what gets serialized
			// into the SOAP body.
			object[] parameterValues = message.GetType().BaseType.GetField("parameterValues", binding).GetValue(message) as object[];
			object returnObj = parameterValues != null && parameterValues.Length > 0 ? parameterValues[0] : null;
			if (returnObj == null)
				return;
			// Strings are reference types, but they are left in the body. This matches the client,
			// which requests the bridge only for non-void reference-type returns.
			if (returnObj.GetType().IsValueType || returnObj is string)
				return;

			IFormatter formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
			MemoryStream ms = new MemoryStream();
			formatter.Serialize(ms, returnObj);
		
			// Only strictly larger results are attached. With the default of 5000, a 5000-byte
			// serialization stays in the body and a 5001-byte one is attached.
			if(ms.Length > intDimeBridgeSizeThreshold)
			{
				DimeAttachment att = new DimeAttachment("image/object", TypeFormat.MediaType, ms);
				ResponseSoapContext.Current.Attachments.Add(att);

				// Clearing the return slot keeps the object out of the SOAP body, so it travels
				// only as the DIME attachment. The client relies on this: it fills slot 0 from the
				// attachment only when slot 0 is null.
				parameterValues[0] = null;

				System.Diagnostics.Trace.WriteLine(
					string.Format(
					"DimeBridge.SoapServerMessageBeforeSerialize  - Attaching '{0}' [size={1}]",
					returnObj.GetType().FullName, ms.Length));
			}
			else
			{
				System.Diagnostics.Trace.WriteLine(
					string.Format(
					"DimeBridge.SoapServerMessageBeforeSerialize  - No attaching, the object size is under the threshold [{0} < {1}]",
					ms.Length, intDimeBridgeSizeThreshold));
				ms.Close();
				ms = null;
			}
		} // SoapServerMessageBeforeSerialize

		/// <summary>
		/// Do Dime detaching
		/// </summary>
		/// <param name="message"></param>
		public override void SoapClientMessageBeforeDeserialize(SoapClientMessage message)
		{
			// Reset so a stale attachment from an earlier response is never deserialized.
			FirstAttachment = null;
			// If this is not DIME message, do the default behavior. Second condition is for the WSE2
			// response SoapContext, the runtime is taking care of the DIME detaching.
			if (message.ContentType != "application/dime" ||  (message.Client is WebServicesClientProtocol && (message.Client as WebServicesClientProtocol).ResponseSoapContext != null))
			{
				base.SoapClientMessageBeforeDeserialize(message);
				return;
			}
			// With this condition, the ASP.NET still detatches the stream before it passes to
			// this SoapExtension.
			if (OldStream.CanSeek)
				throw new Exception("The DimeBridge is not configured close to the wire.");


			// The wire stream is forward only and has no usable Length. The private field
			// m_ReadBytes is taken as the number of bytes to buffer.
			object memLength = OldStream.GetType().GetField("m_ReadBytes", binding).GetValue(OldStream);

			// HttpWebStream is forward only and cannot seek.  So, we have to gobble it all and
			// give the DIME reader a new Stream.
			using (BinaryReader br = new BinaryReader (OldStream, Encoding.UTF8))
			{
				MemoryStream newMs = new MemoryStream(br.ReadBytes(Convert.ToInt32(memLength)));
				DimeReader reader = new DimeReader(newMs);
				
				if(reader.CanRead)
				{
					// The first record is coming from the OldStream (Client Side)
					Copy(reader.ReadRecord().BodyStream, NewStream);
					DimeRecord record = reader.ReadRecord();
					if (record.Type == "image/object")
					{
						FirstAttachment = record.BodyStream;
						message.ContentType = "text/xml; image/object";

						System.Diagnostics.Trace.WriteLine(
							string.Format(
							"DimeBridge.SoapClientMessageBeforeDeserialize- Detaching DimeRecord stream [length={0}]",
							record.ContentLength));
					}
					else
						throw new Exception("DimeBridge Internal Error - wrong attachment type.");
				}
			}
		} // SoapClientMessageBeforeDeserialize

		/// <summary>
		/// Retrieve the result from FirstAttachment
		/// </summary>
		/// <param name="message"></param>
		public override void SoapClientMessageAfterDeserialize(SoapClientMessage message)
		{
			// If the method return void, we dont need anything
			if (message.MethodInfo.IsVoid)
				return;

			if(message.Client is WebServicesClientProtocol && (message.Client as WebServicesClientProtocol).ResponseSoapContext != null)
			{
				// A WSE response context is used only when it holds exactly one attachment and the
				// DIME reader has not already produced one.
				if ((message.Client as WebServicesClientProtocol).ResponseSoapContext.Attachments.Count == 1 && FirstAttachment == null)
				{
					DimeAttachment att = (message.Client as WebServicesClientProtocol).ResponseSoapContext.Attachments[0] as DimeAttachment;
					if(att.ContentType == "image/object")
						FirstAttachment = att.Stream;
					else
						throw new Exception("DimeBridge Internal Error - wrong attachment type.");
				}
			}

			if (FirstAttachment != null)
			{
				// The attachment stream is disposed once the result has been deserialized.
				using(FirstAttachment) 
				{
					object[] parameterValues = message.GetType().BaseType.GetField("parameterValues", binding).GetValue(message) as object[];
					// A non-null slot means the body itself carried a result. The server never
					// sends both, so this is treated as an error.
					if(parameterValues[0] == null)
					{
						IFormatter formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
						// The binder limits deserialization to the types the declared return type
						// is built from. Any other type named in the attachment makes Deserialize
						// throw.
						formatter.Binder = new DimeBridgeBinder(message.MethodInfo.ReturnType);
						parameterValues[0] = formatter.Deserialize(FirstAttachment);

						System.Diagnostics.Trace.WriteLine(
							string.Format(
							"DimeBridge.SoapClientMessageAfterDeserialize - Object '{0}' has been returned",
							parameterValues[0].ToString()));
					}
					else
						throw new Exception("DimeBridge Internal Error - the parameterValues[0] is not null");

					FirstAttachment = null;
				}
			}

		} // SoapClientMessageAfterDeserialize
		#endregion  Overriding methods
	} // class DimeBridge 

	/// <summary>
	/// Binds only the types that the expected result is made of: the type itself, its base types,
	/// its element type and the types of its serialized fields, followed through. Any other type
	/// in the attachment is refused.
	/// </summary>
	public class DimeBridgeBinder : SerializationBinder
	{
		private Hashtable _allowedTypes = new Hashtable();

		public DimeBridgeBinder(Type expectedType)
		{
			Allow(expectedType);
		}

		private void Allow(Type type)
		{
			// Types are keyed by FullName, and the ContainsKey check stops the recursion on cyclic
			// graphs, such as a type with a field of its own type. BindToType matches on this name
			// alone and ignores the assembly name.
			if (type == null || _allowedTypes.ContainsKey(type.FullName))
				return;
			_allowedTypes[type.FullName] = type;
			Allow(type.BaseType);
			// This is for arrays. GetElementType returns null for other types, which the null
			// check above absorbs.
			Allow(type.GetElementType());
			// GetFields does not return private fields of base types. Those are reached through
			// the separate Allow on BaseType.
			foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
				if (!field.IsNotSerialized)
					Allow(field.FieldType);
		}

		public override Type BindToType(string assemblyName, string typeName)
		{
			Type type = _allowedTypes[typeName] as Type;
			if (type == null)
				throw new SerializationException(
					string.Format("DimeBridge - the attachment holds the unexpected type '{0}'", typeName));
			return type;
		}
	} // class DimeBridgeBinder

	/// <summary>
	/// Attribute attaching the DimeBridge extension to a web method.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method)]
	public class DimeBridgeAttribute : SoapExtensionAttribute
	{
		#region Private variables
		private string strName = DimeBridgeDefaults.Name;
		private bool bEnable = DimeBridgeDefaults.Enable;
		private int intSizeThreshold = DimeBridgeDefaults.SizeThreshold;
		private int priority;
		#endregion Private variables

		#region Overriden properties
		public override Type ExtensionType 
		{  
			get{return typeof(DimeBridge); }
		}

		public override int Priority 
		{ 
			get 
			{ 
				return priority; 
			}
		
			set 
			{ 
				priority = value; 
			}
		}
		#endregion Overriden properties

		#region Public properties
		public bool Enable 
		{
			get
			{ 
				return bEnable;
			}

			set
			{ 
				bEnable = value;
			}
		}

		public string Name 
		{
			get
			{ 
				return strName;
			}

			set
			{ 
				strName = value;
			}
		}

		public int SizeThreshold 
		{
			get
			{ 
				return intSizeThreshold;
			}

			set
			{     
				intSizeThreshold = value;
			}
		}

		#endregion Public properties
    
	}
}
