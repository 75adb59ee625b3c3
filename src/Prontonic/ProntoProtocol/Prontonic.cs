namespace Prontonic.ProntoProtocol 
{
	/// <summary>
	/// The handler returns true when it handled the packet; ProntoNet then skips its own
	/// HandlePacket.
	/// </summary>
	public delegate bool ProntoNetEvent(object sender, Packet p);

        public class ProntoNet
        {
		/// <summary>
		/// Binds the port on construction, so a second instance in the same process fails with a
		/// SocketException while this one is open.
		/// </summary>
		System.Net.Sockets.UdpClient m_Extender = new System.Net.Sockets.UdpClient(ExtenderPort);
		public const int ExtenderPort = 65442;
		public int m_BytesRecivedFromRemote = 0;
		public int m_BytesSentToExtender = 0;
		public int m_BytesSentToRemote = 0;
		public int m_BytesRecivedFromExtender = 0;
	    
		public System.Net.IPEndPoint m_RemoteCtrlEP = new System.Net.IPEndPoint(0, 0);
		public System.Net.IPEndPoint m_ExtenderEP = new System.Net.IPEndPoint(0, 0);
		public event ProntoNetEvent PacketReceived;
		public event ProntoNetEvent PacketSent;
		System.DateTime StartTime = System.DateTime.Now;
		// Don't trust that remote has gotten the packet 
		// So store last 10 packets and don't pass the same one on twice
		public bool m_UniquePacketsOnly = true;
		private int[] LastPackets = new int[10];
		private int NextPacket = 0;
		private int HowManyUniqueIds = 0;
		public ProntoNet()
		{
			m_Extender.DontFragment = true;
		}
		internal void Close() 
		{
			m_Extender.Close();
		}
		/// <summary>
		/// Receives a UDP packet and parse it. Calls the event if assigned
		/// and then HandlePacket unless the event handled it
		/// </summary>
		internal void Receive() 
		{
			while(m_Extender.Available != 0) 
			{
				System.Net.IPEndPoint ep = new System.Net.IPEndPoint(System.Net.IPAddress.Any, 0);
				byte []data = m_Extender.Receive(ref ep);
				// Anything shorter than the 16-byte header is dropped; this also guarantees that
				// byte 12, read by GetPacketType, exists.
				if(data == null || data.Length < Packet.HeaderSize) 
					continue;
				PacketRAW pr = new PacketRAW(data);
				Packet p = PacketFactory.NewPacket(pr.GetPacketType());
				try 
				{
					p.ParsePacket(pr);
				} 
				catch(System.IndexOutOfRangeException) 
				{
					// Packet shorter than its type requires, skip it
					continue;
				}
				bool handled = false;
				bool SkipPacket = false;
				// From remote? then we answer it.
				if(p.m_IsRequest) 
				{
					// Don't trust that remote has gotten the packet 
					// So store last 10 packets and don't pass the same one on twice
					if(m_UniquePacketsOnly) 
					{
						// Only the filled slots are scanned, so the zeros in unused slots never
						// match request number 0.
						for(int i = 0; i < HowManyUniqueIds; i++) 
						{
							if(LastPackets[i] == p.RequestNr) 
							{
								SkipPacket = true;
								break;
							}
						}
						if(!SkipPacket) 
						{
							// Ring buffer of the last 10 request numbers. The 11th unique number
							// overwrites slot 0, so an id older than 10 unique requests passes
							// again.
							LastPackets[NextPacket] = p.RequestNr;
							NextPacket = (NextPacket + 1) % LastPackets.Length;
							if(HowManyUniqueIds < LastPackets.Length) HowManyUniqueIds++;
						}
					}
					m_BytesRecivedFromRemote += pr.m_Data.Length;
					// Replies always go to the sender of the latest request.
					m_RemoteCtrlEP = ep;
				} 
				else 
				{
					m_BytesRecivedFromExtender += pr.m_Data.Length;
				}
				// and if event is up, call event and see if it's handled.
				if(PacketReceived != null && SkipPacket == false) 
				{
					handled = PacketReceived(this, p);
				}
				
				// Duplicates skip the event but still reach HandlePacket, so a re-sent request is
				// acknowledged again without firing the trigger twice.
				if(handled == false) 
					HandlePacket(p, ep);
			}
		}
		/// <summary>
		/// p must already have a raw buffer from ParsePacket or MakeRawPacket. The PacketSent
		/// result is ignored.
		/// </summary>
		public void SendToRemote(Packet p) 
		{
			byte []data = p.GetRawPacket();
			m_Extender.Send(data, data.Length, m_RemoteCtrlEP);
			m_BytesSentToRemote += p.GetRawPacket().Length;
			if(PacketSent != null) PacketSent(this, p);
		}
		public void SendToExtender(Packet p) 
		{
			
		}
		/// <summary>
		/// A request gets two header-only replies: first Ok with response times, then Finished. Any
		/// other packet is sent back to the remote unchanged.
		/// </summary>
		public void HandlePacket(Packet p, System.Net.IPEndPoint from) 
		{
			if(p.m_IsRequest) 
			{
				// length, request number, some unknown stuff?
				///	below// Packet 2
				///      	below//04000100 00 00 00 00 5A00
				// Packet 2 and Packet 3 is ack's on the packet 1 
				///       below//03 00 00 01 02 00000000 05
				///       below//03 00 00 01 03 00000000 05 
				Packet r = new Packet();
				r.RequestNr = p.RequestNr;
				r.RepeatCount = p.RepeatCount;
				r.Type = PacketType.Unknown2;
				r.StatusCode = StatusCode.Ok;
				System.TimeSpan ts = System.DateTime.Now - StartTime;
				// Milliseconds since this object was created. Only the low 24 bits go on the wire,
				// so the value wraps after 16,777,215 ms (about 4.7 hours); for example,
				// 18,000,000 ms is sent as 1,222,784.
				r.FirstResponseTime = (int)ts.TotalMilliseconds;
				r.LastResponseTime = r.FirstResponseTime+1;
				r.MakeRawPacket();
				SendToRemote(r);
				r = new Packet();
				r.RequestNr = p.RequestNr;
				r.RepeatCount = p.RepeatCount;
				r.Type = PacketType.Unknown1;
				r.StatusCode = StatusCode.Finished;
				r.FirstResponseTime = 5;
				r.MakeRawPacket();
				SendToRemote(r);
			} else 
			{
				SendToRemote(p);
			}
		}
		internal void SetExtender(string IP)
		{
			// IPAddress.Parse throws FormatException for text that is not an address.
			m_ExtenderEP.Address = System.Net.IPAddress.Parse(IP);
			m_ExtenderEP.Port = ProntoNet.ExtenderPort;
		}
        }

}
