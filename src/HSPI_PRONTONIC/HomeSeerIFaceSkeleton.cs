using System;
using System.Text;
using System.Net.Sockets;
using HSPI_PRONTONIC;
using HSPI_Prontonic;
using Prontonic;
using Prontonic.ProntoProtocol;
using System.IO;
namespace HSPI_PRONTONIC
{
    /// <summary>
    /// Values are single bits, so several callback kinds can be combined in one int.
    /// </summary>
    public enum CallbackType
    {
        X10 = 1,
        Log = 2,
        StatusChange = 4,
        Audio = 8,
        X10Transmit = 16,
        ConfigChange = 32,
        StringChange = 64
    }

    public enum DeviceCapabilities
    {
        X10 = 1,
        IR = 2,
        IO = 4,
        Thermostat = 16,
        Music = 32
    }

    public enum X10Cmd
    {
        AllUnitsOff, AllLightsOn, UOn, UOff, UDim, UBright, AllLightsOff, ExtendedCode, HailRequest, HailAck, PresetDim1,
        PresetDim2, XDataXFer, StatusOn, StatusOff, StatusRequest, DimToOff, NoX10, X10Any, ValueSet
    }

    public enum IOType
    {
        Input, Output, AnalogInput, Variable, Control
    }

    public enum CtrlType
    {
        DropList = 1, TextBox = 2, CheckBox = 3, Button = 4, Label = 5
    }

    public enum CtrlAttrib
    {
        NoEdit = 1,
        AllowTextEntry = 2
    }

    /// <summary>
    /// Same bit values as CallbackType, marked as flags so combined values print as names.
    /// </summary>
    [Flags()]
    public enum EventType { X10 = 1, Log = 2, StatusChange = 4, Audio = 8, X10Transmit = 16, ConfigChange = 32, StringChange = 64 }

    public enum IFaceStatus { None, Send, Init }
}

namespace HSPI_Prontonic
{
    /// <summary>
    /// Late-bound wrapper around the HomeSeer host object. Every call goes through reflection by
    /// member name, so a name must match the host's member exactly or InvokeMember throws
    /// MissingMethodException. m_Homeseer must be set before any call.
    /// </summary>
    public class Homeseer
    {
        public Object m_Homeseer;

        public void WriteLog(string src, string data )
        {
            System.Type objType = m_Homeseer.GetType();

            objType.InvokeMember("WriteLog", System.Reflection.BindingFlags.InvokeMethod,
                                        null, m_Homeseer, new object[] { src, data });

        }
        public string GetAppPath()
        {
            return (String)m_Homeseer.GetType().InvokeMember("GetAppPath", System.Reflection.BindingFlags.InvokeMethod, null, m_Homeseer, new object[] { });
        }
        public void RegisterConfigLink(object obj, string str)
        {
            System.Type objType = m_Homeseer.GetType();

            objType.InvokeMember("RegisterConfigLink", System.Reflection.BindingFlags.InvokeMethod,
                                        null, m_Homeseer, new object[] { obj, str });
        }
    }

    /// <summary>
    /// Late-bound wrapper around the object passed to RegisterCallback. m_Callback must be set
    /// before any method here is used.
    /// </summary>
    public class HSCallback
    {
        public object m_Callback;
        /// <summary>
        /// Builds a new wrapper on every call; HSPI keeps the one it gets in RegisterCallback.
        /// </summary>
        public Homeseer GetHSIface()
        {
            Homeseer homeseer = new Homeseer();
            homeseer.m_Homeseer = m_Callback.GetType().InvokeMember("GetHSIface", System.Reflection.BindingFlags.InvokeMethod, null, m_Callback, new object[] { });
            return homeseer;
        }
        
        public string PreCheckTrigger(string str )
        {
            System.Type objType = m_Callback.GetType();
            return (string)objType.InvokeMember("PreCheckTrigger", System.Reflection.BindingFlags.InvokeMethod, null, m_Callback, new object[]{str });
        }
        /// <summary>
        /// The string must follow the same char-2-separated layout as the stored trigger strings,
        /// or no event will match it.
        /// </summary>
        public void CheckTrigger(string str )
        {
            System.Type objType = m_Callback.GetType();
            objType.InvokeMember("CheckTrigger", System.Reflection.BindingFlags.InvokeMethod,
                                        null, m_Callback, new object[]{str});
}
    }
}

