using System.ComponentModel;
using System.Runtime.CompilerServices;
// unknown: 0 = from server (FE = from remote)
// unknown: 1-2 = from remote (2 = last single packet)
// packet 0 from server 0001 messages unknown2 = 0
// packet 1 from server 0001 messages unknown2 = 2
// 110100000000020000009f0003 00 06 00000000000000000 00000000/00002a27 00002a27 = ivar packet id
// 0802000001020000000503 00 06 00000000000000000 00000000/00003659 00003665 = packet 2 before hello (first/cnt/first response time)/(last = first response time + 1)
// 08030000010300000105ff   00 00 00000000000000300 00000002/00000005             0 = packet completed from server.
// [type - 32bits][size 8-32bits][unknown 8-32bits][first response time 8-32 bits - then time until last response time 32bits ]

// 0 =? request packet. the response needed:
// Server answers packet id in 2 packets, then 'final' packet, no real data:
// 08 02000001 02 00000000 05 / 08 03000001 03 00000000 05
// Data is packet number and one more:
// eg: 04 05 00 00 FF 87 (for request 1283) Packet = 1285 - 2 bytes little endian.
// This looks strange! -> 87 FF -> name of remote -> Control Studio Main Project (it's a UNICODE string)
// 10370100 00 300000360000000100010001000100020000000403 02 01 00 06 00000000000000000 00000000/00000fc4 00000fca
// 10380100 00 300000
// Packet:
// src 00 04
// dest 00 01
// flags 00 00
// csum 00 2e
// 00 04 00 00 00 00 5a 00 
// message type  number (4 or 8)
// request number 2 bytes (message type 4)
// ack = width request number 4 bytes long (message type 8)

namespace Prontonic
{
	/// <summary>
	/// Base packet with the 16-byte header. The layout is big-endian: bytes 0-2 request number, 3
	/// status, 4 repeat count, 5-8 Unknown1, 9-11 first response time, 12 type. After that come
	/// byte 13 Unknown2 and bytes 14-15 size for requests, or bytes 13-15 last response time
	/// otherwise.
	/// </summary>
	public class Packet
	{
		/// <summary>
		/// GetPacketType reads byte 12, and ProntoNet drops anything shorter than this.
		/// </summary>
		public const int HeaderSize = 16;

		public PacketRAW m_RawPacket;
		public bool m_IsRequest = false;
		int m_RequestNr;
		StatusCode m_StatusCode;
		byte m_RepeatCount;
		int   m_Unknown1;
		PacketType m_Type;
		byte m_Unknown2;
		// The number of bytes registered for the repeted command response (RS232 string on extender, pipe name for SyncToy etc)
		// read when outgoing request
		int m_DataSize;
		int m_FirstResponseTime;
		int m_LastResponseTime;
		[CategoryAttribute("Common")]
		public int RequestNr
		{ 
			get 
			{
				return (m_RequestNr);
			}
			set
			{
				m_RequestNr = value;
			}
		}

		[CategoryAttribute("Common")]
		public StatusCode StatusCode
		{ 
			get 
			{
				return (m_StatusCode);
			}
			set
			{
				m_StatusCode = value;
			}
		}

		[CategoryAttribute("Common")]
		public byte RepeatCount
		{ 
			get 
			{
				return (m_RepeatCount);
			}
			set
			{
				m_RepeatCount = value;
			}
		}

		[CategoryAttribute("Common")]
		public int Unknown1
		{ 
			get 
			{
				return (m_Unknown1);
			}
			set
			{
				m_Unknown1 = value;
			}
		}

		[CategoryAttribute("Common")]
		public PacketType Type
		{ 
			get 
			{
				return (m_Type);
			}
			set
			{
				m_Type = value;
			}
		}

		[CategoryAttribute("Common")]
		public byte Unknown2
		{ 
			get 
			{
				return (m_Unknown2);
			}
			set
			{
				m_Unknown2 = value;
			}
		}

		[CategoryAttribute("Common")]
		public int DataSize
		{ 
			get 
			{
				return (m_DataSize);
			}
			set
			{
				m_DataSize = value;
			}
		}

		[CategoryAttribute("Common")]
		public int FirstResponseTime
		{ 
			get 
			{
				return (m_FirstResponseTime);
			}
			set
			{
				m_FirstResponseTime = value;
			}
		}

