/*
 * Buffers a shell channel's input stream and decodes protocol values from it. Every reader call
 * goes through ReadExactly, which serves bytes from the shared buffer and refills it only when the
 * buffer is drained, so record types, integers and strings must be read in exactly the order the
 * sender wrote them.
 */
using System;
using System.IO;
using System.Text;

internal class DravidorStreamReader
{
	private readonly ShellChannel channel;
	private int readPos,dataLength;
	private byte[] buffer;
	public DravidorStreamReader(ShellChannel input,int bufferSize=65536)
	{
		buffer=new byte[bufferSize];
		channel=input;
	}

	/// <summary>
	/// Fills the first count bytes of data, refilling the buffer as often as needed. A read that
	/// returns zero or less means the stream ended in the middle of a value, which raises
	/// ProtocolException.
	/// </summary>
	public void ReadExactly(byte[] data,int count)
	{
		int o=0;
		while(true)
		{
			while(readPos<dataLength && count>0)
			{
				data[o++]=buffer[readPos++];
				count--;
			}
			if (count==0)//Got everything, no need to read more from the stream
				break;
			readPos=0;
			dataLength=channel.InputStream.Read(buffer,0,buffer.Length);
			if (dataLength<=0)
				throw new RemoteFileSet.RemoteFileSetReader.ProtocolException("DravidorSync stream ended unexpectedly");
		}
	}

	public SyncRecordType ReadRecordType()
	{
		byte[] opCode=new byte[1];
		ReadExactly(opCode,1);
		return (SyncRecordType)opCode[0];
	}
	public int ReadInt()
	{
		byte[] buf=new byte[4];
		ReadExactly(buf,4);
		return BitConverter.ToInt32(buf,0);
	}
	public long ReadLong()
	{
		byte[] buf=new byte[8];
		ReadExactly(buf,8);
		return BitConverter.ToInt64(buf,0);
	}
	public string ReadString()
	{
		int length=ReadInt();
		if (length<0)
			throw new RemoteFileSet.RemoteFileSetReader.ProtocolException("Invalid string length: "+length);
		// A string longer than the buffer is copied through a buffer-sized chunk into a
		// MemoryStream. GetBuffer may return more bytes than were written, so the decode is
		// bounded by data.Length.
		if (length<=buffer.Length)
		{
			var str=new byte[length];
			ReadExactly(str,str.Length);
			return Encoding.UTF8.GetString(str);
		}
		//Long strings are assembled as their data arrives
		var chunk=new byte[buffer.Length];
		using (var data=new MemoryStream())
		{
			while (length>0)
			{
				int count=Math.Min(length,chunk.Length);
				ReadExactly(chunk,count);
				data.Write(chunk,0,count);
				length-=count;
			}
			return Encoding.UTF8.GetString(data.GetBuffer(),0,(int)data.Length);
		}
	}
}