namespace HSPI_PRONTONIC
{
    /// <summary>
    /// Plugin class called by HomeSeer. The expected order is RegisterCallback, then InitIO, then
    /// ShutdownIO, because InitIO uses m_HS and the timer only starts in InitIO.
    /// </summary>
    public class HSPI
    {
        public HSCallback m_Callback = new HSCallback();
        public Homeseer m_HS;
        public ProntoNet  m_ProntoNet;
        public bool m_Debug;
        public string IFACE_NAME = "Prontonic";
        /// <summary>
        /// Poll interval of 50 ms; each tick drains every datagram waiting on the socket.
        /// </summary>
        public System.Timers.Timer m_Timer = new System.Timers.Timer(50);
        public HSPI()
        {
            // The timer is only wired here, not started, because m_ProntoNet does not exist until
            // InitIO.
            m_Timer.Elapsed+=new System.Timers.ElapsedEventHandler(this.OnTimer);
        }
        void OnTimer(object o, System.Timers.ElapsedEventArgs z)
        {
            m_ProntoNet.Receive();
        }
        #region IFaceImplementation
        /// <summary>
        /// Called by HomeSeer to get the capabilities of this plugin. The return value consists of flags defined
        /// in the APIDeviceCapabilities enumeration.
        /// </summary>
        /// <returns>A bit field consisting of flags that define the device capabilities</returns>
        public int Capabilities()
        {
            // Only the IO bit, value 4.
            return (int)DeviceCapabilities.IO;
        }

        /// <summary>
        /// Called by HomeSeer to get the user friendly name of the device handled by this plugin
        /// </summary>
        /// <returns></returns>
        public string Name()
        {
            return "Prontonic";
        }
        
        public void RegisterCallback(object frm)
        {
            // Keep a copy of the callback object
            try
            {
                // Stored before GetHSIface, which calls through this object.
                m_Callback.m_Callback = frm;
                m_HS = m_Callback.GetHSIface();
            }
            catch(Exception e2)
            {
                Log("RegisterCallback failed: "+e2.ToString());
            }
        }

        /// <summary>
        /// Called by HomeSeer to get the status of this interface
        /// </summary>
        /// <returns></returns>
        public short InterfaceStatus()
        {
            // normal status, no interface errors
            return 0;
        }

        /// <summary>
        /// Called by HomeSeer to get the access level for this plugin
        /// </summary>
        /// <returns></returns>
        public short AccessLevel()
        {
            // level 0 means this plugin could be used by Homeseer
            // free,  level 1 must be purchased from Homeseer  developer support
            return 1;
        }

        public bool SupportsHS2()
        {
            return true; // We officially support HS2
        }
        /// <summary>
        /// Called by HomeSeer to determine whether this plugin provides a trigger user interface
        /// </summary>
        public bool SupportsTriggerUI()
        {
            return true;
        }

        /// <summary>
        /// TriggerUI is called to produce a user interface that can be used to set options for a trigger
        /// </summary>
        /// <param name="trig_str"></param>
        /// <returns></returns>
        public string TriggerUI(string trig_str)
        {
            // Called to produce a user interface that can be used to set options
            // for a trigger.  trig_str is the contets of a hidden field on the
            // trigger setup page, or an empty string if the there is not yet a hidden 
            // field present.
            StringBuilder sb = new StringBuilder();

            // Produces one tab-separated field list: name, control type, attributes and help text,
            // ended by a tab and a carriage return. With TextBox = 2 the result starts
            // "Prontonic\t2\t0\t".
            sb.Append("Prontonic"); // drop down name visible to user
            sb.Append("\t"+(int)CtrlType.TextBox);// type of control, textbox, checkbox or drop list
            sb.Append("\t0\t");             // attributes see CtrlAttrib enumeration for possible values
            sb.Append("The RS232 command as written into the Pronto Pro editor (Case sensitive!):");// help information displayed under the list to explain the trigger
            sb.Append("\t\r");               // always end with \t\r.
            return sb.ToString();


        }