		[CategoryAttribute("Common")]
		public int LastResponseTime
		{ 
			get 
			{
				return (m_LastResponseTime);
			}
			set
			{
				m_LastResponseTime = value;
			}
		}



		/* Raw packet not parsed */
		public Packet() {}
		public string GetRawString() 
		{
			return m_RawPacket.ToHexString();
		}
		/// <summary>
		/// Reads the header from the current offset, which must be 0. Subclasses call this first
		/// and continue from offset 16.
		/// </summary>
		public virtual void ParsePacket(PacketRAW pr) 
		{
			m_RawPacket = pr;
			m_RequestNr = pr.GetInt3Bytes();
			m_StatusCode = (StatusCode) pr.GetByte();
			if(m_StatusCode == StatusCode.Request) 
			{
				// Only status 0 marks a request, and this flag decides which layout the last three
				// header bytes follow.
				m_IsRequest = true;
			}
			m_RepeatCount = pr.GetByte();
			m_Unknown1 = pr.GetInt();
			m_FirstResponseTime = pr.GetInt3Bytes();
			m_Type = (PacketType)pr.GetByte();
			if(m_IsRequest) 
			{
				m_Unknown2 = pr.GetByte();
				// The stored size is the word minus 4; for example, 0x000E gives 10.
				m_DataSize = pr.GetWord()-4;
			} 
			else 
			{
				m_LastResponseTime = pr.GetInt3Bytes();
			}
		}
		/// <summary>
		/// Requests show Unknown2 and DataSize, while replies show both response times and their
		/// difference.
		/// </summary>
		public virtual string Print() 
		{
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			sb.Append(m_RequestNr);
			sb.Append(" ");
			sb.Append(m_StatusCode.ToString());
			sb.Append(" ");
			sb.Append(m_RepeatCount);
			sb.Append(" ");
			sb.Append(m_Unknown1);
			sb.Append(" ");
			sb.Append(m_Type.ToString());
			sb.Append(" ");
			if(m_IsRequest) 
			{
				sb.Append(m_Unknown2);
				sb.Append(" ");
				sb.Append(m_DataSize);
			} 
			else 
			{
				sb.Append(m_FirstResponseTime);
				sb.Append(" ");
				sb.Append(m_LastResponseTime);
				sb.Append(" (");
				sb.Append(m_LastResponseTime - m_FirstResponseTime);
				sb.Append(")");
			}
			return sb.ToString();
		}
		/// <summary>
		/// Returns the parsed or built buffer, which stays null until ParsePacket or MakeRawPacket
		/// has run.
		/// </summary>
		virtual internal byte[] GetRawPacket() {
			return m_RawPacket.m_Data;
		}
		/// <summary>
		/// Always builds a 16-byte header in the reply layout; Unknown2, DataSize and subclass
		/// fields are not written.
		/// </summary>
		virtual internal void MakeRawPacket() 
		{
			m_RawPacket = new PacketRAW(new byte [HeaderSize]);
			m_RawPacket.SetInt3Bytes(m_RequestNr);
			m_RawPacket.Set((byte)m_StatusCode);
			m_RawPacket.Set(m_RepeatCount);
			m_RawPacket.Set(m_Unknown1);
			m_RawPacket.SetInt3Bytes(m_FirstResponseTime);
			m_RawPacket.Set((byte)m_Type);
			m_RawPacket.SetInt3Bytes(m_LastResponseTime);
		}
	}
	public enum PacketType 
	{
		Completed = 0x00,
		Unknown1 = 0x01,
		Unknown2 = 0x02,
		Hello = 0x30, // Hello from remote
		Failed = 0x31,
		SendIR = 0x40,
		Unknown42 = 0x42, // seen when sending IR command.
		SendRS232 = 0x50,
	}
	// Show Quicklinks			sendcommandset byte[0] == 0x02 [1] == 0x20
	// Sendcommandset	subtype
	// Bit #0
	// µCoder uses Serial
	// Bit #1
	// µCoder uses Serial/IR
	// Bit #2
	// µCoder used power IR?
	// Bit #3
	// Execute SEQ
	// Bit #4
	// Unknown
	// Bit #5
	// Autohrize required?
	// Bit #6
	// Unknown
	// Bit #7
	// Unknown
//   After the initial Hello, it seems like we get those packets every 500 ms from the remote control - saying
// we are there - asking the extender "are you there".. 
//     beg:  Packet 2 / Packet 3 == "empty / random?"
//     1 is ID of request, request size, type = hello (30), project or sync toy name (something like that - the remote extender id?)
//     2 and 3 is ack, last is ok? Contains random request id (1d3b - in this case!)
//     It brings up "hello" dialog in remote if on.. then sendingIR resets it?
//     1 and 2 packets are from the control computer - 3 - is from remote?
//     03 00 04 01  02000000 00000000 5a00 control/remote
//     /******2:2*****/
//     03000001020000000005 control/IR control
//     03000001030000000005 remote/remote
//         
//     3b 1d
//     05 00 00 30 00 
//     0300000101000000003000000000520065006d006f007400650020003100000000
//     0300000102000000003000000000520065006d006f007400650020003100000000
//     0300000103000000003000000000520065006d006f007400650020003100000000
// unknown.. looks like sequence id.. not yet - since this is the "hello" message from remote
public class PacketHello : Packet 
{
	int m_Unknown3; // 30 00 00 00 for hello packet -
	string m_ProjectName;
	public int Unknown3
	{
		get
		{
			return m_Unknown3;
		}
		set
		{
			m_Unknown3 = value;
		}
	}
	public string ProjectName // same thing?? - 
	{
		get 
		{
			return m_ProjectName;
		}
		set
		{
			m_ProjectName = value;
		}
	}

