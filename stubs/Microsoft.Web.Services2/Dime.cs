// Stand-in for WSE 2.0 (Microsoft.Web.Services2.Dime), which no package registry serves:
// the DIME records that WelvaLix.SoapExtensionUtil and this stand-in use, written and read
// for real (version 1, big-endian, unchunked; OPTIONS, ID, TYPE and DATA padded to 4 bytes).
using System;
using System.IO;
using System.Text;

namespace Microsoft.Web.Services2.Dime
{
	/// <summary>
	/// TYPE_T of a DIME record
	/// </summary>
	public enum TypeFormat
	{
		MediaType = 1,
		Uri = 2
	}

	public class DimeAttachment
	{
		private string _contentType;
		private TypeFormat _typeFormat;
		private Stream _stream;

		public DimeAttachment(string type, TypeFormat format, Stream stream)
		{
			_contentType = type;
			_typeFormat = format;
			_stream = stream;
		}

		public string ContentType
		{
			get { return _contentType; }
		}

		public TypeFormat TypeFormat
		{
			get { return _typeFormat; }
		}

		public Stream Stream
		{
			get { return _stream; }
		}
	}

	/// <summary>
	/// A record read from a DIME message, which can be handed on as an attachment
	/// </summary>
	public class DimeRecord : DimeAttachment
	{
		internal DimeRecord(string type, TypeFormat format, Stream body) : base(type, format, body)
		{
		}

		public string Type
		{
			get { return ContentType; }
		}

		public long ContentLength
		{
			get { return Stream.Length; }
		}

		public Stream BodyStream
		{
			get { return Stream; }
		}
	}

	public class DimeWriter
	{
		private Stream _stream;
		private bool _first = true;

		public DimeWriter(Stream stream)
		{
			_stream = stream;
		}

		/// <summary>
		/// Write the whole body, from its start, as one record; the first record written gets MB
		/// </summary>
		public void WriteRecord(string type, TypeFormat format, Stream body, bool last)
		{
			byte[] typeBytes = Encoding.UTF8.GetBytes(type);
			byte[] header = new byte[12];
			header[0] = (byte)(0x08 | (_first ? 0x04 : 0) | (last ? 0x02 : 0));
			header[1] = (byte)((int)format << 4);
			header[6] = (byte)(typeBytes.Length >> 8);
			header[7] = (byte)typeBytes.Length;
			for (int i = 0; i < 4; i++)
				header[8 + i] = (byte)(body.Length >> (24 - 8 * i));

			_stream.Write(header, 0, header.Length);
			_stream.Write(typeBytes, 0, typeBytes.Length);
			WritePadding(typeBytes.Length);
			body.Position = 0;
			body.CopyTo(_stream);
			WritePadding(body.Length);
			_first = false;
		}

		private void WritePadding(long length)
		{
			_stream.Write(new byte[3], 0, (int)((4 - length % 4) % 4));
		}
	}

	public class DimeReader
	{
		private Stream _stream;
		private bool _lastRead = false;

		public DimeReader(Stream stream)
		{
			_stream = stream;
		}

		/// <summary>
		/// False once the record flagged ME has been read
		/// </summary>
		public bool CanRead
		{
			get { return !_lastRead; }
		}

		public DimeRecord ReadRecord()
		{
			byte[] header = Read(12);
			if ((header[0] & 0xF9) != 0x08)
				throw new NotSupportedException("Not an unchunked DIME version 1 record.");
			_lastRead = (header[0] & 0x02) != 0;

			Read(Padded(header[2] << 8 | header[3]));
			Read(Padded(header[4] << 8 | header[5]));
			int typeLength = header[6] << 8 | header[7];
			string type = Encoding.UTF8.GetString(Read(Padded(typeLength)), 0, typeLength);
			int dataLength = header[8] << 24 | header[9] << 16 | header[10] << 8 | header[11];
			byte[] data = Read(Padded(dataLength));
			return new DimeRecord(type, (TypeFormat)(header[1] >> 4), new MemoryStream(data, 0, dataLength));
		}

		private static int Padded(int length)
		{
			return (length + 3) & ~3;
		}

		private byte[] Read(int count)
		{
			byte[] bytes = new byte[count];
			for (int done = 0, read; done < count; done += read)
			{
				read = _stream.Read(bytes, done, count - done);
				if (read == 0)
					throw new EndOfStreamException("The DIME message ends inside a record.");
			}
			return bytes;
		}
	}
}