        /// <summary>
        /// Called by HomeSeer to format the string that will be displayed in the Triggers page of the HomeSeer user interface
        /// 
        /// </summary>
        /// <param name="trig">The string that identifies the trigger, in the same form as it was returned by TriggerUI</param>
        /// <returns></returns>
        public string TriggerUIFormat(string trig)
        {
            if (trig == null)
            {
                return "Bad trigger string passed to TriggerUIFormat";
            }
            // Trigger strings use char 2 as the field separator, and the third field holds the
            // RS232 text, matching the layout built in HandlePacket. Fewer than three fields gives
            // the error text instead.
            string[] st = trig.Split((char)2);
            if (st.Length < 3)
            {
                return "Bad trigger string passed to TriggerUIFormat.";
            }
            return "Receive \"" + st[2] + "\" from remote";
        }

        /// <summary>
        /// Validate is called to check for errors on the trigger settings page
        /// </summary>
        /// <param name="trig"></param>
        /// <returns></returns>
        public string ValidateTriggerUI(string trig)
        {
            // Called to check for errors on the trigger setup page.
            // This function should return "" if all the required options 
            // have been completed. If run by hand it should return a
            // non-empty string if required options are missing, but in
            // this case the user interface should prevent OK (preventing
            // incomplete options).
            if ((trig == null) || (trig.Trim().Length == 0))
            {
                return "Invalid trigger string passed to ValidateTriggerUI";
            }
            // Only the field count is checked here, and any string with at least two fields
            // passes.
            string[] st = trig.Split((char)2);
            if(st.Length < 2) {
                return "Invalid trigger string passed to ValidateTriggerUI.";
            }
                return "";

        }

        /// <summary>
        /// Called by HomeSeer to carry out commands for devices handled by this plugin
        /// </summary>
        /// <param name="dv"></param>
        /// <param name="housecode"></param>
        /// <param name="devicecode"></param>
        /// <param name="command"></param>
        /// <param name="brightness"></param>
        /// <param name="data1"></param>
        /// <param name="data2"></param>
        /// <param name="voice_command"></param>
        /// <param name="host"></param>
        public void SetIOEx(object dv, string housecode, string devicecode, short command, short brightness, short data1, short data2, string voice_command, string host)
        {
            // Called to carry out a command for any device handled by this Plugin.
        }

        /// <summary>
        /// Called by HomeSeer to initialise this plugin.  The paramater is currently unused.
        /// </summary>
        /// <param name="port"></param>
        /// <returns></returns>
        public string InitIO(int port)
        {
            // Called once when the plugin is loaded
            m_ProntoNet = new ProntoNet();
            // Handlers are attached before the timer starts, so no packet is polled without them.
            m_ProntoNet.PacketReceived += new ProntoNetEvent(this.HandlePacket);
            m_ProntoNet.PacketSent += new ProntoNetEvent(this.PacketSent);
            m_Timer.Start();
            // Set before RegisterConfigLink hands this object to HomeSeer.
            link = "prontonic_config";
            linktext = "Prontonic Config";
            page_title = "Prontonic Plugin Configuration";
            m_HS.RegisterConfigLink(this,IFACE_NAME);
            return "";
        }
        /// <summary>
        /// The return value is ignored by SendToRemote.
        /// </summary>
        bool PacketSent(object o, Packet p)
        {
            return true;
        }

        /// <summary>
        /// Called once when HomeSeer is shutting down, so that this plugin can take care of closing ports etc.
        /// </summary>
        public void ShutdownIO()
        {
            // The timer stops before the socket closes, so later ticks don't call Receive on a
            // closed socket.
            m_Timer.Stop();
            m_ProntoNet.Close();
        }

        /// <summary>
        /// Turns an RS232 request from the remote into a trigger check. It always returns false so
        /// ProntoNet still sends its acknowledgement packets, because returning true would suppress
        /// them. Replies and other packet types are ignored.
        /// </summary>
        bool HandlePacket(object o, Packet p)
        {
            try
            {
                if(p.m_IsRequest == false)
                    return false;
                if(p.Type != PacketType.SendRS232)
                    return false;
                PacketSendRS232 p232 = (PacketSendRS232) p;
                // Uses the same char-2 layout that TriggerUIFormat reads. For example, Data
                // "bedroom windowlight on" gives "Prontonic\x02Prontonic\x02bedroom windowlight
                // on".
                string msg=IFACE_NAME +  (char)2 + "Prontonic"+(char)2 + p232.Data;
                m_HS.WriteLog(IFACE_NAME, "Got remote control RS232 command: '"+p232.Data+"'");
                m_Callback.CheckTrigger(msg);
            }
            catch(Exception e)
            {
                // Exceptions stop here so they don't escape into the Receive loop running on the
                // timer thread.
                m_HS.WriteLog(IFACE_NAME,"PacketReceived failed: "+e.ToString());
            }
            return false;
        }