	/// <summary>
	/// Unknown3 sits at bytes 16-19, then the UTF-16 name starts at byte 20.
	/// </summary>
	public override void ParsePacket(PacketRAW pr) 
	{
		base.ParsePacket(pr);
		m_Unknown3 = pr.GetInt();
		m_ProjectName = pr.GetUnicodeString();
	}
	public override string Print() 
	{
		return base.Print() + " | " + m_Unknown3 + " " + m_ProjectName;
	}
}

// received from remote? because we send a packet that makes it fail..
// learning mode command failed?
public class PacketFailed : Packet 
{
	string m_ProjectName;
	public string ProjectName // same thing?? - 
	{
		get 
		{
			return m_ProjectName;
		}
		set
		{
			m_ProjectName = value;
		}
	}

	public override void ParsePacket(PacketRAW pr) 
	{
		base.ParsePacket(pr);
		// The name is a one-byte-per-character string starting at byte 16.
		m_ProjectName = pr.GetString();
	}
	public override string Print() 
	{
		return base.Print() + " | " + m_ProjectName;
	}
}
// repeatcount is sent in -> (divide by 10?)

// Sample:
// 02 00000001 01 0000 0000 5000 010005      1465
// 52 65 6D 6F  74 65 20 30 31 20  
// 50 75 64 64 65 20 00 
// 030000010100000000d800 1005 Pudde 
// 0s 00001100 2c27
// 030000010100000000d800 1005003a0025555055545639000108002504c20037002c
// HS, 2400 baud, sequence 6, Puddevarde
// HS, 2400 baud, sequence 6, Vardagsrum
// 1 = number of repeats for SEQ? Time in msec? (ca 130ms) - increments with 10 (0x10 for first repeat)
//HS00, 2400 Baud, sequence Vardagsrum
//030000010100000000d800110000003a0025555055545639000108002504c20037007000

public class PacketSendRS232 : Packet
{
	int m_OutputPort;
	/* Output port, host controlled serial port number 0-15 */
	public int OutputPort
	{
		get
		{
			return m_OutputPort;
		}
		set
		{
			m_OutputPort = value;
		}
	}
	/* BaudRate #7 = 300baud DIN 2 Relay (5.0-100.0 msec)
	 * #6 = 1200baud .. DIN 3 Sensor (5.0-100.0 msec)
	 * #5 = 2400 baud UNKNWON (5.0-100.0 msec)
	 * #4 = 4800 baud DIN 2 Serial (5.0-100.0 msec)
	 * #3 = 9600 baud Default for network extender (0.3-26.2 sec)  3008.0-12078.0
	 * #2 = 19200 baud DIN3 IR (5.0-100.0 msec)  50.0-1000
	 * #1 = 38400 baud 
	 * #0 = 115200 baud DIN 1IR (50.0-2000.0 msec) 	 500.0-20000 	 
	 */
	int m_BaudRate;
	public int BaudRate
	{
		get
		{
			return m_BaudRate;
		}
		set
		{
			m_BaudRate = value;
		}
	}
	/* 
               number of repeats for REPEAT/Unknown?/Unknown?/Reserved
               00 = not repeat repeat,no 255(FF) times,255(FF) times,Reserved
               01 = not repeat,no repeat,no       1-254 times,     1-255 times,    may be in development
               02 = may be in development,Reserved,Reserved,Reserved
               03 = repeat,repeat,Reserved,Reserved
               C0 = forever send,forever send,forever send,Reserved
  	 */
	int m_FlagField;
	public int FlagField
	{
		get
		{
			return m_FlagField;
		}
		set
		{
			m_FlagField = value;
		}
	}
	/* 
	   flags: ???
	   0x30 75 beg..
       Pause between repeate in 0.5ms
       0x0003 = Long Pauses: 1.5sec (Default for Uisp on Network extender)
       0x0004 = Short Pauses: 4000.0 (6-26.2 sec)
       0x0005 = Very Short Pauses: 255.0 (200.0-10200.0 msec)  
	 */
	int m_RepeateDelay;
    int m_Unknown3;
	public int RepeateDelay
	{
		get
		{
			return m_RepeateDelay;
		}
		set
		{
			m_RepeateDelay = value;
		}
	}
	public int Unknown3
	{
		get
		{
			return m_Unknown3;
		}
		set
		{
			m_Unknown3 = value;
		}
	}
	int m_RS232RepeatCount;
	public int RS232RepeatCount
	{
		get
		{
			return m_RS232RepeatCount;
		}
		set
		{
			m_RS232RepeatCount = value;
		}
	}
	string m_Data;
	public string Data 
	{
		get
		{
			return m_Data;
		}
		set
		{
			m_Data = value;
		}
	}
	/// <summary>
	/// Body after the header: byte 16 holds the port (high nibble) and baud code (low nibble), 17
	/// the flag field, 18-19 the repeat delay, 20-23 Unknown3, 24-27 the repeat count, then the
	/// zero-terminated text from byte 28.
	/// </summary>
	public override void ParsePacket(PacketRAW pr) 
	{
		base.ParsePacket(pr);
		int flags = pr.GetByte();
		// For example, 0x23 gives port 2 and baud code 3.
		m_OutputPort = (flags & 0xF0) >> 4;
		m_BaudRate = flags & 0x0F;
		m_FlagField = pr.GetByte();
		m_RepeateDelay = pr.GetWord(); // repeated time - time is in increments.
		m_Unknown3 = pr.GetInt();
		m_RS232RepeatCount = pr.GetInt();
		// Each byte becomes one char with the same code, so values above 127 land in U+0080 to
		// U+00FF rather than in any code page.
		m_Data = pr.GetString();
	}
        /// 0 = not repeat repeat,no 255(FF) times,255(FF) times,Reserved
        /// 02 = may be in development,Reserved,Reserved,Reserved
        /// 03 = repeat,repeat,Reserved,Reserved
	public override string Print() 
	{
		System.Text.StringBuilder sb = new System.Text.StringBuilder(base.Print());
		sb.Append(" | ");
		sb.Append(m_OutputPort);
		sb.Append(" ");
		sb.Append(m_BaudRate);
		sb.Append(" ");
		sb.Append(m_FlagField);
		sb.Append(" ");
		sb.Append(m_RepeateDelay);
		sb.Append(" ");
		sb.Append(m_Unknown3);
		sb.Append(" ");
		sb.Append(m_RS232RepeatCount);
		sb.Append(" ");
		sb.Append(m_Data);
		return sb.ToString();
	}
}

// pronto 02 0A 00 5A 33 30 30 2C 39 6D FB 30 a fb 
// "a~~Z300,9m~0a~" 0x0d termination..
// 02 0a 00 5a 31 31 35 2c 39 6d fb 30 fb
public class PacketFactory
{
	/// <summary>
	/// Unknown types fall back to the base Packet, which parses only the header.
	/// </summary>
	public static Packet NewPacket(PacketType type) 
	{
		switch(type) 
		{
			case PacketType.Hello: return new PacketHello();
			case PacketType.Failed: return new PacketFailed();
			case PacketType.SendRS232: return new PacketSendRS232();
			default: return new Packet();
		}
	}
}

/// <summary>
/// Cursor over a byte buffer; every Get and Set advances m_Offset. Reads past the end throw
/// IndexOutOfRangeException, which Receive catches.
/// </summary>
public class PacketRAW
{
	public byte []m_Data;
	public int m_Offset;
	public PacketRAW(byte []data) 
	{
		m_Data = data;
		m_Offset = 0;
	}
	public byte GetByte() 
	{
		return m_Data[m_Offset++];
	}
	public int GetWord() 
	{
		// C# evaluates operands left to right, so the first byte read is the high byte; for
		// example, 0x01 0x02 gives 258.
		return (m_Data[m_Offset++] << 8) | m_Data[m_Offset++];
	}
	public int GetInt() 
	{
		// A first byte of 0x80 or more yields a negative int.
		return (m_Data[m_Offset++] << 24) | (m_Data[m_Offset++] << 16) | (m_Data[m_Offset++] << 8) | m_Data[m_Offset++];
	}
	public int GetInt3Bytes() 
	{
		return (m_Data[m_Offset++] << 16) | (m_Data[m_Offset++] << 8) | m_Data[m_Offset++];
	}
	public string GetString() 
	{
		System.Text.StringBuilder sb = new System.Text.StringBuilder();
		// Stops at a zero byte or at the end of the buffer, and the offset then moves one past
		// that point either way.
		while(m_Offset < m_Data.Length && m_Data[m_Offset] != 0) 
		{
			sb.Append((char)m_Data[m_Offset]);
			m_Offset++;
		}
		m_Offset++;
		return sb.ToString();
	}
	// Two bytes a character, low byte first, ended by a zero character
	public string GetUnicodeString() 
	{
		System.Text.StringBuilder sb = new System.Text.StringBuilder();
		// Two zero bytes end the string, and a trailing odd byte is ignored.
		while(m_Offset + 1 < m_Data.Length && (m_Data[m_Offset] != 0 || m_Data[m_Offset + 1] != 0)) 
		{
			sb.Append((char)(m_Data[m_Offset] | (m_Data[m_Offset + 1] << 8)));
			m_Offset += 2;
		}
		m_Offset += 2;
		return sb.ToString();
	}
	public void Set(byte v) 
	{
		m_Data[m_Offset++] = v;
	}
	/// <summary>
	/// Writes the low 24 bits big-endian, and higher bits are dropped.
	/// </summary>
	public void SetInt3Bytes(int v) 
	{
		m_Data[m_Offset++] = (byte)((v & 0x00ff0000) >> 16);
		m_Data[m_Offset++] = (byte)((v & 0x0000ff00) >> 8);
		m_Data[m_Offset++] = (byte)(v & 0x000000ff);
	}
	public void Set(int v) 
	{
		m_Data[m_Offset++] = (byte)((v & 0xff000000) >> 24);
		m_Data[m_Offset++] = (byte)((v & 0x00ff0000) >> 16);
		m_Data[m_Offset++] = (byte)((v & 0x0000ff00) >> 8);
		m_Data[m_Offset++] = (byte)(v & 0x000000ff);
	}
	/// <summary>
	/// Rewinds so the same buffer can be parsed or written again.
	/// </summary>
	internal void Reset() 
	{
		m_Offset = 0;
	}

	/// <summary>
	/// Reads by fixed index, independent of m_Offset.
	/// </summary>
	internal PacketType GetPacketType() 
	{
		return (PacketType)m_Data[12];
	}

	internal string ToHexString() 
	{
		System.Text.StringBuilder sb = new System.Text.StringBuilder();
		for(int i = 0; i < m_Data.Length; i++) 
		{
			// Each byte becomes two hex digits plus a space, so the string ends with a space.
			sb.Append(m_Data[i].ToString("X2"));
			sb.Append(" ");
		}
		return sb.ToString();
	}
}

public enum StatusCode
{
	/// <summary>
	/// These values are the status byte at offset 3 of the header.
	/// </summary>
	Request = 0x00,
	Ok = 0x20, // repeat, pause, 01 00, 5a 00 or 02 00 02 f5 c0 AND 03 00 06 20 00 for Power command.
	Failed = 0x24,
	Finished = 0x40, // id last packet - no response time, ends. Wants SEQ to run and ''u00 43/05 number of times repeated??
	// if not sending Finished packet - error 6
}

}
