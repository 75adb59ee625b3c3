/*
 * Tests the HSPI plug-in end to end through its UDP port, with Host taking the place of the
 * HomeSeer interface it calls back into. Each test builds a fresh plug-in: RegisterCallback hands
 * it the host before InitIO opens port 65442, and Dispose calls ShutdownIO to free the port for
 * the next test. Tests send hand-built request packets from a loopback UdpClient, read the
 * plug-in's answers on that same socket, and wait on Host.m_Triggers for the triggers the plug-in
 * fires through CheckTrigger.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using HSPI_PRONTONIC;
using Prontonic;
using Xunit;

namespace HSPI_PRONTONIC.Tests
{
    // The test's own host: just the members the plug-in calls on HomeSeer.
    public class Host
    {
        /// <summary>
        /// A blocking collection lets NextTrigger wait, with a timeout, for a trigger that may be
        /// fired only after the packet has been sent.
        /// </summary>
        public BlockingCollection<string> m_Triggers = new BlockingCollection<string>();
        public ConcurrentQueue<string> m_Log = new ConcurrentQueue<string>();
        public object m_LinkObject;
        public string m_LinkName;

        /// <summary>
        /// Returns the host itself, so every call the plug-in makes on the interface lands in this
        /// class.
        /// </summary>
        public object GetHSIface()
        {
            return this;
        }
        public void WriteLog(string src, string data)
        {
            m_Log.Enqueue(src + ": " + data);
        }
        public void RegisterConfigLink(object obj, string str)
        {
            m_LinkObject = obj;
            m_LinkName = str;
        }
        public void CheckTrigger(string str)
        {
            m_Triggers.Add(str);
        }
    }

    // All tests open UDP port 65442, so they stay in this one class (one xunit collection).
    public class PluginTests : IDisposable
    {
        const string TriggerPrefix = "Prontonic\x02Prontonic\x02";
        static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);
        Host m_Host = new Host();
        HSPI m_Plugin = new HSPI();
        /// <summary>
        /// Port 0 lets the system pick a free local port, and the plug-in sends its answers back to
        /// that sender.
        /// </summary>
        UdpClient m_Remote = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));

        // Begins behind HomeSeer's licence (AccessLevel 1), as the host joins the plug-in.
        public PluginTests()
        {
            m_Plugin.RegisterCallback(m_Host);
            m_Plugin.InitIO(0);
            // Without this timeout, a missing answer would block Receive forever; with it, the
            // test fails after five seconds.
            m_Remote.Client.ReceiveTimeout = (int)Timeout.TotalMilliseconds;
        }

        public void Dispose()
        {
            m_Plugin.ShutdownIO();
            m_Remote.Close();
        }

        /// <summary>
        /// The request number fills bytes 0 to 2 high byte first, so 0x010203 gives 01, 02, 03.
        /// Only the low byte of the length is written at byte 15, so the header is right only for
        /// bodies up to 251 bytes.
        /// </summary>
        static byte[] Header(int requestNr, byte status, PacketType type, int bodyLength)
        {
            byte[] data = new byte[Packet.HeaderSize + bodyLength];
            data[0] = (byte)(requestNr >> 16);
            data[1] = (byte)(requestNr >> 8);
            data[2] = (byte)requestNr;
            data[3] = status;
            data[12] = (byte)type;
            data[15] = (byte)(bodyLength + 4);
            return data;
        }

        static byte[] Rs232Request(int requestNr, string text)
        {
            byte[] ascii = Encoding.ASCII.GetBytes(text);
            // The body is a 12-byte field, then the text, then one zero byte left by the new
            // array; "tv off" gives a 19-byte body and 23 at byte 15.
            byte[] data = Header(requestNr, (byte)StatusCode.Request, PacketType.SendRS232, 12 + ascii.Length + 1);
            data[Packet.HeaderSize] = 0x13; // port 1, baud rate #3
            ascii.CopyTo(data, Packet.HeaderSize + 12);
            return data;
        }

        void Send(byte[] data)
        {
            m_Remote.Send(data, data.Length, new IPEndPoint(IPAddress.Loopback, 65442));
        }

        byte[] ReceiveRaw()
        {
            IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
            return m_Remote.Receive(ref from);
        }

        Packet Answer()
        {
            Packet p = new Packet();
            p.ParsePacket(new PacketRAW(ReceiveRaw()));
            return p;
        }

        /// <summary>
        /// A handled request gets two answers with its own number: first Ok with Unknown2, then
        /// Finished with Unknown1.
        /// </summary>
        void AssertAnswered(int requestNr)
        {
            Packet first = Answer();
            Assert.Equal(requestNr, first.RequestNr);
            Assert.Equal(StatusCode.Ok, first.StatusCode);
            Assert.Equal(PacketType.Unknown2, first.Type);
            Packet second = Answer();
            Assert.Equal(requestNr, second.RequestNr);
            Assert.Equal(StatusCode.Finished, second.StatusCode);
            Assert.Equal(PacketType.Unknown1, second.Type);
        }

        string NextTrigger()
        {
            string trigger;
            Assert.True(m_Host.m_Triggers.TryTake(out trigger, Timeout), "no trigger fired");
            return trigger;
        }

        [Fact]
        public void TriggerSetup()
        {
            // A trigger string is two "Prontonic" fields, each ended by \x02, followed by the
            // remote's text.
            Assert.StartsWith("Prontonic\t2\t0\t", m_Plugin.TriggerUI(""));
            Assert.EndsWith("\t\r", m_Plugin.TriggerUI(""));
            Assert.Equal("", m_Plugin.ValidateTriggerUI(TriggerPrefix + "tv off"));
            Assert.NotEqual("", m_Plugin.ValidateTriggerUI(""));
            Assert.NotEqual("", m_Plugin.ValidateTriggerUI("tv off"));
            Assert.Equal("Receive \"tv off\" from remote", m_Plugin.TriggerUIFormat(TriggerPrefix + "tv off"));
            Assert.StartsWith("Bad trigger", m_Plugin.TriggerUIFormat(null));
            Assert.StartsWith("Bad trigger", m_Plugin.TriggerUIFormat("Prontonic\x02tv off"));
        }

        [Fact]
        public void Rs232ActionFiresItsTrigger()
        {
            int requestNr = 0x010203;
            foreach (string text in new string[] { "bedroom windowlight on", "tv off" })
            {
                Send(Rs232Request(requestNr, text));
                AssertAnswered(requestNr);
                string trigger = NextTrigger();
                Assert.Equal(TriggerPrefix + text, trigger);
                Assert.Equal("Receive \"" + text + "\" from remote", m_Plugin.TriggerUIFormat(trigger));
                Assert.Contains(m_Host.m_Log, line => line.Contains("'" + text + "'"));
                requestNr++;
            }
        }

        [Fact]
        public void WhatFiresNoTrigger()
        {
            Send(Rs232Request(7, "tv off"));
            AssertAnswered(7);
            Assert.Equal(TriggerPrefix + "tv off", NextTrigger());

            // A repeated request number is answered again, but not passed on.
            Send(Rs232Request(7, "tv off"));
            AssertAnswered(7);
            byte[] hello = Header(8, (byte)StatusCode.Request, PacketType.Hello, 6);
            hello[Packet.HeaderSize + 4] = (byte)'R';
            Send(hello);
            AssertAnswered(8);
            // Empty here proves that neither the repeated request nor the Hello packet fired
            // anything.
            Assert.Empty(m_Host.m_Triggers);

            // Too short for the header, and cut off inside the RS232 body: no answer, nothing fired.
            Send(new byte[Packet.HeaderSize - 1]);
            byte[] cut = new byte[Packet.HeaderSize + 3];
            Array.Copy(Rs232Request(9, "lamp"), cut, cut.Length);
            Send(cut);
            // Request 10 is answered only after the two bad packets, so if either had been
            // answered, AssertAnswered(10) would read that answer first and fail.
            Send(Rs232Request(10, "lamp on"));
            AssertAnswered(10);
            Assert.Equal(TriggerPrefix + "lamp on", NextTrigger());
            // Checks that the cut-off request 9 did not fire a trigger alongside request 10.
            Assert.Empty(m_Host.m_Triggers);

            // Not a request (as from the extender): passed on unchanged to the remote.
            byte[] fromExtender = Header(11, (byte)StatusCode.Ok, PacketType.Unknown2, 0);
            fromExtender[13] = 0x42;
            Send(fromExtender);
            Assert.Equal(fromExtender, ReceiveRaw());
        }

        [Fact]
        public void ConfigPage()
        {
            // RegisterConfigLink ran during setup, passing the plug-in itself and its name.
            Assert.Same(m_Plugin, m_Host.m_LinkObject);
            Assert.Equal("Prontonic", m_Host.m_LinkName);
            Assert.Equal("prontonic_config", m_Plugin.link);
            string page = m_Plugin.GenPage(m_Plugin.link);
            Assert.Contains("About Prontonic", page);
            Assert.Contains("Serial Extender (RFX9600)", page);
        }

        [Fact]
        public void ShutdownFreesThePort()
        {
            // Dispose calls ShutdownIO again afterwards, so a second call must be harmless.
            m_Plugin.ShutdownIO();
            // Binding 65442 succeeds only if the plug-in has released the port.
            using (UdpClient client = new UdpClient(65442))
            {
                Assert.Equal(65442, ((IPEndPoint)client.Client.LocalEndPoint).Port);
            }
        }
    }
}