        // Device may be changed in IFACE 
        public bool SupportsConfigDevice2()
        {
            return false;
        }
        /// <summary>
        /// GenPage is called by HomeSeer to provide a full page of HTML 
        /// This may replace a previously generated page
        /// </summary>
        /// <param name="lnk"></param>
        /// <returns></returns>
        public string GenPage(string lnk)
        {
            // This plugin will provide a configuration page
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("<div align='center'>");
            sb.AppendLine("<table width='50%'><tr><td colspan='2' class='tableheader'>About Prontonic</td></tr>");
            sb.AppendLine("<tr class='tablerowodd'><td width='150'>Developer</td><td>Caldatia Renledex / Sylalia Software</td></tr>");
            sb.AppendLine("<tr class='tableroweven'><td width='150' valign='top'>Description</td><td>");
            sb.AppendLine("Prontonic is a plugin that receives commands from a <a href='http://www.pronto.philips.com'>Philips Pronto TSU9600</a> remote control");
            sb.AppendLine("that can be used as triggers in events.");
            sb.AppendLine("</td></tr>");

            sb.AppendLine("<tr class='tableroweven'><td width='150' valign='top'>Usage</td><td>");
            sb.AppendLine("<ol>");
            sb.AppendLine("<li>In the Pronto Pro editor go to System->System Properties->Extenders</li>");
            sb.AppendLine("<li>Add a new extender in the list and for static IP use the IP of the computer that you run Homeseer on</li>");
            sb.AppendLine("<li>Set the extender type to a 'Serial Extender (RFX9600)'</li>");
            sb.AppendLine("<li>Add a button to any page you want</li>");
            sb.AppendLine("<li>On that button add a RS232 action</li>");
            sb.AppendLine("<li>In the RS232 action properties choose the extender you added before in the extender drop down list</li>");
            sb.AppendLine("<li>Set Output port to any port you want. For example 'RS-232 Port 1'</li>");
            sb.AppendLine("<li>In the ASCII section write in anything you want. For example 'bedroom windowlight on'</li>");
            sb.AppendLine("</ol>");
            sb.AppendLine("Not it's time to go into Homeseer");
            sb.AppendLine("<ol>");
            sb.AppendLine("<li>Add a new event</li>");
            sb.AppendLine("<li>In Triggers select 'Prontonic'</li>");
            sb.AppendLine("<li>Write in the exact string you wrote in the Pronto Pro editor. In this case 'bedroom windowlight on'</li>");
            sb.AppendLine("</ol>");
            sb.AppendLine("</td></tr>");

            sb.AppendLine("<tr class='tablerowodd'><td width='150'>Disclamer</td><td>This software is provided 'as-is', without any express or implied warranty. Including but not limited to warranties of merchantability and fitness for a particular purpose.  In no event shall the author be liable for consequential, special, incidental or indirect damages arising out of the use or inability to use this software even if the author is aware of the possibility of such damages or a known defect.</td></tr>");
            sb.AppendLine("<tr class='tablerowodd'><td width='150'>Help URL</td><td><a href='http://www.ralvanor.example'>Ralvanor</td></tr>");
            sb.AppendLine("<tr><td class='tablecolumn' colspan='2'>&nbsp;</td></tr>");
            sb.AppendLine("</table>");
            sb.AppendLine("</div>");
            return sb.ToString();
        }

        /// <summary>
        /// Called by HomeSeer to process POST data from the HTML sent with GenPage
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public string PagePut(string data)
        {
            return "";
        }

        #endregion
        public string link;
        public string linktext;
        public string page_title;

		public void Log(string str) 
		{
			// Writes only when m_Debug is true, and each line is prefixed with the local time.
			if(m_Debug == false) return;
			System.IO.File.AppendAllText("c:\\log.txt",
				  DateTime.Now+": "+str+"\n");
		}
    }
}
